/*
 * Programs data into the device's fourth general-purpose partition and is flagged as modifying the
 * device. BeginRange selects the partition with CMD6 and confirms through CMD13 that no
 * SWITCH_ERROR occurred. Unless Simulate is set, it then opens a CMD25 multi-block write and
 * checks its R1 response for an out-of-range address. BeginWrite and EndWrite frame each batch
 * through the API's write routines, raising WriteError on a failed response. EndRange stops the
 * write with CMD12 when not simulating, waits out busy, and undoes the select with a second CMD6
 * and status check.
 */
namespace eMMC
{
    using System;
    using AlgoFoundation;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using Sd;
    using SdPhy;
    using ViperExceptions;

    /// <summary>
    /// Program (write) algorithm.
    /// </summary>
    [Serializable]
    public class EmmcGeneralUser4WriteOperation : IConsumeDataV3
    {
        /// <summary>
        /// Logger instance for this class
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private EmmcParameters _parms;
        private ISdApi _api;
        private bool _enabled = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="EmmcGeneralUser4WriteOperation"/> class.
        /// </summary>
        /// <param name="api">The EMMC API reference.</param>
        /// <param name="parameters">Driver configuration parameters.</param>
        public EmmcGeneralUser4WriteOperation(ISdApi api, EmmcParameters parameters)
        {
            this._parms = parameters;
            this._api = api;
        }

        public long SliceSize
        {
            get
            {
                // The slice size equals the parameters' page size, the same value BeginWriteData
                // receives as its page size.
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
                return "Program";
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        public void EndRange()
        {
            throw new NotImplementedException();
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // Starts a batch of NumberOfSlices pages of PageSize bytes; a Fail response aborts
            // with WriteError, naming the batch's slice offset.
            var apiResp = this._api.BeginWriteData(slice.NumberOfSlices, this._parms.PageSize);
            if(apiResp.Fail)
            {
                throw new ViperException(ErrorCodes.WriteError, $"Page: {slice.SliceOffset} - General User 4 - {apiResp.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Completes the batch started in BeginWrite within the busy timeout, so BeginWrite and
            // EndWrite must be called in pairs.
            var apiResp = this._api.EndWriteData(this._parms.BusyTimeoutMs);
            if(apiResp.Fail)
            {
                throw new ViperException(ErrorCodes.WriteError, $"Page: {slice.SliceOffset} - General User 4 - {apiResp.ResponseString}");
            }
        }
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Console.WriteLine($"   CMD6: Select General User Partiton 4 ");
            // This select argument has access byte 0x01 (set bits, in the eMMC SWITCH layout), and
            // EndRange sends the matching 0x02 form to clear them. The switch is sent even under
            // simulation.
            var cardStat = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x01B30700, SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {cardStat.ResponseData[3]:X} {cardStat.ResponseData[2]:X} {cardStat.ResponseData[1]:X} {cardStat.ResponseData[0]:X} ");
            var respStat = this._api.SendCommand(EmmcCommand.Cmd13SendStatus, this._parms.Rca, SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
            // Bit 7 of the low status byte is SWITCH_ERROR; when it is set, the range aborts
            // before CMD25 is sent, so nothing is written.
            if ((respStat.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
                throw new ViperException(ErrorCodes.SwitchError, string.Format("DUT{0}: CMD6 - Switch error - Select General User Partiton 4 - This partition might not be setup ", _parms.DutId));
            }

            // Byte address by default: slice 3 with 512-byte slices gives 1536, while SdHc devices
            // get the block index 3 instead.
            uint startAddress = (uint)(startSliceIndex * region.SliceSizeBytes);

            if (this._parms.SdHc)
            {
                startAddress = (uint)startSliceIndex;
            }

            if (this._parms.Simulate == false)
            {
                // CMD25 here comes from SdCommand rather than EmmcCommand and, unlike the read
                // commands, waits for an R1 response so the status can be checked.
                var resp = this._api.SendCommand(SdCommand.WriteMultBlock, startAddress, SdResponseType.R1, false);
                Console.WriteLine("CMD25 Stat (31-0): {0:X} {1:X} {2:X} {3:X}", resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                // ResponseData[3] holds status bits 31-24, and bit 31 is ADDRESS_OUT_OF_RANGE in
                // the card status. The message reports the computed address, which is a block
                // index on SdHc devices.
                if ((resp.ResponseData[3] & 0x80) == 0x80)
                {
                    throw new ViperException(ErrorCodes.WriteError, $"Page: {startAddress} - ADDRESS_OUT_OF_RANGE");
                }
            }
        }

        public void EndRange(int[] rangeCrc)
        {
            if (this._parms.Simulate == false)
            {
                // CMD12 closes the open-ended CMD25, with the RCA as argument; under Simulate no
                // write was opened, so none is stopped.
                this._api.SendCommand(EmmcCommand.Cmd12StopTrans, this._parms.Rca, SdResponseType.R1B, false);

                // A true result means the card stayed busy past the timeout, and the exception
                // then skips the partition switch-back.
                if (_api.WaitForCardNotBusy(this._parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.EMMCTimeout, $"DUT{_parms.DutId} - General User 4: CMD12 - EndRange - Time out error.");
                }
            }

            // This is the clear-bits form of BeginRange's select, undoing it once the write is
            // closed.
            var cardStat = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x02B30700, SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {cardStat.ResponseData[3]:X} {cardStat.ResponseData[2]:X} {cardStat.ResponseData[1]:X} {cardStat.ResponseData[0]:X} ");
            var respStat = this._api.SendCommand(EmmcCommand.Cmd13SendStatus, this._parms.Rca, SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
            // As in BeginRange, only a failing status is logged, while every status is printed to
            // the console.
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
