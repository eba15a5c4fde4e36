/*
 * Checks a device's identity and geometry against host-supplied expectations and throws if any
 * check fails, unless simulation is on. Run calls seven private checks that compare the CID held
 * in EmmcParameters and the extended CSD bytes held by the shared EmmcEcsdAndCo object with fields
 * of EmmcParameters. Each check returns 0 on a match and 1 on a mismatch and writes its message
 * into _err, so the thrown exception carries the message of the last failing check. The checks
 * read only these buffers and never call the API, so both must be filled before Run.
 */
using AlgoFoundation;
using AlgoSdCardBasic;
using DataIO.Logger;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;

namespace eMMC
{
    [Serializable]
    public class EmmcIdCheckOperation : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        // variables to hold error strings and codes
        private string _err;

        // local copies of the host-driven and supplied variables
        private SdPhy.ISdApi _api;
        private EmmcParameters _parms;
        /// <summary>
        /// Its EcsdData array is indexed by absolute extended CSD byte offsets, so it must hold the
        /// whole register.
        /// </summary>
        private readonly EmmcEcsdAndCo _emmcEcsd;

        // class constructor 
        public EmmcIdCheckOperation(SdPhy.ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            this._api = api;
            this._parms = parms;

            // private eXtended Card Specific Data Object
            this._emmcEcsd = emmcEcsd;

            // Instances start enabled; the host can change this through the Configurable setting
            // below.
            Enabled = true;
        }

        /// <summary>
        /// These access flags are what ConfAccess.GetConfigurationAccess returns when asked for the
        /// "Enabled" property.
        /// </summary>
        [ConfigurableAttribute("Device Id Check - Enable", 
            ConfigurationAccess.TestEngineEditAccess | ConfigurationAccess.PPSetupRead | ConfigurationAccess.PPSetupWrite,
            "To enable or disable the Device ID Check operation")]
        public bool Enabled { get; set; }

        // required interface items
        public bool Optional
        {
            get { return false; }
        }

        public String Name
        {
            get { return "Device Id Check"; }
        }

        public bool ModifiesDevice
        {
            get { return false; } //true if Flash may be modified
        }

        public bool RunSerial
        {
           get {   return false;}
        }

        // ==========================================================

