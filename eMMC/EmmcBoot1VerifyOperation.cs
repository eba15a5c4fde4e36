/*
 * Verifies data in the eMMC Boot1 partition slice by slice and against a range CRC32 from the
 * hardware. BeginRange refuses to nest, seeds the CRC register with InitToMaxInt, selects Boot1
 * via CMD6, checks CMD13 and starts a multi-block read. BeginWrite and EndWrite bracket the verify
 * of each multi-slice. EndRange stops the read, leaves Boot1, reads the CRC register, resets the
 * CRC mode to InitToZero and compares against the expected value when one is given.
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
    // This is the eMMc Boot1 verify operation.
    //
    // Verify Protocol is:
    //   CMD6 (select Boot1)
    //   CMD18
    //   Response0
    //   Response1
    //     .
    //     .
    //     .
    //   ResponseN+1
    //   CMD12
    //   CMD6 (select user partition)
    //   GetCardStatus  (get CMD13 response)
    //

    [Serializable]
    public class EmmcBoot1VerifyOperation : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// True from BeginRange until EndRange or a failed slice; EndRange throws if it is false,
        /// and BeginRange throws if it is true.
        /// </summary>
        bool _initialized;
        EmmcParameters _parms;
        private SdPhy.ISdApi _api;
        private bool _enabled = true;

        public EmmcBoot1VerifyOperation(SdPhy.ISdApi api, EmmcParameters parameters)
        {
            _parms = parameters;
            _api = api;
            _initialized = false;
        }

        public long SliceSize
        {
            get { return _parms.PageSize; }
        }

        #region IConsumeDataV3 Members

        public void BeginWrite(IMultiSlice slice)
        {
            // Starts the verify of this multi-slice. On failure the CRC mode and the initialized
            // flag are both reset, so a new BeginRange is accepted.
            var apiResponse = _api.BeginVerifyData(slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
            if (apiResponse.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.InitToZero); // clear this mode...
                _initialized = false;
                throw new ViperExceptions.ViperException(ErrorCodes.VerifyOperation,
                    String.Format("Page: {0} - Boot1 - {1}",slice.SliceOffset, apiResponse.ResponseString));
            };
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Completes the multi-slice verify within BusyTimeoutMs; failures are cleaned up
            // exactly as in BeginWrite.
            var apiResponse = _api.EndVerifyData(_parms.BusyTimeoutMs, 0);
            if (apiResponse.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.InitToZero); // clear this mode...
                _initialized = false;
                throw new ViperExceptions.ViperException(ErrorCodes.VerifyOperation,
                    String.Format("Page: {0} - Boot1 - {1}", slice.SliceOffset, apiResponse.ResponseString));
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            if (_initialized)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.InvalidOperation,
                    " VERIFY: BeginRange has already been called ");
            }

            _initialized = true;
            // Seeds the hardware CRC with InitToMaxInt before any data is read; EndRange later
            // reads the result and resets the mode to InitToZero.
            _api.SetCrcLoadValue(0, DutCrcMode.InitToMaxInt);

            //
            // select the Boot1 partition (set bits in PARTITION_CONFIG)...
            //

            uint arg = (1 << 24) | (179 << 16) | (1 << 8);
            // 0x01B30100 is a CMD6 set-bits access on PARTITION_CONFIG (EXT_CSD 179) with value 1,
            // selecting Boot1.
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1bStatus);
            // A set 0x80 bit in the first status byte aborts with a switch error before the read
            // command is sent.
            if ((_api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1Status).ResponseData[0] & 0x80) == 0x80)
                throw new ViperExceptions.ViperException(ErrorCodes.VerifyOperation, $"DUT{_parms.DutId}: CMD6 - Switch error - Select Boot 1 partition");

            // for V3 - address is given in units of SLICE/PAGE or LBA
            uint address = (uint)(startSliceIndex * region.SliceSizeBytes);  // units of slice/sector/lba
            // Uses block addressing for SdHc (the slice index as is) and byte addressing otherwise
            // (index × SliceSizeBytes, e.g. 2 × 512 = 1024).
            if (_parms.SdHc) address = (uint)startSliceIndex;

            if (!_parms.Simulate)
            {
                _api.SendCommand(EmmcCommand.ReadMultiBlock, address);
            }
        }

        public void EndRange(int[] rangeCrc)
        {
            // Closing a range that was never opened is rejected before any command is sent.
            if (!_initialized)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.InvalidOperation,
                    " WRITE: EndRange call without BeginRange called previously ");
            }
            _initialized = false;
            // abort and return to tran state.  Remember that verify send cmd18/cmd13 only.
            if (!_parms.Simulate)
            {
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdPhy.SdResponseType.R1bStatus);
            }

            // Clears the Boot1 bit (access mode 2, 0x02B30100) and reads status. Both commands run
            // even in simulation, and the status is not checked.
            uint arg = (2 << 24) | (179 << 16) | (1 << 8);
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1bStatus);
            _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1Status);

            // The CRC result is taken before SetCrcLoadValue resets the mode below.
            long apiCrc = _api.GetCrcResultRegisterValue(); // value from API

            // clear this mode...
            _api.SetCrcLoadValue(0, DutCrcMode.InitToZero);
            // An empty rangeCrc skips the comparison and only logs the chip value.
            if (rangeCrc.Length > 0)
            {
                Int64 crc = rangeCrc[0];
                // Masking to the low 32 bits makes a negative int compare as unsigned: -1 becomes
                // 0xFFFFFFFF (4294967295), so it can equal the long register value.
                crc &= 0x00000000ffffffff;
                if (crc != apiCrc)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.VerifyOperation,
                        String.Format("CRC32 ERROR: Boot1 - Expected CRC32 value = 0x{0:X8}, CRC32 value from chip: 0x{1:X8}",
                                crc, apiCrc));
                }

                Logger.Info("DUT{0} - Boot1-Verify EndRange: CRC32 check passed: Expected CRC32 value = 0x{1:X8}, CRC32 value from chip: 0x{2:X8}", _parms.DutId, rangeCrc[0], apiCrc);
            }
            else
            {
                Logger.Info("DUT{0} - Boot1-Verify EndRange: No Expected CRC32 value, CRC32 value from chip: 0x{1:X8}", _parms.DutId, apiCrc);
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
            get { return "Verify"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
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
