/*
 * Operations that read eMMC content. A final ECSD read can also log the register bytes. A range
 * reader streams multi-block reads while a hardware CRC32 engine runs. A standalone CRC32 verify
 * reads a configured byte range and compares the engine result with an expected value. All of them
 * drive the device through ISdApi. The CRC engine is closed before each ViperException these
 * operations throw and at each normal finish. Range reads need BeginRange, then Read calls, then
 * EndRange(int[]), because Read uses the region that BeginRange stores. Addresses are byte
 * addresses unless SdHc is set; then they are turned into block numbers.
 */
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;
using AlgoFoundation;
using SdPhy;
using DataIO.Logger;


namespace eMMC
{
    /// <summary>
    /// Reads the 512-byte ECSD with CMD8 into EcsdFinalData on the shared holder. Only when the
    /// load type is ReadFromDevice does it also log ECSD fields.
    /// </summary>
    [Serializable]
    public class EmmcReadFinalEcsd : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation 
    {
        private ISdApi _api;
        private EmmcParameters _parms;
        /// <summary>
        /// Shared ECSD holder. Run fills its EcsdFinalData buffer, and PrintExtCsd reads its
        /// EcsdData buffer.
        /// </summary>
        private EmmcEcsdAndCo _EmmcEcsd;
        protected static  readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public EmmcReadFinalEcsd(ISdApi api, EmmcParameters parms,  EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _EmmcEcsd = emmcEcsd;
            Enabled = true;
        }

        public bool Optional => false;

        public bool Enabled { get; set; }

        public string Name => "Final eCSD register read for Connex";
        public bool ModifiesDevice => false;
        public bool RunSerial => true;

        public void Run()
        {
            // CMD8 is sent with no response type. The data phase is then collected by ReadDataEcsd
            // as one 512-byte block within BusyTimeoutMs.
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None, false);

            SdApiResponse response = _api.ReadDataEcsd(1, 512, _EmmcEcsd.EcsdFinalData, _parms.BusyTimeoutMs);