        /// <summary>
        /// Executable code for the Device ID Check
        /// </summary>
        public void Run()
        {
            // Verify the entire Device ID Check
            if (_parms.Simulate == false)
            {
                // Verify the Device ID check function and fail the job if the character string does not match.
                int retVal = 0;
                Console.WriteLine($"DUT{_parms.DutId}   I D   C H E C K  ");

                // Bitwise OR rather than || makes every check run and report its own mismatch,
                // evaluated left to right, so VerifyChipId runs last and its message wins in _err
                // if it fails.
                if ((retVal |
                  VerifyHighCapEraseUnitSize() |
                  VerifyHighCapWriteProtGroupSize() |
                  VerifyEnhUserAreaMaxSize() |
                  VerifyEmmcType() |
                  VerifyBootSize() |
                  VerifySectorCount() |
                  VerifyChipId()) != 0)
                {
                    // A mismatch in any check ends the job with this single error code.
                    throw new ViperExceptions.ViperException(ErrorCodes.EraseDeviceId, _err);
                }
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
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

        public string Put(string cmd)
        {
            return null;
        }


        /// <summary>
        /// Compares the manufacturer byte and six unique-ID bytes; ChipId[1] is never compared, and
        /// ChipId needs at least 8 bytes and Cid at least 16.
        /// </summary>
        private byte VerifyChipId()
        {
            byte retVal = 0;

            // The first byte is the Manufacturer ID
            byte manufacturerId = _parms.ChipId[0];
            // CID byte 15 holds the manufacturer ID in this layout, matched against ChipId[0].
            if (_parms.Cid[15] != manufacturerId)
            {
                _err = $"DUT{_parms.DutId} Expected: 0x{manufacturerId:X} - From Chip 0x{_parms.Cid[15]:X}.";
                Console.WriteLine(_err);
                retVal = 1;
            }
            // The next six bytes are the unique ID
            byte[] fromCid = new byte[6];
            byte[] expected = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                // The CID bytes are read in reverse: i = 0 pairs Cid[12] with ChipId[2], i = 5
                // pairs Cid[7] with ChipId[7].
                fromCid[i] = _parms.Cid[12 - i];
                expected[i] = _parms.ChipId[2 + i];
            }

            for (int i = 0; i < 6; i++)
            {
                // Every differing byte rebuilds the same full six-byte message, so one printed
                // line shows the whole comparison.
                if (fromCid[i] != expected[i])
                {
                    _err = $"Expected: '{expected[0]:X}-{expected[1]:X}-{expected[2]:X}-{expected[3]:X}-{expected[4]:X}-{expected[5]:X}' from Chip '{fromCid[0]:X}-{fromCid[1]:X}" +
                        $"-{fromCid[2]:X}-{fromCid[3]:X}-{fromCid[4]:X}-{fromCid[5]:X}'.";
                    Console.WriteLine(_err);
                    retVal = 1;
                }
            }
             return retVal;
        }

        /// <summary>
        /// Checks the memory sizes that are expected from the raw data sent for this Device ID check.
        /// </summary>
        /// <returns> 1 - if the size does not match the expected. </returns>
        private byte VerifySectorCount()
        {
            // Bytes 212 to 215 form a little-endian 32-bit sector count; the UInt32 step keeps
            // counts above 0x7FFFFFFF positive in the Int64.
            Int64 actualPayloadMemSize = (Int64)((UInt32)((UInt32)(_emmcEcsd.EcsdData[212]) +
                    ((UInt32)(_emmcEcsd.EcsdData[213]) << 8) +
                    ((UInt32)(_emmcEcsd.EcsdData[214]) << 16) +
                    ((UInt32)(_emmcEcsd.EcsdData[215]) << 24)));

            // Bytes 140 to 142 give a 24-bit multiplier scaled by HC_WP_GRP_SIZE *
            // HC_ERASE_GRP_SIZE * 1024; with multiplier 1 and both group sizes 1 this is 1024.
            Int64 actualEnhMemSize = (Int64)
                 ((_emmcEcsd.EcsdData[140] +
                   (_emmcEcsd.EcsdData[141] << 8) +
                   (_emmcEcsd.EcsdData[142] << 16))
            * _emmcEcsd.EcsdData[(int)eMMC.EmmcCommon.SEC_e.HC_WP_GRP_SIZE] * _emmcEcsd.EcsdData[(int)eMMC.EmmcCommon.SEC_e.HC_ERASE_GRP_SIZE] * 1024);
            // This loop adds GP partitions 1-4, three bytes each, starting at byte 143. With partition = 4
            // it reads bytes 152-154.
            for (int partition = 1; partition < 5; partition++)
            {
                actualEnhMemSize += (Int64)(
                    (_emmcEcsd.EcsdData[143 + (partition - 1) * 3] +
                    (_emmcEcsd.EcsdData[143 + 1 + (partition - 1) * 3] << 8) +
                    (_emmcEcsd.EcsdData[143 + 2 + (partition - 1) * 3] << 16))
                 * _emmcEcsd.EcsdData[(int)eMMC.EmmcCommon.SEC_e.HC_WP_GRP_SIZE] * _emmcEcsd.EcsdData[(int)eMMC.EmmcCommon.SEC_e.HC_ERASE_GRP_SIZE] * 1024);
            }
            
            // Any enhanced or general-purpose area makes the device report less user space, so a
            // window is allowed instead of an exact match.
            if (actualEnhMemSize != 0)
            {
                // With NumUserPages 0x100000 and enhanced size 0x400, the count must lie between
                // 0xFF800 and 0x100000 inclusive.
                Int64 payloadMin = _parms.NumUserPages - (2 * actualEnhMemSize);
                Int64 payloadMax = _parms.NumUserPages;
                Logger.Info($" Enhancements detected - Memory size from device - 0x{actualPayloadMemSize:X} needs to be within Min: 0x{payloadMin:X} and Max: 0x{payloadMax:X}");


                if ((actualPayloadMemSize < payloadMin) || (actualPayloadMemSize > payloadMax))
                {
                    _err = $"Memory size from device - 0x{actualPayloadMemSize:X} is not within the expected size window of Min: " +
                        $"0x{payloadMin:X} and Max: 0x{payloadMax:X}";
                    Logger.Info(_err);
                    return 1;
                }
            }
            else if (actualPayloadMemSize != _parms.NumUserPages)
            {
                // With no enhanced or general-purpose areas, the count must equal NumUserPages
                // exactly.
                _err = $"Memory size from device - 0x{actualPayloadMemSize:X} - does not match expected size of 0x{_parms.NumUserPages:X}";
                return 1;
            }

            return 0;
        }

        private byte VerifyBootSize()
        {
            byte bootSizeRead = _emmcEcsd.EcsdData[(int)eMMC.EmmcCommon.EXT_CSD.EXT_CSD_BOOT_SIZE_MULT];
            // BOOT_SIZE_MULT counts 128 KiB units converted to pages; multiplier 32 with 512-byte
            // pages gives 32 * 131072 / 512 = 8192 pages.
            Int64 bootSizePages = (Int64)(bootSizeRead) * 128 * 1024 / _parms.PageSize;
            // An expected count of 0 skips the check; both boot partitions are compared with the
            // same size read from the device.
            if ((_parms.NumBoot1Pages != 0) && (bootSizePages != _parms.NumBoot1Pages))
            {
                _err = $"BOOT_SIZE_MULT from device: {bootSizeRead}*128k does not match expected size of Boot1 {_parms.NumBoot1Pages}*{_parms.PageSize}.";
                Console.WriteLine(_err);
                return 1;
            }

            if ((_parms.NumBoot2Pages != 0) && (bootSizePages != _parms.NumBoot2Pages))
            {
                _err = $"BOOT_SIZE_MULT from device: {bootSizeRead}*128k does not match expected size of Boot2 {_parms.NumBoot2Pages}*{_parms.PageSize}.";
                Console.WriteLine(_err);
                return 1;
            }
            return 0;
        }

        private byte VerifyEmmcType()
        {
            // The enum value is cast to byte and compared with EXT_CSD_REV; a mismatch is only
            // logged and never fails the job.
            if ((byte)_parms.EmmcVersion != _emmcEcsd.EcsdData[(int)eMMC.EmmcCommon.EXT_CSD.EXT_CSD_REV])
            {
                Logger.Info($"   DUT{_parms.DutId} - eCSD 'Extended CSD REVISIONS' does not match {_parms.EmmcVersion} - 1.{_emmcEcsd.EcsdData[(int)eMMC.EmmcCommon.EXT_CSD.EXT_CSD_REV]}");
            }
            return 0;
        }

        private byte VerifyEnhUserAreaMaxSize()
        {
            // MULT2 is the low byte and MULT0 the high byte; MULT0 = 0x01, MULT1 = 0x02, MULT2 =
            // 0x03 gives 0x010203.
            Int32 enhMemSize = (_emmcEcsd.EcsdData[(int)eMMC.EmmcCommon.SEC_e.MAX_ENH_SIZE_MULT2] +
                (_emmcEcsd.EcsdData[(int)eMMC.EmmcCommon.SEC_e.MAX_ENH_SIZE_MULT1] * 0x100) +
                (_emmcEcsd.EcsdData[(int)eMMC.EmmcCommon.SEC_e.MAX_ENH_SIZE_MULT0] * 0x10000));
            // An expected size of 0 turns this check off.
            if ((_parms.EnhUserDataAreaMaxSize != enhMemSize) && (_parms.EnhUserDataAreaMaxSize != 0))
            {
                _err = $"eCSD[159:157] - MAX_ENH_SIZE_MULT does not match: Expected 0x{_parms.EnhUserDataAreaMaxSize:X} - from device 0x{enhMemSize:X}.";
                Console.WriteLine(_err);
                return 1;
            }
            return 0;
        }

        private byte VerifyHighCapWriteProtGroupSize()
        {
            // The long setting is cast to byte, so only its low eight bits are compared with the
            // register byte.
            if ((byte)_parms.HighCapWriteProtGroupeSize != _emmcEcsd.EcsdData[(int)eMMC.EmmcCommon.SEC_e.HC_WP_GRP_SIZE])
            {
                _err = $"eCSD[221] - HC_WP_GRP_SIZE does not match: Expected {(byte)(_parms.HighCapWriteProtGroupeSize)} - from device {_emmcEcsd.EcsdData[(int)eMMC.EmmcCommon.SEC_e.HC_WP_GRP_SIZE]}.";
                Console.WriteLine(_err);
                return 1;
            }
            return 0;
        }

        private byte VerifyHighCapEraseUnitSize()
        {
            // Same byte comparison as the write-protect group check, against HC_ERASE_GRP_SIZE.
            if ((byte)(_parms.HighCapEraseUnitSize) != _emmcEcsd.EcsdData[(int)eMMC.EmmcCommon.SEC_e.HC_ERASE_GRP_SIZE])
            {
                _err = $"eCSD[224] - HC_ERASE_GRP_SIZE does not match: Expected {(byte)(_parms.HighCapEraseUnitSize)} - from device {_emmcEcsd.EcsdData[(int)eMMC.EmmcCommon.SEC_e.HC_ERASE_GRP_SIZE]}.";
                Console.WriteLine(_err);
                return 1;
            }
            return 0;
        }
    }
}
