/*
 * Verifies a block range of the partition that the messages call General User Partition 3 against
 * expected data, and reports that it does not modify the device. BeginRange switches to the
 * partition with CMD6, checks the CMD13 status and, outside simulation, opens a multi-block read
 * at the start slice. BeginWrite and EndWrite wrap each batch of slices in the API's verify calls.
 * EndRange stops the read, waits on busy and switches back. Its switch arguments differ from the
 * General User 2 ones only in their third byte; the rest of the flow is the same.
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
    public class EmmcGeneralUser3VerifyOperation : IConsumeDataV3
    {
        #region Constructors

        public EmmcGeneralUser3VerifyOperation(SdPhy.ISdApi api, EmmcParameters parameters)
        {
            _parms = parameters;
            _api = api;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Bytes per slice
        /// </summary>
        public long SliceSize
        {
            // One slice is one device page, so BeginWrite passes the page size for both size
            // arguments.
            get { return _parms.PageSize; }
        }


        /// <summary>
        ///     True if this operation is optional and should be performed only
        ///     when requested.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        ///     True if this operation is to be performed.  False if it should be skipped.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }

            set { _enabled = value; }
        }

        /// <summary>
        ///     Name of this operation
        /// </summary>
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

        public void BeginWrite(IMultiSlice slice)
        {
            // Starts verifying the batch at its slice offset. A failed response aborts, and the
            // message names the page by that offset.
            SdPhy.SdApiResponse response = _api.BeginVerifyData(slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
            if (response.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverFileVerifySliceFileFailure,
                    $"Page: {slice.SliceOffset} - General User 3 - {response.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Completes the verify begun in BeginWrite within the busy timeout, passing a fixed 0
            // as the last argument. The slice only supplies the offset for the error message.
            SdPhy.SdApiResponse response = _api.EndVerifyData(_parms.BusyTimeoutMs, 0);
            if (response.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverFileVerifySliceFileFailure,
                    $"Page: {slice.SliceOffset} - General User 3 - {response.ResponseString}");
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            

            // This will make sure we are on globally on the correct partition
            uint arg;
            // Select argument for this partition. EndRange sends the matching un-select, which
            // differs only in the top byte.
            arg = 0x01B30600;
            SdPhy.SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {response.ResponseData[3]:X} {response.ResponseData[2]:X} {response.ResponseData[1]:X} {response.ResponseData[0]:X} ");
            
             // The status is read back right after the switch so that a rejected switch stops the
             // range before any data command.
             SdPhy.SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {statusResponse.ResponseData[3]:X} {statusResponse.ResponseData[2]:X} {statusResponse.ResponseData[1]:X} {statusResponse.ResponseData[0]:X} ");
            // Bit 7 of the lowest status byte is taken as the switch failure. The status is logged
            // first, then the range is abandoned with a hint that the partition may not be set up.
            if ((statusResponse.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
                throw new ViperExceptions.ViperException(ErrorCodes.UnknownError, $"DUT{_parms.DutId}: CMD6 - Switch error - Select General User Partiton 3 - This partition might not be setup ");
            }

            uint startAddress;
            // Default byte address: slice 4 with 512-byte slices gives 2048. The cast keeps only
            // the low 32 bits, so the product must fit in a uint.
            startAddress = (uint)(startSliceIndex * region.SliceSizeBytes);

            //Task #1701 - tolerate writes larget than 4K
            if(_parms.SdHc)
            {
                // Under SdHc the card is addressed by block number, so slice 4 is sent as 4
                // whatever the slice size.
                startAddress = (uint)(startSliceIndex);
            }

            // Skipped in simulation, and EndRange skips CMD12 to match, so the command pair stays
            // balanced.
            if (!_parms.Simulate)
            {
                _api.SendCommand(EmmcCommand.ReadMultiBlock, startAddress, SdPhy.SdResponseType.None, false);
            }

        }


        public void EndRange(int[] rangeCrc)
        {
            // CMD12 and the busy wait run only if BeginRange opened a read.
            if (!_parms.Simulate)
            {
                // Stops the multi-block read; the RCA goes in as the argument.
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdPhy.SdResponseType.R2, false);
                // A true result is treated as a timeout, and throwing here leaves the partition
                // switch below unsent.
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.DriverOperationTimedOutError,
                        $"DUT{_parms.DutId} - General User 3: CMD12 - EndRange - Time out error.");
                }
            }

            uint arg;
            // Un-select argument paired with the select in BeginRange; it is sent in simulation as
            // well.
            arg = 0x02B30600;
            SdPhy.SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {response.ResponseData[3]:X} {response.ResponseData[2]:X} {response.ResponseData[1]:X} {response.ResponseData[0]:X} ");

             SdPhy.SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {statusResponse.ResponseData[3]:X} {statusResponse.ResponseData[2]:X} {statusResponse.ResponseData[1]:X} {statusResponse.ResponseData[0]:X} ");
            // Same bit-7 test as BeginRange, but reported as an un-select error.
            if ((statusResponse.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
                throw new ViperExceptions.ViperException(ErrorCodes.UnknownError, $"DUT{_parms.DutId}: CMD6 - Switch error - Un-Select General User Partiton 3 - This partition might not be setup ");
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
        /// Static logger shared by all instances and written to only before a switch failure is
        /// thrown.
        /// </summary>
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
        #endregion
    }
}
