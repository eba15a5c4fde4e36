using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    /// <summary>
    /// Verifies the second boot partition by reading it back while the device side checks data
    /// against what is streamed, then compares the accumulated CRC with the expected one.
    /// </summary>
    [Serializable]
    public class EmmcBoot2VerifyOperation : IConsumeDataV3
    {
        /// <summary>
        /// Set by BeginRange and cleared by EndRange or any failure, so a failed slice allows a
        /// fresh BeginRange.
        /// </summary>
        private bool _initialized;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private EmmcParameters _parms;
        private ISdApi _api;
        private bool _enabled = true;

        #region Constructors

        public EmmcBoot2VerifyOperation(ISdApi api, EmmcParameters parameters)
        {
            _parms = parameters;
            _api = api;
            _initialized = false;
        }

        #endregion

        #region IConsumeDataV3 Implementation

        public long SliceSize => _parms.PageSize;

        public void BeginWrite(IMultiSlice slice)
        {
            // Passes the slice offset so the compare can report which page differs; a failure
            // resets CRC mode and the sequence flag before throwing.
            SdApiResponse response = _api.BeginVerifyData(slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
            if (response.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.CRC_OFF);         // Turn CRC calulation for each page on the CMD line off.
                _initialized = false;
                throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAIL, String.Format("Page: {0} - Boot2 - {1}", slice.SliceOffset, response.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            SdApiResponse response = _api.EndVerifyData(_parms.BusyTimeoutMs, 0);

            if (response.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.CRC_OFF);         // Turn CRC calulation for each page on the CMD line off.
                _initialized = false;
                throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAIL, String.Format("Page: {0} - Boot2 - {1}", slice.SliceOffset, response.ResponseString));
            }

        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            if (_initialized)
                throw new ViperException(AlgoFoundation.ErrorCodes.INVALID_CALL_SEQUENCE, " VERIFY: BeginRange has already been called ");
            _initialized = true;

            // Turn CRC calulation for each page on the CMD line on.
            _api.SetCrcLoadValue(0, DutCrcMode.CRC_ON_DATA);

            // -----------------------------------------------------------
            // Select eMMC User Boot 2 Area
            //  1) Send CMD6 Argument set to: 0x01B3_0200
            //  2) Send CMD13 Qualified with RCA

            // Define CMD6 Argument value
            uint CMD6_Arg = 0x01_B3_02_00; // Access = 01 (Set Bits)  Index = 0xB3 (Partition Configuration)  Value = 0x02 (Boot 2)

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, CMD6_Arg, SdResponseType.ShortBusy, false);           // Cmd6  - Start BOOT Operation
            if ((_api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false).ResponseData[0] & 0x80) == 0x80)           // Cmd13 - Send Device Status
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAIL, $"DUT{_parms.DutId}: CMD6 - Switch error - Select Boot 2 partition");
            // Calculate Start Boot2 User Boot Area  - in Pages
            uint boot2Address = (uint)(startSliceIndex * region.SliceSizeBytes);
            // High-capacity devices take a block index; others take a byte address, e.g. index 2
            // with 512-byte slices gives 1024.
            if (_parms.SdHc)
                boot2Address = (uint)startSliceIndex;

            // Start ReadMultiBlock
            if (!_parms.Simulate)
            {
                _api.SendCommand(EmmcCommand.ReadMultiBlock, boot2Address, SdResponseType.None, false);
            }
        }

        /// <summary>
        /// Always returns the device to the User Area before the CRC comparison, so a mismatch does
        /// not leave Boot 2 selected.
        /// </summary>
        public void EndRange(int[] rangeCrc)
        {
            if (!_initialized)
                throw new ViperException(AlgoFoundation.ErrorCodes.INVALID_CALL_SEQUENCE, " WRITE: EndRange call without BeginRange called previously ");
            _initialized = false;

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

            // - - - - - - - - - - - - - - - - - - - - - - 
            // Turn CRC calulation for each page on the CMD line off.

            long apiCrc = _api.GetCrcResultRegisterValue();
            _api.SetCrcLoadValue(0, DutCrcMode.CRC_OFF);

            // Empty array means no expected value and only logs; a null array would throw.
            if (rangeCrc.Length > 0)
            {
                // Cast through uint so a negative int CRC matches the unsigned register value.
                long expectedCrc = (uint)rangeCrc[0];
                if (expectedCrc != apiCrc)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAIL, string.Format("CRC32 ERROR: Expected CRC32 value = 0x{0:X8}, CRC32 value from chip: 0x{1:X8}", expectedCrc, apiCrc));
                }
                else
                {
                    Logger.Info("DUT{0} - Boot2-Verify EndRange: CRC32 check passed: Expected CRC32 value = 0x{1:X8}, CRC32 value from chip: 0x{2:X8}", _parms.DutId, rangeCrc[0], apiCrc);
                }
            }
            else
            {
                Logger.Info("DUT{0} - Boot2-Verify EndRange: No Expected CRC32 value, CRC32 value from chip: 0x{1:X8}", _parms.DutId, apiCrc);
            }
        }

        #endregion

        #region IOperation Implementation

        public bool Optional => true;

        public bool Enabled { get => _enabled; set => _enabled = value; }

        public string Name => "Verify";

        #endregion

        #region IControl Implementation

        public bool ModifiesDevice => false;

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
