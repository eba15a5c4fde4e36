/*
 * Programs the eMMC Boot1 partition while the hardware accumulates a CRC32 that is checked at the
 * end of the range. BeginRange refuses to nest, seeds the CRC with InitToMaxIntWrite, selects
 * Boot1 through CMD6 and checks the CMD13 switch error bit. It then opens a multi-block write,
 * failing early on ADDRESS_OUT_OF_RANGE. BeginWrite and EndWrite push each multi-slice through the
 * API. EndRange stops the write, clears the Boot1 selection, reads the CRC register, resets the
 * CRC mode and compares against the expected CRC when one is supplied.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using Sd;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    // This is the eMMc Boot1 program operation.
    //
    // The Boot1 partition is selected through CMD6 (PARTITION_CONFIG) before
    // the data is written with a multiple block write, and the user partition
    // is selected again at the end of the range.
    //
    //  The SdPhy must take data from the DataSlice and send it to the Wrapper.

    [Serializable]
    public class EmmcBoot1WriteOperation : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// BeginRange throws when this is set, and EndRange throws when it is clear.
        /// </summary>
        bool initialized;
        EmmcParameters _parms;
        private SdPhy.ISdApi _api;
        private bool _enabled = true;

        public EmmcBoot1WriteOperation(SdPhy.ISdApi api, EmmcParameters parameters)
        {
            _parms = parameters;
            _api = api;
            initialized = false;
        }

        public long SliceSize
        {
            get { return _parms.PageSize; }
        }


        #region IConsumeDataV3 Members

        public void BeginWrite(IMultiSlice slice)
        {
            // Starts sending this multi-slice; only the slice count and page size are passed, not
            // the offset.
            var apiResponse = _api.BeginWriteData(slice.NumberOfSlices, _parms.PageSize);
            if (apiResponse.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.InitToZero); // clear this mode...
                initialized = false;
                throw new ViperExceptions.ViperException(ErrorCodes.WriteOperation,
                    String.Format("Page: {0} - Boot1 - {1}",slice.SliceOffset, apiResponse.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Waits up to BusyTimeoutMs for the card to finish the slice; on failure the CRC mode
            // and flag are reset as in BeginWrite.
            var apiResponse = _api.EndWriteData(_parms.BusyTimeoutMs);
            if (apiResponse.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.InitToZero); // clear this mode...
                initialized = false;
                throw new ViperExceptions.ViperException(ErrorCodes.WriteOperation,
                    String.Format("Page: {0} - Boot1 - {1}", slice.SliceOffset, apiResponse.ResponseString));
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            if (initialized)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.InvalidOperation,
                    " WRITE: BeginRange has already been called ");
            }

            initialized = true;
            // Uses the write variant of the CRC seed, InitToMaxIntWrite, where the verify
            // operation uses InitToMaxInt.
            _api.SetCrcLoadValue(0, DutCrcMode.InitToMaxIntWrite);

            //
            // select the Boot1 partition (set bits in PARTITION_CONFIG)...
            //

            uint arg = (1 << 24) | (179 << 16) | (1 << 8);
            // 0x01B30100 sets the Boot1 bit of PARTITION_CONFIG (EXT_CSD 179) with a CMD6 set-bits
            // access.
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1bStatus);
            // Bit 0x80 of the first CMD13 response byte is treated as a switch error, and no write
            // command is sent after it.
            if ((_api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1Status).ResponseData[0] & 0x80) == 0x80)
                throw new ViperExceptions.ViperException(ErrorCodes.WriteOperation, $"DUT{_parms.DutId}: CMD6 - Switch error - Select Boot 1 partition");

            // for V3 - address is given in units of SLICE/PAGE or LBA
            uint address = (uint)(startSliceIndex * region.SliceSizeBytes);  // units of slice/sector/lba
            // SdHc cards take the slice index and others a byte address; for example, slice 8 of
            // 512-byte slices becomes 4096.
            if (_parms.SdHc) address = (uint)startSliceIndex;

            if (!_parms.Simulate)
            {
                // The write command comes from SdCommand, not EmmcCommand, and waits for an R1
                // status. A set 0x80 bit in its fourth byte is reported as ADDRESS_OUT_OF_RANGE
                // and abandons the range, resetting the CRC mode and flag.
                var apiResponse = _api.SendCommand(SdCommand.WriteMultBlock, address, SdPhy.SdResponseType.R1Status);

                // check for sub-sector error here and stop everything now...
                if ((apiResponse.ResponseData[3] & 0x80) == 0x80)
                {
                    _api.SetCrcLoadValue(0, DutCrcMode.InitToZero); // clear this mode...
                    initialized = false;
                    throw new ViperExceptions.ViperException(ErrorCodes.WriteOperation,
                        String.Format("Boot1 - Page: {0} - ADDRESS_OUT_OF_RANGE", address));
                }
            }
        }

        public void EndRange(int[] rangeCrc)
        {
            // Closing a range that was never opened is rejected before any command is sent.
            if (!initialized)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.InvalidOperation,
                    " WRITE: EndRange call without BeginRange called previously ");
            }
            initialized = false;

            // abort and return to tran state.
            if (!_parms.Simulate)
            {
                // CMD12 ends the multi-block write. It is skipped in simulation, but the partition
                // switch and CRC readout below are not.
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdPhy.SdResponseType.R1bStatus);
            }

            // Access mode 2 clears the Boot1 bit (0x02B30100); the following status is not
            // checked.
            uint arg = (2 << 24) | (179 << 16) | (1 << 8);
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1bStatus);
            _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1Status);

            long apiCrc = _api.GetCrcResultRegisterValue(); // value from API

            // clear this mode...
            _api.SetCrcLoadValue(0, DutCrcMode.InitToZero);

            // With no expected CRC the chip value is only logged.
            if (rangeCrc.Length > 0)
            {
                Int64 crc = rangeCrc[0];
                // Keeps the low 32 bits so a negative int, e.g. -2 → 0xFFFFFFFE, can compare equal
                // to the unsigned register value.
                crc &= 0x00000000ffffffff;
                if (crc != apiCrc)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.WriteOperation,
                        String.Format("CRC32 ERROR: Expected CRC32 value = 0x{0:X8}, CRC32 value from chip: 0x{1:X8}",
                        crc, apiCrc));
                }

                Logger.Info("DUT{0} - Write Boot1 EndRange - CRC32 check passed: Expected CRC32 value = 0x{1:X8}, CRC32 value from chip: 0x{2:X8}", _parms.DutId, rangeCrc[0], apiCrc);
            }
            else
            {
                Logger.Info("DUT{0} - EndRange: Write Boot1 to Chip No Expected CRC32 value, CRC32 value from chip: 0x{1:X8}", _parms.DutId, apiCrc);
            }
        }

        public void EndRange()
        {
            throw new NotSupportedException();
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Program"; }

        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        #endregion


        #region IDUTDriver Members

        public virtual bool Test(Collection<DriverValidationError> errors)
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
        #endregion

    }
}
