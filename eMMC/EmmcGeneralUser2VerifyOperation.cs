/*
 * Verifies a block range of the partition that the messages call General User Partition 2 against
 * expected data, and reports that it does not modify the device. BeginRange switches to the
 * partition with CMD6, checks the CMD13 status and, unless Simulate is set, opens a multi-block
 * read. BeginWrite and EndWrite then bracket each batch of slices with the API's verify calls and
 * raise a verify failure when the API reports one. EndRange stops the read, waits on busy and
 * switches back. In simulation only the CMD6 and CMD13 exchanges are sent.
 */
#region Using

using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;

#endregion

namespace eMMC
{
    [Serializable]
    public class EmmcGeneralUser2VerifyOperation : IConsumeDataV3
    {
        /// <summary>
        /// Verify operation constructor for General User 2 partition
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parameters"></param>
        public EmmcGeneralUser2VerifyOperation(SdPhy.ISdApi api, EmmcParameters parameters)
        {
            _parms = parameters;
            _api = api;
        }

        #region Properties

        public long SliceSize
        {
            // Slices are pages, so the two size arguments that BeginWrite passes to the API are
            // always equal.
            get { return _parms.PageSize; }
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


        #region Methods

        /// <summary>
        /// Hands the API the batch's slice count, page size, slice size and starting slice offset.
        /// A failed response aborts the batch, and the message carries the offset so the failing
        /// page can be located.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            SdPhy.SdApiResponse response = _api.BeginVerifyData(slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
            if (response.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverFileVerifySliceFileFailure,
                    $"Page: {slice.SliceOffset} - General User 2 - {response.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Finishes the verify started in BeginWrite, passing the busy timeout and a fixed 0.
            // The slice is used only to put its offset into the error message.
            SdPhy.SdApiResponse response = _api.EndVerifyData(_parms.BusyTimeoutMs, 0);
            if (response.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverFileVerifySliceFileFailure,
                    $"Page: {slice.SliceOffset} - General User 2 - {response.ResponseString}");
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            uint arg;

            // Same select argument as the General User 2 read, so reading and verifying this
            // partition switch to it in the same way.
            arg = 0x01B30500;
            SdPhy.SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {response.ResponseData[3]:X} {response.ResponseData[2]:X} {response.ResponseData[1]:X} {response.ResponseData[0]:X} ");
            
                        // The status is read after the switch so that a rejected switch is caught
                        // before any read command.
                        SdPhy.SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {statusResponse.ResponseData[3]:X} {statusResponse.ResponseData[2]:X} {statusResponse.ResponseData[1]:X} {statusResponse.ResponseData[0]:X} ");
            // Only bit 7 of the lowest status byte decides failure; the full status is logged
            // before the throw.
            if ((statusResponse.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
                throw new ViperExceptions.ViperException(ErrorCodes.UnknownError, $"DUT{_parms.DutId}: CMD6 - Switch error - Select General User Partiton 2 - This partition might not be setup ");
            }
            

            uint startAddress;
            // Byte address of the first slice: slice 10 with 512-byte slices gives 5120. Only the
            // low 32 bits survive the cast.
            startAddress = (uint)(startSliceIndex * region.SliceSizeBytes);

            // Block addressing: with SdHc set, slice 10 is sent as 10.
            if (_parms.SdHc)
            {
                startAddress = (uint)(startSliceIndex);
            }
            // In simulation no read is opened, which is why EndRange also skips CMD12.
            if (!_parms.Simulate)
            {
                _api.SendCommand(EmmcCommand.ReadMultiBlock, startAddress, SdPhy.SdResponseType.None, false);
            }
        }


        public void EndRange(int[] rangeCrc)
        {
            // Mirrors BeginRange, so CMD12 and the busy wait happen only when a read was opened.
            if (!_parms.Simulate)
            {
                // Stops the multi-block read, with the RCA from the parameters as the argument.
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdPhy.SdResponseType.R2, false);
                // A true result is treated as a timeout, and throwing skips the switch back that
                // follows.
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.DriverOperationTimedOutError,
                        $"DUT{_parms.DutId} - General User 2: CMD12 - EndRange - Time out error.");
                }
            }

            uint arg;
            // Argument for leaving the partition, paired with the select argument in BeginRange.
            // It is sent in simulation too.
            arg = 0x02B30500;
            SdPhy.SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {response.ResponseData[3]:X} {response.ResponseData[2]:X} {response.ResponseData[1]:X} {response.ResponseData[0]:X} ");

             SdPhy.SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {statusResponse.ResponseData[3]:X} {statusResponse.ResponseData[2]:X} {statusResponse.ResponseData[1]:X} {statusResponse.ResponseData[0]:X} ");
            // Same status test as BeginRange, reported as an un-select failure.
            if ((statusResponse.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
                throw new ViperExceptions.ViperException(ErrorCodes.UnknownError, $"DUT{_parms.DutId}: CMD6 - Switch error - Un-Select General User Partiton 2 - This partition might not be setup ");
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

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }


        #endregion

        #region Members

        private EmmcParameters _parms;
        private SdPhy.ISdApi _api;

        /// <summary>
        /// Starts true, so the operation runs unless a caller clears Enabled.
        /// </summary>
        private bool _enabled = true;

        /// <summary>
        /// One logger shared by all instances and used only when a switch fails.
        /// </summary>
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        #endregion
    }
}
