/*
 * Runs a verify pass over the device's fourth general-purpose partition without modifying it.
 * BeginRange switches partition access with CMD6 and checks for SWITCH_ERROR through CMD13. Unless
 * Simulate is set, it then opens a CMD18 multi-block read at the range start. BeginWrite and
 * EndWrite pass each batch's slice count, sizes and offset to the API's verify routines, and raise
 * VerifyError on a failed response. EndRange stops the read with CMD12 when not simulating, waits
 * for busy to clear, and switches access back with a second CMD6 and status check.
 */
namespace eMMC
{
    using System;
    using AlgoFoundation;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using SdPhy;
    using ViperExceptions;

    /// <summary>
    /// Verify algorithm.
    /// </summary>
    [Serializable]
    public class EmmcGeneralUser4VerifyOperation : IConsumeDataV3
    {
        /// <summary>
        /// Logger instance for this class
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private EmmcParameters _parms;
        private ISdApi _api;
        private bool _enabled = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="EmmcGeneralUser4VerifyOperation"/> class.
        /// </summary>
        /// <param name="api">The EMMC API reference.</param>
        /// <param name="parameters">Driver configuration parameters.</param>
        public EmmcGeneralUser4VerifyOperation(ISdApi api, EmmcParameters parameters)
        {
            this._parms = parameters;
            this._api = api;
        }

        public long SliceSize
        {
            get
            {
                // PageSize doubles as the slice size, so BeginVerifyData receives the same value
                // for both its page-size and slice-size arguments.
                return this._parms.PageSize;
            }
        }

        public bool Optional
        {
            get
            {
                return true;
            }
        }

        public bool Enabled
        {
            get
            {
                return this._enabled;
            }

            set
            {
                this._enabled = value;
            }
        }

        public string Name
        {
            get
            {
                return "Verify";
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }

        public void EndRange()
        {
            throw new NotImplementedException();
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // Verification starts for each batch with its slice count and starting slice offset. A
            // Fail response stops the job with VerifyError, naming that offset.
            var apiResp = this._api.BeginVerifyData(slice.NumberOfSlices, this._parms.PageSize, this.SliceSize, slice.SliceOffset);
            if (apiResp.Fail)
            {
                throw new ViperException(ErrorCodes.VerifyError, $"Page: {slice.SliceOffset} - General User 4 - {apiResp.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Completes the verify begun in BeginWrite, so the two must be called as a pair for
            // each batch; a failure is reported against the same slice offset.
            var apiResp = this._api.EndVerifyData(this._parms.BusyTimeoutMs, 0L);
            if (apiResp.Fail)
            {
                throw new ViperException(ErrorCodes.VerifyError, $"Page: {slice.SliceOffset} - General User 4 - {apiResp.ResponseString}");
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // The partition select is sent even when Simulate is set; under simulation only the
            // data commands CMD18 and CMD12 are skipped.
            var cardStat = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x01B30700, SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {cardStat.ResponseData[3]:X} {cardStat.ResponseData[2]:X} {cardStat.ResponseData[1]:X} {cardStat.ResponseData[0]:X} ");
            var respStat = this._api.SendCommand(EmmcCommand.Cmd13SendStatus, this._parms.Rca, SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
            // Bit 7 of status byte 0 is SWITCH_ERROR in the eMMC card status; when it is set, the
            // range aborts before any address is computed or any read is issued.
            if ((respStat.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
                throw new ViperException(ErrorCodes.SwitchError, string.Format("DUT{0}: CMD6 - Switch error - Select General User Partiton 4 - This partition might not be setup ", _parms.DutId));
            }

            // The region is not stored and is used only here for the address: slice 4 with
            // 512-byte slices gives byte address 2048.
            uint startAddress = (uint)(startSliceIndex * region.SliceSizeBytes);

            // Block-addressed (SdHc) devices take the slice index itself, so slice 4 is sent as 4.
            if (this._parms.SdHc)
            {
                startAddress = (uint)startSliceIndex;
            }

            if (this._parms.Simulate == false)
            {
                // This is an open-ended read with no response awaited and no block count; it stays
                // active until EndRange sends CMD12.
                this._api.SendCommand(EmmcCommand.ReadMultiBlock, startAddress, SdResponseType.None, false);
            }
        }

        public void EndRange(int[] rangeCrc)
        {
            if (this._parms.Simulate == false)
            {
                // Stops the open CMD18. A true result from WaitForCardNotBusy counts as a timeout
                // and ends EndRange before the partition is switched back.
                this._api.SendCommand(EmmcCommand.Cmd12StopTrans, this._parms.Rca, SdResponseType.R1B, false);
                if (_api.WaitForCardNotBusy(this._parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.EMMCTimeout, $"DUT{_parms.DutId} - General User 4: CMD12 - EndRange - Time out error.");
                }
            }

            // Access byte 0x02 instead of BeginRange's 0x01 turns the select into a clear of the
            // same bits.
            var cardStat = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x02B30700, SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {cardStat.ResponseData[3]:X} {cardStat.ResponseData[2]:X} {cardStat.ResponseData[1]:X} {cardStat.ResponseData[0]:X} ");
            var respStat = this._api.SendCommand(EmmcCommand.Cmd13SendStatus, this._parms.Rca, SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
            // Status is printed on every call; only a SWITCH_ERROR status also goes to the logger
            // before the exception.
            if ((respStat.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
                throw new ViperException(ErrorCodes.SwitchError, string.Format("DUT{0}: CMD6 - Switch error - Un-Select General User Partiton 4 - This partition might not be setup ", _parms.DutId));
            }
        }

        /// <summary>
        /// Validate Misc Parameters
        /// </summary>
        /// <param name="errors"></param>
        /// <returns>true if validation succeeded, else false</returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Dummy test method.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns>true if there are no errors or only warnings</returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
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
}
