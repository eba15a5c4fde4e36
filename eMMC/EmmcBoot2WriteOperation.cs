using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    /// <summary>
    /// Drives a write of the second boot partition: BeginRange switches into Boot 2 and starts a
    /// multi-block write, BeginWrite/EndWrite stream pages, and EndRange stops the transfer,
    /// switches back to the User Area and compares the device CRC with the expected one.
    /// </summary>
    [Serializable]
    public class EmmcBoot2WriteOperation : IConsumeDataV3
    {
        /// <summary>
        /// Guards the call order; set by BeginRange, cleared by EndRange and by every failure path
        /// so a new range can start after an exception.
        /// </summary>
        private bool initialized;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private EmmcParameters _parms;
        private ISdApi _api;
        private bool _enabled = true;

        #region Constructors

        public EmmcBoot2WriteOperation(ISdApi api, EmmcParameters parameters)
        {
            _parms = parameters;
            _api = api;
            initialized = false;
        }

        #endregion

        #region IConsumeDataV3 Implementation

        public long SliceSize => _parms.PageSize;

        public void BeginWrite(IMultiSlice slice)
        {
            // The length passed is slice count times page size; a failure resets CRC mode and the
            // sequence flag before throwing, so the next BeginRange does not trip the "already
            // called" check.
            SdApiResponse response = _api.BeginWriteData(slice.NumberOfSlices, _parms.PageSize);

            if (response.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.CRC_OFF);         // Turn CRC calulation for each page on the CMD line off.
                initialized = false;
                throw new ViperException(AlgoFoundation.ErrorCodes.ERASE_FAIL, String.Format("Page: {0} - Boot2 - {1}", slice.SliceOffset, response.ResponseString));
            }

        }

        public void EndWrite(IMultiSlice slice)
        {
            SdApiResponse response = _api.EndWriteData(_parms.BusyTimeoutMs);
            if (response.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.CRC_OFF);         // Turn CRC calulation for each page on the CMD line off.
                initialized = false;
                throw new ViperException(AlgoFoundation.ErrorCodes.ERASE_FAIL, String.Format("Page: {0} - Boot2 - {1}", slice.SliceOffset, response.ResponseString));
            }

        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // A second BeginRange without EndRange is refused before any command reaches the
            // device.
            if (initialized)
                throw new ViperException(AlgoFoundation.ErrorCodes.INVALID_CALL_SEQUENCE, " WRITE: BeginRange has already been called ");
            initialized = true;

            // Turn CRC calulation for each page on the CMD line on.
            _api.SetCrcLoadValue(0, DutCrcMode.CRC_ON);

            // -----------------------------------------------------------
            // Select eMMC User Boot 2 Area
            //  1) Send CMD6 Argument set to: 0x01B3_0200
            //  2) Send CMD13 Qualified with RCA

            // Define CMD6 Argument value
            uint CMD6_Arg = 0x01_B3_02_00; // Access = 01 (Set Bits)  Index = 0xB3 (Partition Configuration)  Value = 0x02 (Boot 2)

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, CMD6_Arg, SdResponseType.ShortBusy, false);           // Cmd6  - Start BOOT Operation
            if ((_api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false).ResponseData[0] & 0x80) == 0x80)           // Cmd13 - Send Device Status
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ERASE_FAIL, $"DUT{_parms.DutId}: CMD6 - Switch error - Select Boot 2 partition");

            // Calculate Start Boot2 User Boot Area  - in Pages
            uint boot2Address = (uint)(startSliceIndex * region.SliceSizeBytes);
            // High-capacity devices are block addressed, so the slice index is used as is;
            // otherwise the address is in bytes, e.g. index 3 with 512-byte slices gives 1536.
            if (_parms.SdHc)
                boot2Address = (uint)startSliceIndex;

            // Bit 7 of response byte 3 is tested as the out-of-range flag; in simulation the write
            // command is not sent at all, so no range check happens.
            if (!_parms.Simulate && (_api.SendCommand(Sd.SdCommand.WriteMultBlock, boot2Address, SdResponseType.Short, false).ResponseData[3] & 0x80) == 0x80)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.CRC_OFF);         // Turn CRC calulation for each page on the CMD line off.
                initialized = false;
                throw new ViperException(AlgoFoundation.ErrorCodes.ERASE_FAIL, String.Format("Boot1 - Page: {0} - ADDRESS_OUT_OF_RANGE", boot2Address));
            }

        }

        /// <summary>
        /// Always switches back to the User Area, even when the CRC then fails, so the device is
        /// not left in Boot 2.
        /// </summary>
        public void EndRange(int[] rangeCrc)
        {
            if (!initialized)
                throw new ViperException(AlgoFoundation.ErrorCodes.INVALID_CALL_SEQUENCE, " WRITE: EndRange call without BeginRange called previously ");
            initialized = false;

            // The stop command is skipped in simulation because no write was started there.
            if (!_parms.Simulate)
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.ShortBusy, false);       // Cmd12

            // -----------------------------------------------------------
            // Select eMMC User Area
            //  1) Send CMD6 Argument set to: 0x02B3_0200   //  Clear Boot 2 bits in Partition Configuration(179)
            //  2) Send CMD13 Qualified with RCA
            uint CMD6_Arg = 0x02_B3_02_00; // Access = 10 (Clear Bits)  Index = 0xB3  Value = 0x02

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, CMD6_Arg, SdResponseType.ShortBusy, false);           // Cmd6  - Stop BOOT Operation

            // Send Cmd13
            _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false);           // Cmd13 - Send Device Status


            // - - - - - - - - - - - - - - 
            // Turn CRC calulation for each page on the CMD line off.
            // Compare expected vs read CRC
            long apiCrc;
            // The CRC register is read before CRC mode is turned off, so the value covers the data
            // sent in this range.
            apiCrc = _api.GetCrcResultRegisterValue();
            _api.SetCrcLoadValue(0, DutCrcMode.CRC_OFF);

            // An empty array skips the comparison and only logs; a null array would throw here.
            if (rangeCrc.Length > 0)
            {
                // The int is cast through uint so a CRC with the top bit set compares as positive,
                // e.g. -1 becomes 0xFFFFFFFF.
                long expectedCrc = (uint)rangeCrc[0];
                if (expectedCrc != apiCrc)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.ERASE_FAIL, string.Format("CRC32 ERROR: Expected CRC32 value = 0x{0:X8}, CRC32 value from chip: 0x{1:X8}", expectedCrc, apiCrc));
                }
                else
                {
                    Logger.Info("DUT{0} - Write Boot2 EndRange - CRC32 check passed: Expected CRC32 value = 0x{1:X8}, CRC32 value from chip: 0x{2:X8}", _parms.DutId, rangeCrc[0], apiCrc);
                }

            }
            else
            {
                Logger.Info("DUT{0} - EndRange: Write Boot2 to Chip No Expected CRC32 value, CRC32 value from chip: 0x{1:X8}", _parms.DutId, apiCrc);
            }
        }

        #endregion

        #region IOperation Implementation

        public bool Optional => true;

        public bool Enabled { get => _enabled; set => _enabled = value; }

        public string Name => "Program";

        #endregion

        #region IControl Implementation

        public bool ModifiesDevice => true;

        /// <summary>
        /// Validate and Test always report false; Get and Put always return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(String msg)
        {
            return null;
        }

        public String Put(String cmd)
        {
            return null;
        }

        #endregion
    }
}
