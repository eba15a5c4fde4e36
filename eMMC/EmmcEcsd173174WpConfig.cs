/*
 * Verifies, programs or reads back Extended CSD byte 173 (BOOT_WP) and, optionally, byte 174
 * (BOOT_WP_STATUS) on an eMMC device, chosen by the job type in the shared parameters. Run
 * compares the cached register bytes with BootWp and BootWpStatus. It refuses writes that would
 * clear a set bit 2 or 4, writes byte 173 with CMD6 and waits for busy to end. It then re-reads
 * the register through ReadExtCsd into a temp buffer to verify the result. For a master load it
 * copies the device bytes into the settings instead. Validate checks that BootWp uses only bits 2
 * and 4, and not both together.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    [Serializable]
    public class EmmcEcsd173174WpConfig : IRun, IOperation
    {
        private const byte ECsd169FwMask = 0x01;                  // to mask the bit [0] that is the fw_config value

        public EmmcEcsd173174WpConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;

            // The defaults request no write protection and skip the byte 174 check.
            BootWp = 0;
            CheckBootWpStatus = false;
            BootWpStatus = 0;
        }

        public bool Optional => true;

        [Configurable("eCSD[173-174] - BOOT_WP Config - Enable", ConfigurationAccess.ReadWriteRemote,
            "To enable or disable the operation on eCSD[173-174]")]
        public bool Enabled { get; set; }

        public string Name => "eCSD[173-174] - BOOT WP Config Function";
        public bool ModifiesDevice => true;
        public bool RunSerial => true;

        [Configurable("eCSD[173] - BOOT_WP", ConfigurationAccess.ReadWriteLocal,
            "BOOT_WP Config function", ConfigurationPresentation.Hexadecimal)]
        public byte BootWp { get; set; }

        [Configurable("Verify eCSD[174] - BOOT_WP_STATUS - Enable", ConfigurationAccess.ReadWriteLocal,
            "BOOT_WP_STATUS", ConfigurationPresentation.Hexadecimal)]
        public bool CheckBootWpStatus { get; set; }

        /// <summary>
        /// BootWpStatus is never written; it is only compared, and only when CheckBootWpStatus is
        /// true.
        /// </summary>
        [Configurable("eCSD[174] - BOOT_WP_STATUS", ConfigurationAccess.ReadWriteLocal,
            "BOOT_WP_STATUS", ConfigurationPresentation.Hexadecimal)]
        [DependentConfigurable("Verify eCSD[174] - BOOT_WP_STATUS - Enable", Condition.Equal, true)]
        public byte BootWpStatus { get; set; }

        /// <summary>
        /// Run the eCsd[173-174] setup operation ...
        /// eCSD[173] - BOOT_WP(R/W) 
        /// Bit [7:5] - Reserved(RFU) 
        /// Bit [4]  - PERM_WP_DIS
        /// 0x0: PERM_WP is enabled
        /// 0x1: PERM_WP is disabled
        /// Bits [3] - Reserved (RFU)
        /// Bit [2]  - PWR_WP_DIS
        /// 0x0: PWR_WP is enabled
        /// 0x1: PWR_WP is disabled
        /// Bits [1:0] - Reserved (RFU)
        /// </summary>
        public void Run()
        {
            // Both bytes come from the cached EcsdData, not from a fresh read.
            byte ecsdBootWp = _emmcEcsd.EcsdData[173];
            byte ecsdBootWpStatus = _emmcEcsd.EcsdData[174];

            switch (_parms.JobType)
            {
                case EcsdJobOperation.IgnoreAllEcsd:
                    Logger.Info("   DUT{0} - IGNORE Boot FW Configuration setup - operation is NOT enabled", _parms.DutId);
                    break;

                case EcsdJobOperation.Programming:
                    Logger.Info("DUT{0}   Ecsd173-174 - Boot WP Config Programming & Verify ", _parms.DutId);
                    // The write is skipped only when both bytes already match and
                    // CheckBootWpStatus is on. With the status check off, Programming always sends
                    // CMD6, even when byte 173 already equals BootWp.
                    if (!(ecsdBootWp == BootWp && CheckBootWpStatus && ecsdBootWpStatus == BootWpStatus))
                    {
                        // A bit set on the device but clear in BootWp stops the run with Verify
                        // before any write. Device 0x04 with BootWp 0x10 throws here, while device
                        // 0x04 with BootWp 0x14 goes on to the write.
                        if ((4 == (4 & ecsdBootWp)) && (0 == (4 & BootWp))) // Bit 2 
                        {
                            throw new ViperException(ErrorCodes.Verify, string.Format("eCSD[173] BOOT_WP - Bit2 (R/W) Expected: {0} - from eMMC {1}", BootWp, ecsdBootWp));
                        }

                        // The same rule for bit 4 (0x10): device 0x10 with BootWp 0x04 throws.
                        if ((0x10 == (0x10 & ecsdBootWp)) && (0 == (0x10 & BootWp))) // Bit 4
                        {
                            throw new ViperException(ErrorCodes.Verify, string.Format("eCSD[173] BOOT_WP - Bit4 (R/W) Expected: {0} - from eMMC {1}", BootWp, ecsdBootWp));
                        }

                        Logger.Info("DUT{0}: CMD6: Set BOOT_WP to value: 0x{1:X2}", _parms.DutId, BootWp);
                        // CMD6 argument: access mode 0x03 writes the whole byte, 0xAD is index
                        // 173, and BootWp sits in bits 15:8. BootWp 0x04 gives 0x03AD0400.
                        uint switchArgs = 0x03AD0000 + (uint)(BootWp << 8);    // AD is the address of eCsd, BootWp is the value of the data
                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, switchArgs, SdResponseType.R1B);

                        // Wait until busy to end ...
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                        {
                            // A true result from WaitForCardNotBusy is treated as a timeout.
                            throw new ViperException(ErrorCodes.TimeOut, $"DUT{_parms.DutId}: CMD6 - Set BOOT_WP - Time out error.");
                        }

                        // Verify Boot WP value
                        ReadExtCsd();
                        // The readback must equal BootWp in all eight bits, not just bits 2 and 4.
                        byte ecsdBootWpTemp = _emmcEcsd.EcsdTempData[173];
                        if (ecsdBootWpTemp != BootWp)
                        {
                            throw new ViperException(ErrorCodes.VerifyDataBuffer, $"eCSD[173] BOOT_WP Expected: 0x{BootWp:X2} - from eMMC 0x{ecsdBootWpTemp:X2}");
                        }

                        // Veryfy Boot WP status value
                        if (CheckBootWpStatus)
                        {
                            // Byte 174 comes from the same readback taken after the write, and is
                            // checked only with CheckBootWpStatus on.
                            byte ecsdBootWpStatusTemp = _emmcEcsd.EcsdTempData[174];
                            if (ecsdBootWpStatusTemp != BootWpStatus)
                            {
                                throw new ViperException(ErrorCodes.VerifyDataBuffer, $"eCSD[174] BOOT_WP Expected: 0x{BootWpStatus:X2} - from eMMC 0x{ecsdBootWpStatusTemp:X2}");
                            }
                        }

                        Logger.Info("DUT{0}: CMD6: Configuration of BOOT_WP with value: 0x{1:X2} passed", _parms.DutId, BootWp);
                    }

                    break;

                case EcsdJobOperation.VerifyOnly:
                    Logger.Info("DUT{0}   Ecsd174 - Verify only - FwConfig = 0x{1:X2}  ", _parms.DutId, BootWp);

                    // No write happens here. Byte 173 is always compared, and byte 174 only when
                    // CheckBootWpStatus is true.
                    if (ecsdBootWp != BootWp)
                    {
                        throw new ViperException(ErrorCodes.VerifyDataBuffer, $"eCSD[173] BOOT_WP Expected: 0x{BootWp:X2} - from eMMC 0x{ecsdBootWp:X2}");
                    }
                    if (CheckBootWpStatus && ecsdBootWpStatus != BootWpStatus)
                    {
                        throw new ViperException(ErrorCodes.VerifyDataBuffer, $"eCSD[174] BOOT_WP Expected: 0x{BootWpStatus:X2} - from eMMC 0x{ecsdBootWpStatus:X2}");
                    }
                    Logger.Info("DUT{0}: CMD6: Verify of FW_CONFIG with value: {1} passed", _parms.DutId, BootWp);
                    break;

                case EcsdJobOperation.DefaultReadLfmSelection:
                    // For a master load, BootWp always takes the device byte. A nonzero byte also
                    // turns on the operation and the status check, taking byte 174 from the
                    // device. A zero byte leaves Enabled, CheckBootWpStatus and BootWpStatus as
                    // they were.
                    if (_parms.LoadType == LoadOperationFlag.LoadFromMaster)
                    {
                        BootWp = ecsdBootWp;
                        if (ecsdBootWp != 0)
                        {
                            Enabled = true;
                            CheckBootWpStatus = true;
                            BootWpStatus = ecsdBootWpStatus;
                        }

                        Logger.Info($"   DUT{_parms.DutId} - BOOT WP = 0x{ecsdBootWp:X2} - 0x{BootWp:X2}");
                        Logger.Info($"   DUT{_parms.DutId} - BOOT Status = 0x{ecsdBootWpStatus:X2} - 0x{BootWpStatus:X2}");
                        Logger.Info($"   DUT{_parms.DutId} - BOOT WP enable flag = {Enabled}");
                    }

                    break;
            }
        }

        /// <summary>
        /// Issues CMD8 and pulls one 512-byte block into EcsdTempData, which Run then reads at 173
        /// and 174; a failed transfer throws TimeOut.
        /// </summary>
        void ReadExtCsd()
        {
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd);
            if (_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail)
            {
                throw new ViperException(ErrorCodes.TimeOut, $"DUT{_parms.DutId}: CMD8 - Read eCSD - Time out error.");
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool ret = false;
            // A nonzero BootWp with the operation disabled only adds a note and leaves the return
            // value false.
            if (!Enabled && BootWp != 0)
            {
                errors.Add(new DriverValidationError(173, "FYI: eCSD[173] feature is set, but operation is not enabled. This configuration will not be touched."));
            }

            if (Enabled)
            {
                // 0xEB covers every bit except bit 2 (0x04) and bit 4 (0x10). BootWp 0x05 hits bit
                // 0 and makes the result true.
                if ((BootWp & 0xEB) != 0)
                {
                    errors.Add(new DriverValidationError(173,
                        $"FYI: eCSD[173] = 0x{BootWp:X2} - Only bit Bit2 and Bit4 can be written - keep all others at zero."));
                    ret = true;
                }

                // BootWp 0x14 sets both writable bits and fails here; the next check tests the
                // same pair, so such a value adds two entries.
                if ((BootWp & 4) == 4 && (BootWp & 0x10) == 0x10)
                {
                    errors.Add(new DriverValidationError(173,
                        $"FYI: eCSD[173] = 0x{BootWp:X2} - Bit2 must be zero if Bit4 is set."));
                    ret = true;
                }
                if ((BootWp & 0x10) == 0x10 && (BootWp & 4) == 4)
                {
                    errors.Add(new DriverValidationError(173,
                        $"FYI: eCSD[173] = 0x{BootWp:X2} - Bit4 must be zero if Bit2 is set."));
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Adds nothing and always returns false.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false; // no warnings
        }


        public byte[] GetData(byte[] dat)
        {
            return null;
        }


        public byte[] PutData(byte[] dat)
        {
            return null;
        }


        public string Get(string msg)
        {
            return null;
        }


        /// <summary>
        /// Only algo_lfm and algo_read switch Enabled on and answer ok; anything else answers
        /// unknown command with no change.
        /// </summary>
        public string Put(string cmd)
        {
            string retval = "unknown command";
            if (cmd == "algo_lfm" || cmd == "algo_read")
            {
                Enabled = true;
                retval = "ok";
            }

            return retval;
        }

        /// <summary>
        /// Device API, job parameters and register cache from the constructor; Run reads EcsdData,
        /// and ReadExtCsd overwrites EcsdTempData.
        /// </summary>
        private ISdApi _api;
        private EmmcParameters _parms;
        private EmmcEcsdAndCo _emmcEcsd;


        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    }
}