            // A failed read stops the job, so later steps never see stale or partial final data.
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadTimedOut, string.Format("DUT{0}: CMD8 - Read eCSD - Responce value: {1}.", _parms.DutId, response.ResponseValue));
            }

            // Logging is limited to jobs whose load type is ReadFromDevice; other load types read
            // the register without printing it.
            if (_parms.LoadType == LoadOperationFlag.ReadFromDevice)
            {
                PrintExtCsd();
            }
        }

        public bool Validate(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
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
        /// Logs selected bytes of EcsdData as two-digit hex, then a full hex dump. Multi-byte
        /// fields are printed from the highest index down; for example, [21-18] prints bytes 21,
        /// 20, 19 and 18 in that order.
        /// </summary>
        private void PrintExtCsd()
        {
            // print the CONFIGURATION AREA. Bytes 0 - 191.
            Logger.Info("DUT{0} -      *****  CONFIGURATION AREA  *****", _parms.DutId);
            Logger.Info("DUT{0} - [16] Serurity Removal Type:            0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[16]);
            Logger.Info("DUT{0} - [17] Product State Awareness En.:      0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[17]);
            Logger.Info("DUT{0} - [21-18] Max Preload Data Size:         0x{1:X2}-{2:X2}-{3:X2}-{4:X2}", _parms.DutId, _EmmcEcsd.EcsdData[21], _EmmcEcsd.EcsdData[20],
            _EmmcEcsd.EcsdData[19], _EmmcEcsd.EcsdData[18]);
            Logger.Info("DUT{0} - [26] Field Firmware update status:     0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[26]);
            Logger.Info("DUT{0} - [53-52] Ext. Partition Attribut:       0x{1:X2}-{2:X2}", _parms.DutId, _EmmcEcsd.EcsdData[53], _EmmcEcsd.EcsdData[52]);
            Logger.Info("DUT{0} - [55-54] Excp. Events Status:           0x{1:X2}-{2:X2}", _parms.DutId, _EmmcEcsd.EcsdData[55], _EmmcEcsd.EcsdData[54]);
            Logger.Info("DUT{0} - [62] Sector size emulation:            0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[62]);
            Logger.Info("DUT{0} - [85] Vendor Register                   0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[85]);
            Logger.Info("DUT{0} - [131] Periodic Wake-up                 0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[131]);
            Logger.Info("DUT{0} - [133] Production State Awareness       0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[133]);
            Logger.Info("DUT{0} - [134] SEC_BAD_BLK_MGMNT:               0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[134]);
            Logger.Info("DUT{0} - [139-136] Enh USER START:              0x{1:X2}-{2:X2}-{3:X2}-{4:X2} ", _parms.DutId, _EmmcEcsd.EcsdData[139], _EmmcEcsd.EcsdData[138],
            _EmmcEcsd.EcsdData[137], _EmmcEcsd.EcsdData[136]);
            Logger.Info("DUT{0} - [142-140] Enh USER SIZE:               0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId, _EmmcEcsd.EcsdData[142], _EmmcEcsd.EcsdData[141], _EmmcEcsd.EcsdData[140]);
            Logger.Info("DUT{0} - [145-143] GenPurpose 1:                0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId, _EmmcEcsd.EcsdData[145], _EmmcEcsd.EcsdData[144], _EmmcEcsd.EcsdData[143]);
            Logger.Info("DUT{0} - [148-146] GenPurpose 2:                0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId, _EmmcEcsd.EcsdData[148], _EmmcEcsd.EcsdData[147], _EmmcEcsd.EcsdData[146]);
            Logger.Info("DUT{0} - [151-149] GenPurpose 3:                0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId, _EmmcEcsd.EcsdData[151], _EmmcEcsd.EcsdData[150], _EmmcEcsd.EcsdData[149]);
            Logger.Info("DUT{0} - [154-152] GenPurpose 4:                0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId, _EmmcEcsd.EcsdData[154], _EmmcEcsd.EcsdData[153], _EmmcEcsd.EcsdData[152]);
            Logger.Info("DUT{0} - [155] Partition Complete:              0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[155]);
            Logger.Info("DUT{0} - [156] Partition Attribut:              0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[156]);
            Logger.Info("DUT{0} - [159-157] MAX_ENH_SIZE_MULT:           0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId, _EmmcEcsd.EcsdData[159], _EmmcEcsd.EcsdData[158], _EmmcEcsd.EcsdData[157]);
            Logger.Info("DUT{0} - [160] Partition Support:               0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[160]);
            Logger.Info("DUT{0} - [161] HPI_MGMT:                        0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[161]);
            Logger.Info("DUT{0} - [162] HW Reset Function:               0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[162]);
            Logger.Info("DUT{0} - [163] Enable Background Operation:     0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[163]);
            Logger.Info("DUT{0} - [166] WR_REL_PARAM:                    0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[166]);
            Logger.Info("DUT{0} - [167] WR_REL_SET:                      0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[167]);
            Logger.Info("DUT{0} - [168] RPMB Size Mult:                  0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[168]);
            Logger.Info("DUT{0} - [169] FW_CONFIG:                       0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[169]);
            Logger.Info("DUT{0} - [171] USER_WP:                         0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[171]);
            Logger.Info("DUT{0} - [173] BOOT_WP:                         0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[173]);
            Logger.Info("DUT{0} - [175] ERASE_GROUP_DEF:                 0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[175]);
            Logger.Info("DUT{0} - [177] Boot Bus Width:                  0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[177]);
            Logger.Info("DUT{0} - [178] Boot Config Protection:          0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[178]);
            Logger.Info("DUT{0} - [179] Partition Config:                0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[179]);
            Logger.Info("DUT{0} - [181] ERASE_MEM_CONT:                  0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[181]);
            Logger.Info("DUT{0} - [183] BUS_WIDTH - Current mode:        0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[183]);

            // print the PARAMETER AREA. Bytes 192 - 511
            Logger.Info("DUT{0} -      *****  PARAMETER AREA  *****", _parms.DutId);
            Logger.Info("DUT{0} - [192] EXT_CSD_REV:                     0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[192]);
            Logger.Info("DUT{0} - [196] DEVICE TYPE:                     0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[196]);
            Logger.Info("DUT{0} - [215-212]SEC_COUNT:                    0x{1:X2}-{2:X2}-{3:X2}-{4:X2} ", _parms.DutId, _EmmcEcsd.EcsdData[215], _EmmcEcsd.EcsdData[214],
            _EmmcEcsd.EcsdData[213], _EmmcEcsd.EcsdData[212]);
            Logger.Info("DUT{0} - [221] High Cap Write Prot Groupe Size: 0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[221]);
            Logger.Info("DUT{0} - [224] High Cap Erase Unit Size:        0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[224]);
            Logger.Info("DUT{0} - [225] ACC SIZE:                        0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[225]);
            Logger.Info("DUT{0} - [226] BOOT_SIZE_MULT:                  0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[226]);
            Logger.Info("DUT{0} - [246] BKOPS Status:                    0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[246]);
            // The eight firmware bytes are printed from index 261 down to 254, separated by
            // hyphens.
            Logger.Info("DUT{0} - [261-254] Firmware Version:            0x{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}-{6:X2}-{7:X2}-{8:X2} ", _parms.DutId,
                _EmmcEcsd.EcsdData[261], _EmmcEcsd.EcsdData[260], _EmmcEcsd.EcsdData[259], _EmmcEcsd.EcsdData[258], _EmmcEcsd.EcsdData[257], _EmmcEcsd.EcsdData[256],
                _EmmcEcsd.EcsdData[255], _EmmcEcsd.EcsdData[254]);
            Logger.Info("DUT{0} - [265] OPTIMAL_WRITE_SIZE:              0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[265]);
            Logger.Info("DUT{0} - [267] PRE_EOL_INFO:                    0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[267]);
            Logger.Info("DUT{0} - [268] DEVICE_LIFE_TIME_EST_TYP_A:      0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[268]);
            Logger.Info("DUT{0} - [269] DEVICE_LIFE_TIME_EST_TYP_B:      0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[269]);

            // print eCsd in text blocks
            Logger.Info("DUT{0} -      *****  FULL eCSD DATA *****", _parms.DutId);

            // Thirty-two lines of 16 bytes cover all 512. For example, i = 16 gives the prefix
            // [016-031]:, followed by bytes 16 to 30 each with a trailing hyphen, then byte 31
            // without one.
            for (int i = 0; i < 512; i += 16)
            {
                string line = String.Format("DUT{0} - [{1:D3}-{2:D3}]: ", _parms.DutId, i, i + 15);
                // Only 15 bytes are taken here, so the sixteenth can be added below without a
                // trailing hyphen.
                for (int k = 0; k < 15; k++)
                {
                    line += String.Format("{0:X2}-", _EmmcEcsd.EcsdData[i + k]);
                }
                line += String.Format("{0:X2}", _EmmcEcsd.EcsdData[i + 15]);
                Logger.Info(line);
            }
        }
    }

    /// <summary>
    /// Streams a region of the device as slices. BeginRange loads the CRC engine and starts a
    /// multi-block read, Read moves blocks into the caller's buffer, and EndRange(int[]) stops the
    /// transfer and logs the engine's CRC.
    /// </summary>
    [Serializable]
    public class EmmcReadOperation : IProduceDataV3, ISliceOperationV3, ISliceOperation, IOperation, IProduceData
    {
        private ISdApi _api;
        private EmmcParameters _parms;
        private bool _enabled = true;
        /// <summary>
        /// Set by BeginRange and used by Read for the slice size. It stays null until the first
        /// BeginRange call.
        /// </summary>
        private IMemoryRegion _currentRegion;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public void EndRange()
        {
        }

        /// <summary>
        /// Reports the page size from the parameters as the slice size.
        /// </summary>
        public long SliceSize { get { return _parms.PageSize; } }

        public EmmcReadOperation(ISdApi api, EmmcParameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        public void Read(IMultiSlice dataSlice)
        {
            // Transfers NumberOfSlices blocks of the current region's slice size into the slice
            // buffer, waiting up to BusyTimeoutMs. The multi-block read must already have been
            // started by BeginRange.
            _api.ReadData(dataSlice.NumberOfSlices, _currentRegion.SliceSizeBytes, dataSlice.Data, _parms.BusyTimeoutMs);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // load the CRC32 engine to all zeros 
            _api.SetCrcLoadValue(0x00000000, DutCrcMode.ENGINE_LOAD);

            _currentRegion = region;
            // Byte addressing by default. For example, slice index 8 with 512-byte slices gives
            // 4096; with SdHc set the address is the index itself, 8.
            uint address = (uint)(startSliceIndex * region.SliceSizeBytes);
            if (_parms.SdHc)
            {
                address = (uint)startSliceIndex;
            }
            // No response type is requested. The data blocks are then pulled by Read calls.
            _api.SendCommand(EmmcCommand.ReadMultiBlock, address, SdResponseType.None, false);
        }

        public void EndRange(int[] rangeCrc)
        {
            // Stops the multi-block read and waits up to BusyTimeoutMs. A true wait result is
            // treated as a timeout.
            _api.SendCommand(EmmcCommand.Cmd12StopTrans, SdResponseType.R1b, false);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                // turn OFF CRC engine
                _api.SetCrcLoadValue(0x00000000, DutCrcMode.ENGINE_CLOSED);

                throw new ViperException(ErrorCodes.VerifyError, string.Format("DUT{0}: CMD12 - EndRange - Time out error.", _parms.DutId));
            }

            // save CRC offloader value
            long crcResult = _api.GetCrcResultRegisterValue();

            // turn OFF CRC engine
            _api.SetCrcLoadValue(0x00000000, DutCrcMode.ENGINE_CLOSED);

            // The engine value, read just before the engine was closed, is logged as eight hex
            // digits.
            Logger.Info("DUT{0} - Read EndRange - CRC32 value from chip: 0x{1:X8}", _parms.DutId, crcResult);
        }

        public bool Validate(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Marked optional, unlike the power and ECSD steps.
        /// </summary>
        public bool Optional => true;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Read";
        public bool ModifiesDevice => false;

        public virtual bool Test(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
    // ********************************************************
    [Serializable]
    public class EmmcStandAloneCrc : IRun, IOperation 
    {
        private EmmcParameters _parms;
        private ISdApi _api;
        private EmmcEcsdAndCo _EmmcEcsd;
        /// <summary>
        /// 4096 bytes. Validate requires the verify start address and the length to be multiples of
        /// this value.
        /// </summary>
        private const long Linux4KbBoundary = 0x1000;   // 4kByte
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts disabled, with an address of 0, a length covering the whole user area and an
        /// expected CRC of 0. Validate treats any change from these defaults while the step is
        /// disabled as an error.
        /// </summary>
        public EmmcStandAloneCrc(ISdApi api, EmmcParameters parameters, EmmcEcsdAndCo emmcEcsd)
        {
            _parms = parameters;
            _api = api;
            _EmmcEcsd = emmcEcsd;
            Enabled = false;
            Crc32VerifyStartByteAddress = 0;
            // Default length is NumUserPages times PageSize; for example, 1000 pages of 512 bytes
            // give 512000 (0x7D000) bytes.
            Crc32VerifyByteLength = _parms.NumUserPages * _parms.PageSize;
            Crc32ExpectedValue = 0x0;
        }

        public bool Optional => true;

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Secondary Verify - CRC32 check - Enable", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.BoardWriteOnly, "To enable or disable a CRC32 Verify method")]
        public bool Enabled { get; set; }

        public string Name => "Secondary Verify - CRC32 check";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Start Address for CRC32 Verify", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ReadWrite, "This value is the start address where the CRC32 Verify will start from.", DataIO.Viper.DriverInterface.Driver.ConfigurationPresentation.HexValue)]
        public long Crc32VerifyStartByteAddress
        {
            get;
            set;
        }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Data Length for CRC32 Verify", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ReadWrite, "This value is the amount of bytes that are used to calculated the CRC32 value.", DataIO.Viper.DriverInterface.Driver.ConfigurationPresentation.HexValue)]
        public long Crc32VerifyByteLength
        {
            get;
            set;
        }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Expected CRC32 Value", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ReadWrite, "This value is the expected CRC32 checksum. It will be compared to the value from the CRC32 Engine.", DataIO.Viper.DriverInterface.Driver.ConfigurationPresentation.IntegerValue)]
        public uint Crc32ExpectedValue
        {
            get;
            set;
        }

        /// <summary>
        /// Passes the configured address, length and expected CRC to DoCrcVerify as they stand at
        /// run time.
        /// </summary>
        public void Run()
        {
            // run the method that will calculate CRC from DUT
            DoCrcVerify(Crc32VerifyStartByteAddress, Crc32VerifyByteLength, Crc32ExpectedValue);
        }

        /// <summary>
        /// Returns true when any check failed and adds one Fail error for each failed check. Every
        /// check runs, so several errors can be reported in one call.
        /// </summary>
        public bool Validate(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            bool fail = false;

            // run Checking the 3 variables
            if (Enabled == false)
            {
                // this operation will not be performed - check if any variable has been changed - if yes this is an error.
                if ((Crc32ExpectedValue != 0x00000000) ||
                    (Crc32VerifyByteLength != (_parms.NumUserPages * _parms.PageSize)) ||
                    (Crc32VerifyStartByteAddress != 0x0))
                {
                    errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError(DataIO.Viper.DriverInterface.Driver.Severity.Fail, "Secondary Verify - CRC32 check Setup: Settings changes detected but the feature is not enabled."));
                    fail = true;
                }
            }

            // A start of 0x1000 passes this check; 0x1200 fails because it leaves a remainder of
            // 0x200.
            if ((Crc32VerifyStartByteAddress % Linux4KbBoundary) != 0)
            {
                errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError(DataIO.Viper.DriverInterface.Driver.Severity.Fail, "Secondary Verify - CRC32 check Setup: 'Start Address for CRC32 Verify' needs to be on 4kByte boundary."));
                fail = true;
            }

            if ((Crc32VerifyByteLength % Linux4KbBoundary) != 0)
            {
                errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError(DataIO.Viper.DriverInterface.Driver.Severity.Fail, "Secondary Verify - CRC32 check Setup: 'Data Length for CRC32 Verify' needs to be on a 4kByte boundary."));
                fail = true;
            }

            // Checks are made in pages through integer division. With PageSize 512 and
            // NumUserPages 1000, a start of 0x7D000 gives 1000, which is not above 1000, so it
            // passes.
            if (((Crc32VerifyStartByteAddress) / _parms.PageSize) > _parms.NumUserPages)
            {
                errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError(DataIO.Viper.DriverInterface.Driver.Severity.Fail, string.Format("Secondary Verify - CRC32 check Setup: 'Start Address for CRC32 Verify' exceeds the device size of 0x{0:X} Bytes.", (_parms.NumUserPages * _parms.PageSize))));
                fail = true;
            }

            if (((Crc32VerifyByteLength) / _parms.PageSize) > _parms.NumUserPages)
            {
                errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError(DataIO.Viper.DriverInterface.Driver.Severity.Fail, string.Format("Secondary Verify - CRC32 check Setup: 'Data Length for CRC32 Verify' exceeds the device size of 0x{0:X} Bytes.", (_parms.NumUserPages * _parms.PageSize))));
                fail = true;
            }

            // With the same device, a start of 0x1000 and a length of 0x7C000 give 0x7D000 / 512 =
            // 1000 and pass. A length of 0x7D000 gives 0x7E000 / 512 = 1008 and fails.
            if (((Crc32VerifyStartByteAddress + Crc32VerifyByteLength) / _parms.PageSize) > _parms.NumUserPages)
            {
                errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError(DataIO.Viper.DriverInterface.Driver.Severity.Fail, string.Format("Secondary Verify - CRC32 check Setup: Start Address and Data Length together exceed the device size of 0x{0:X} Bytes.", (_parms.NumUserPages * _parms.PageSize))));
                fail = true;
            }

            return fail;
        }

        public virtual bool Test(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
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
        /// Loads the CRC engine to check against its buffer, starts a multi-block read at the start
        /// address, and verifies the pages in chunks. It then stops the transfer, reads and closes
        /// the engine, and throws VerifyError if the result differs from expectedCrc. A length
        /// below one page gives zero pages, so no chunk is verified.
        /// </summary>
        private void DoCrcVerify(long startAddress, long length, uint expectedCrc)
        {
            // load the CRC32 engine to all zeros 
            _api.SetCrcLoadValue(0x00000000, DutCrcMode.ENGINE_INTO_CHECK_AGAINST_BUFFER);

            // calculate the number of pages to read
            long pageCount = (length / _parms.PageSize);
            // Each chunk's end wait gets four times the normal busy timeout.
            long busyTimeout = _parms.BusyTimeoutMs * 4;

            // Max bytes per Send command is 0x04000000 = 67,108,864
            long maxRunPageSize = (0x04000000 / _parms.PageSize);

            // set up start address from offset
            uint address = (uint)startAddress;
            // In SdHc mode the byte address becomes a block number; for example, 0x1000 with
            // 512-byte pages gives 8.
            if (_parms.SdHc)
            {
                address = (uint)(startAddress / _parms.PageSize);
            }

            // start the multi block read
            SdResponse readResponse = _api.SendCommand(EmmcCommand.ReadMultiBlock, address, SdResponseType.R1, false);
            Console.WriteLine("   DUT{0} - CMD25 Stat (31-0): {1:X} {2:X} {3:X} {4:X} @ offset:{5:X} - Count{6:X}", _parms.DutId, readResponse.ResponseData[3], readResponse.ResponseData[2], readResponse.ResponseData[1], readResponse.ResponseData[0], address, pageCount);

            // The engine is closed before the throw, so a rejected start address does not leave it
            // loaded.
            if ((readResponse.ResponseData[3] & 0x80) == 0x80)  // check bit-31 ADDRESS_OUT_OF_RANGE
            {
                _api.SetCrcLoadValue(0x00000000, DutCrcMode.ENGINE_CLOSED);
                throw new ViperException(ErrorCodes.CycleDataError, string.Format("Page: {0} - ADDRESS_OUT_OF_RANGE", address));
            }

            // transfer the number of pages that the DAC memory can hold
            long startCount = 0;
            // Pages go in chunks of at most maxRunPageSize. With 512-byte pages that is 131072
            // pages per chunk, so 327680 pages run as 131072, 131072 and then 65536.
            while (pageCount > 0)
            {
                SdApiResponse blockResponse;
                if (pageCount > maxRunPageSize)
                {
                    blockResponse = _api.BeginVerifyData(maxRunPageSize, _parms.PageSize, _parms.PageSize);
                    startCount += maxRunPageSize;
                    pageCount -= maxRunPageSize;
                    // The 100 ms pause follows only full-size chunks; the last, smaller chunk goes
                    // straight to its end wait.
                    System.Threading.Thread.Sleep(100); // Time_OutTransfer_ms
                }
                else
                {
                    blockResponse = _api.BeginVerifyData(pageCount, _parms.PageSize, _parms.PageSize);
                    startCount += pageCount;
                    pageCount = 0;
                }

                // startCount already includes the failing chunk, so the page number in the message
                // is the end of that chunk.
                if (blockResponse.Fail)
                {
                    _api.SetCrcLoadValue(0x00000000, DutCrcMode.ENGINE_CLOSED);
                    throw new ViperException(ErrorCodes.CycleDataError, string.Format("Page: {0} - {1}", startCount, blockResponse.ResponseString));
                }
                // Each chunk is ended and checked before the next one begins.
                var response = _api.EndVerifyData(busyTimeout);
                if (response.Fail)
                {
                    _api.SetCrcLoadValue(0x00000000, DutCrcMode.ENGINE_CLOSED);
                    throw new ViperException(ErrorCodes.CycleDataError, string.Format("Page: {0} - {1}", startCount, response.ResponseString));
                }
            }

            // send stop command
            _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.R1b, false);

            // read CRC engine result
            long crcResult = _api.GetCrcResultRegisterValue();

            // turn OFF CRC engine
            _api.SetCrcLoadValue(0x00000000, DutCrcMode.ENGINE_CLOSED);

            // The comparison happens after the engine is closed, so a mismatch throws VerifyError
            // with the engine already off.
            Logger.Info("   DUT{0} - Do CRC Verify. Expected:0x{1:X} - From Engine:0x{2:X}", _parms.DutId, expectedCrc, crcResult);

            // Compare result and throw exception if not equal
            if (crcResult != expectedCrc)
            {
                throw new ViperException(ErrorCodes.VerifyError, string.Format(" CRC - Verify Error on socket: {0} - Expected:0x{1:X} - From Engine:0x{2:X} ", _parms.DutId, expectedCrc, crcResult));
            }
        }
    }
}
