/*
 * Reads the eMMC Boot1 partition slice by slice. BeginRange selects Boot1 through CMD6, checks the
 * CMD13 status, remembers the region and starts a multi-block read. Each Read pulls one
 * multi-slice into the slice's buffer. EndRange stops the transfer, waits for the card and
 * switches back out of Boot1, with no initialized flag or simulation checks.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DataIO.Viper.DriverInterface.Driver;
using Sd;
using SdPhy;

namespace eMMC
{
    // This is the eMMC Boot1 read operation.
    //
    // Read Protocol is:
    //   CMD6 (select Boot1)
    //   CMD18
    //   Response0 - Data0
    //   Response1 - Data1
    //     .
    //     .
    //     .
    //   ResponseN+1 - DataN+1
    //   CMD12
    //   WaitForCard
    //   CMD6 (select user partition)
    //   GetCardStatus  (get CMD13 response)
    //
    //  The SdPhy must take data from the Wrapper and send it to the DataSlice.

    /// <summary>
    /// eMMC Boot1 Read Operation.
    /// </summary>
    [Serializable]
    public class EmmcBoot1ReadOperation : IProduceDataV3
    {
        SdPhy.ISdApi _api;
        EmmcParameters _parms;
        /// <summary>
        /// Set by BeginRange and used by Read for the block size, so Read must follow a BeginRange.
        /// </summary>
        IMemoryRegion _currentRegion;

        public void EndRange()
        {
            throw new NotSupportedException();
        }

        public long SliceSize
        {
            get { return _parms.PageSize; }
        }

        private bool _enabled = true;

        public EmmcBoot1ReadOperation(SdPhy.ISdApi api, EmmcParameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        #region IProduceDataV3 Members

        public void Read(IMultiSlice dataSlice)
        {
            // Uses the current region's SliceSizeBytes rather than PageSize as the block size and
            // waits at most BusyTimeoutMs; data lands in the slice's own buffer.
            _api.ReadData(dataSlice.NumberOfSlices, _currentRegion.SliceSizeBytes, dataSlice.Data, _parms.BusyTimeoutMs);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            //
            // select the Boot1 partition (set bits in PARTITION_CONFIG)...
            //

            uint arg = (1 << 24) | (179 << 16) | (1 << 8);
            // Argument 0x01B30100 sets bit 0 of PARTITION_CONFIG (EXT_CSD byte 179) through CMD6
            // set-bits access, selecting Boot1.
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1bStatus);
            // Bit 0x80 of the first CMD13 response byte is treated as a switch error and aborts
            // the range before the region is stored.
            if ((_api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1Status).ResponseData[0] & 0x80) == 0x80)
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ReadOperation, $"DUT{_parms.DutId}: CMD6 - Switch error - Select Boot 1 partition");

            _currentRegion = region;

            // for V3 - address is given in units of SLICE/PAGE or LBA
            uint address = (uint)(startSliceIndex * region.SliceSizeBytes);  // units of slice/sector/lba
            // SdHc cards are block addressed, so slice 3 is address 3. Otherwise the address is 3
            // × SliceSizeBytes, e.g. 1536 for 512-byte slices.
            if (_parms.SdHc) address = (uint)startSliceIndex;

            _api.SendCommand(EmmcCommand.ReadMultiBlock, address);
        }

        public void EndRange(int[] rangeCrc)
        {
            _api.SendCommand(EmmcCommand.Cmd12StopTrans, SdPhy.SdResponseType.R1bStatus);

            // A true result from WaitForCardNotBusy is treated as a timeout and raised as a read
            // error before the partition is switched back.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ReadOperation,
                    String.Format("DUT{0} - Boot1: CMD12 - EndRange - Time out error.", _parms.DutId));
            }

            // Access mode 2 clears the Boot1 bit again (0x02B30100); the CMD13 status afterwards
            // is read but not checked.
            uint arg = (2 << 24) | (179 << 16) | (1 << 8);
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1bStatus);
            _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1Status);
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
            get { return "Read"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        #endregion


        #region IDUTDriver Members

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

    }
}
