/*
 * Reads a block range from the partition that the exception messages call General User Partition
 * 2, as an operation that produces data. BeginRange sends a CMD6 switch, reads back the CMD13
 * status and then opens a multi-block read at an address built from the start slice. Read pulls
 * each batch of slices into the caller's buffer. EndRange stops the transfer, waits on the card's
 * busy state and sends a second CMD6, which the messages call un-select. Read sizes its transfer
 * from the region that BeginRange stores, so BeginRange must run first on every range.
 */
#region Using

using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;

#endregion

namespace eMMC
{
    [Serializable]
    public class EmmcGeneralUser2ReadOperation : IProduceDataV3
    {
        #region Constructors

        public EmmcGeneralUser2ReadOperation(SdPhy.ISdApi api, EmmcParameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Bytes per slice
        /// </summary>
        public long SliceSize
        {
            // A slice is one device page, so slice counts handled by this operation are page
            // counts.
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
            get { return "Read"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Moves the whole batch in one call and sizes each slice from the region saved by
        /// BeginRange rather than from SliceSize. Before any BeginRange, _currentRegion is null and
        /// this throws NullReferenceException.
        /// </summary>
        public void Read(IMultiSlice dataSlice)
        {
            _api.ReadData(dataSlice.NumberOfSlices, _currentRegion.SliceSizeBytes, dataSlice.Data, _parms.BusyTimeoutMs);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            uint arg;

            // Argument for the switch sent before the read. EndRange sends one that differs only
            // in its top byte, and the error messages call the pair select and un-select.
            arg = 0x01B30500;
            SdPhy.SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {response.ResponseData[3]:X} {response.ResponseData[2]:X} {response.ResponseData[1]:X} {response.ResponseData[0]:X} ");
            
             // The status is read right after the switch, so a rejected switch stops the range
             // before any read command is sent.
             SdPhy.SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca,SdPhy.SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {statusResponse.ResponseData[3]:X} {statusResponse.ResponseData[2]:X} {statusResponse.ResponseData[1]:X} {statusResponse.ResponseData[0]:X} ");
            // Only bit 7 of the lowest response byte is tested. When it is set, the status is also
            // written to the log and the range is abandoned with a hint that the partition may not
            // be set up.
            if ((statusResponse.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
                throw new ViperExceptions.ViperException(ErrorCodes.UnknownError, $"DUT{_parms.DutId}: CMD6 - Switch error - Select General User Partiton 2 - This partition might not be setup ");
            }

            // Stored only after the switch check passes, so a failed BeginRange leaves the
            // previous region in place.
            _currentRegion = region;
            uint startAddress;
            // Byte addressing by default: slice 3 of a region with 512-byte slices gives 1536. The
            // cast keeps only the low 32 bits of the product.
            startAddress = (uint)(startSliceIndex * region.SliceSizeBytes);

            // With SdHc set the card takes block numbers, so slice 3 is sent as 3 and the region's
            // slice size plays no part.
            if (_parms.SdHc)
            {
                startAddress = (uint) (startSliceIndex);
            }
            // Opens the multi-block read with no response expected; the data then arrives through
            // Read. This is sent even when Simulate is set.
            _api.SendCommand(EmmcCommand.ReadMultiBlock, startAddress, SdPhy.SdResponseType.None, false);
        }

        public void EndRange(int[] rangeCrc)
        {
            // Ends the open multi-block read before the partition is switched back.
            _api.SendCommand(EmmcCommand.Cmd12StopTrans, SdPhy.SdResponseType.R2, false);
            // A true result from the wait is treated as a timeout, and throwing here skips the
            // switch back below.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverOperationTimedOutError,
                    $"DUT{_parms.DutId} - General User2: CMD12 - EndRange - Time out error.");
            }

            uint arg;
            // Argument for leaving the partition, paired with the one sent in BeginRange.
            arg = 0x02B30500;
            SdPhy.SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {response.ResponseData[3]:X} {response.ResponseData[2]:X} {response.ResponseData[1]:X} {response.ResponseData[0]:X} ");

            SdPhy.SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {statusResponse.ResponseData[3]:X} {statusResponse.ResponseData[2]:X} {statusResponse.ResponseData[1]:X} {statusResponse.ResponseData[0]:X} ");
            // Same bit-7 test as BeginRange, but a failure here is reported as an un-select error.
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

        private SdPhy.ISdApi _api;
        private EmmcParameters _parms;
        private IMemoryRegion _currentRegion;
        /// <summary>
        /// Starts true, so the operation runs unless a caller clears Enabled.
        /// </summary>
        private bool _enabled = true;

        /// <summary>
        /// Static, so one logger is shared by all instances; it is written to only on the switch
        /// failure path.
        /// </summary>
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        #endregion
    }
}
