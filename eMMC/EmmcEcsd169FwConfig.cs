/*
 * Checks, programs or reads back bit 0 of Extended CSD byte 169 on an eMMC device. The job type in
 * the shared parameters picks what happens. Run reads the cached register bytes. It then either
 * only logs, compares the bit with FwConfig, or writes it with CMD6 and re-reads the register
 * through ReadExtCsd into a separate temp buffer to confirm it. For a master load it instead
 * copies the device's bit back into FwConfig and Enabled. The device API, parameters and register
 * cache are shared objects handed to the constructor.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    /// <summary>
    /// Run holds the job logic, while GetData, PutData and Get return null and Test reports no
    /// warnings.
    /// </summary>
    [Serializable]
    public class EmmcEcsd169FwConfig : IRun, IOperation
    {
        private const byte ECsd169FwMask = 0x01;                  // to mask the bit [0] that is the fw_config value

        public EmmcEcsd169FwConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;

            // Starts at FwUpdateEnabled (0), so on a device whose bit is still 0 the Programming
            // job writes nothing.
            FwConfig = SfValueFwConfig.FwUpdateEnabled; // set default to zero
        }

        public bool Optional => true;

        [Configurable("eCSD[169] - FW Config - Enable", ConfigurationAccess.ReadWriteRemote,
            "To enable or disable the operation on eCSD[169]")]
        public bool Enabled { get; set; }

        public string Name => "eCSD[169] - FW Config Function";
        public bool ModifiesDevice => true;
        public bool RunSerial => true;

        [Configurable("eCSD[169] - Bit 0: FW_CONFIG(R/W)", ConfigurationAccess.ReadWriteLocal,
            "FW Config function - Selection for Update_Disable")]
        public SfValueFwConfig FwConfig { get; set; }

        /// <summary>
        /// Run the eCsd[169] setup operation ...
        /// eCSD[169] - FW_CONFIG(R/W) 
        /// Bit [7:1] - Reserved(RFU) 
        /// Bit [0]  - FW update_Disable 
        /// 0x0: firmware updates are enabled (default) 
        /// 0x1: firmware updates are disabled permanently
        /// </summary>
        public void Run()
        {
            // Only bit 0 is kept, so ecsdFwConfig is 0 or 1; a cached byte 0x03 gives 1. EcsdData
            // is the shared register copy, which Run reads but never refreshes.
            byte ecsdFwConfig = (byte)(_emmcEcsd.EcsdData[169] & ECsd169FwMask);

            switch (_parms.JobType)
            {
                case EcsdJobOperation.IgnoreAllEcsd:
                    Logger.Info("   DUT{0} - IGNORE FW Configuration setup - operation is NOT enabled", _parms.DutId);
                    break;

                case EcsdJobOperation.Programming:
                    Logger.Info("DUT{0}   Ecsd169 - FwConfig Programming & Verify ", _parms.DutId);

                    // Equal values need no write. Otherwise the device must still be at 0 with
                    // FwConfig at 1; a device at 1 asked for 0 fails with Verify, because this
                    // code has no path that clears the bit.
                    if (ecsdFwConfig != (byte)FwConfig)
                    {
                        if (ecsdFwConfig != (byte)SfValueFwConfig.FwUpdateEnabled)
                        {
                            throw new ViperException(ErrorCodes.Verify, string.Format("eCSD[169] FW_CONFIG (R/W) Expected: {0} - from eMMC {1}", FwConfig, ecsdFwConfig));
                        } 
                        
                        // programming only needs to be performed if current value is FwUpdateEnabled and desired value is FwUpdateDisabledPermanently
                        Logger.Info("DUT{0}: CMD6: Set FW_CONFIG to value: {1}", _parms.DutId, (byte)FwConfig);
                        // The top byte 0x01 is the eMMC CMD6 access mode for setting bits, so only
                        // bit 0 of byte 169 (0xA9) is set. The value is fixed at 1 because only
                        // the 0-to-1 case reaches this point.
                        const uint switchArgs = 0x01A90100;    // A9 is the address of eCsd, 01 is the value of the data
                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, switchArgs, SdResponseType.R1B);

                        // Wait until busy to end ...
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                        {
                            // A true result from WaitForCardNotBusy is handled as the busy wait
                            // running out of time.
                            throw new ViperException(ErrorCodes.TimeOut, $"DUT{_parms.DutId}: CMD6 - Set FW_CONFIG - Time out error.");
                        }

                        // Reads the register again into EcsdTempData, leaving EcsdData as it was,
                        // and compares the new bit 0 with FwConfig; a mismatch throws
                        // VerifyDataBuffer.
                        ReadExtCsd();
                        byte ecsdFwTempData = (byte)(_emmcEcsd.EcsdTempData[169] & ECsd169FwMask);
                        if (ecsdFwTempData != (byte)FwConfig)
                        {
                            throw new ViperException(ErrorCodes.VerifyDataBuffer, string.Format("eCSD[169] FW_CONFIG (R/W) Expected: {0} - from eMMC {1}", FwConfig, ecsdFwTempData));
                        }
                        Logger.Info("DUT{0}: CMD6: Configuration of FW_CONFIG with value: {1} passed", _parms.DutId, (byte)FwConfig);
                    }

                    break;

                case EcsdJobOperation.VerifyOnly:
                    Logger.Info("DUT{0}   Ecsd169 - Verify only - FwConfig = {1}  ", _parms.DutId, FwConfig);

                    // This job never writes; any difference between the cached bit and FwConfig
                    // throws.
                    if (ecsdFwConfig != (byte)FwConfig)
                    {
                        throw new ViperException(ErrorCodes.VerifyDataBuffer, string.Format("eCSD[169] FW_CONFIG (R/W) Expected: {0} - from eMMC {1}", FwConfig, ecsdFwConfig));
                    }
                    Logger.Info("DUT{0}: CMD6: Verify of FW_CONFIG with value: {1} passed", _parms.DutId, (byte)FwConfig);
                    break;

                case EcsdJobOperation.DefaultReadLfmSelection:
                    // Only a load from a master copies device state into the settings. Bit 0
                    // becomes FwConfig, and Enabled turns on only when the bit is 1, so a master
                    // with updates still enabled leaves the operation off. Because the bit is
                    // masked, one of the two branches always runs.
                    if (_parms.LoadType == LoadOperationFlag.LoadFromMaster)
                    {
                        if (ecsdFwConfig == (byte)SfValueFwConfig.FwUpdateEnabled)
                        {
                            FwConfig = SfValueFwConfig.FwUpdateEnabled;
                            Enabled = false;
                        }
                        else if (ecsdFwConfig == (byte)SfValueFwConfig.FwUpdateDisabledPermanently)
                        {
                            FwConfig = SfValueFwConfig.FwUpdateDisabledPermanently;
                            Enabled = true;
                        }

                        Logger.Info("   DUT{0} - Reset Pin Configuration = {1} - {2}", _parms.DutId, ecsdFwConfig, FwConfig);
                        Logger.Info("   DUT{0} - Reset Pin Configuration enable flag = {1}", _parms.DutId, Enabled);
                    }

                    break;
            }
        }

        /// <summary>
        /// Sends CMD8 and reads one 512-byte block into EcsdTempData within BusyTimeoutMs; a failed
        /// read is raised as a TimeOut error.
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
            // Adds an informational entry when permanent disabling is selected but the operation
            // is off; the result is false either way.
            if (!Enabled && FwConfig != SfValueFwConfig.FwUpdateEnabled)
            {
                errors.Add(new DriverValidationError(169, "FYI: eCSD[169] feature is set, but operation is not enabled. This configuration will not be touched."));
            }

            return false; // no warnings
        }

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
        /// Only algo_lfm and algo_read switch Enabled on and return ok; any other text, null
        /// included, returns unknown command and changes nothing.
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
        /// Device API, job parameters and register cache from the constructor; EcsdData is read and
        /// EcsdTempData is filled by ReadExtCsd.
        /// </summary>
        private ISdApi _api;
        private EmmcParameters _parms;
        private EmmcEcsdAndCo _emmcEcsd;


        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// The values equal the raw bit 0 of byte 169, which is why Run casts them to byte to
        /// compare them with the register.
        /// </summary>
        public enum SfValueFwConfig
        {
            [Description("0x0: FW updates enabled (default) ")]
            FwUpdateEnabled = 0,

            [Description("0x1: FW update desabled permanently")]
            FwUpdateDisabledPermanently = 1
        }
    }
}
