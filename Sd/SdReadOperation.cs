/*
 * Streams a range of blocks from the card. BeginRange starts a CMD18 multi-block read at the first
 * slice, Read pulls the requested number of slices into the caller's buffer, and EndRange sends
 * CMD12 and waits for the card to finish. Read uses the region stored by BeginRange, so BeginRange
 * must come first.
 */
using System;
using System.Collections.ObjectModel;
using SdPhy;
using DataIO.Viper.DriverInterface.Driver;

namespace Sd
{
    [Serializable]
    public class SdReadOperation : IProduceDataV3
    {
        private ISdApi _api;
        private SdParameters _parameters;
        private IMemoryRegion _currentRegion;

        public long SliceSize => _parameters.PageSize;

        public SdReadOperation(ISdApi api, SdParameters parameters)
        {
            _api = api;
            _parameters = parameters;
        }

        public void Read(IMultiSlice dataSlice)
        {
            // Slice count and size come from the current slice and the region stored by
            // BeginRange, and the busy wait is bounded by BusyTimeoutMs.
            _api.ReadData(dataSlice.NumberOfSlices, _currentRegion.SliceSizeBytes, dataSlice.Data, _parameters.BusyTimeoutMs);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;

            // Standard-capacity cards take a byte address, while SDHC cards take a block index.
            // Example: slice 10 with 512-byte slices gives 5120, or simply 10 when SdHc is true.
            uint blockAddress = (uint)(startSliceIndex * region.SliceSizeBytes);
            if (_parameters.SdHc)
            {
                blockAddress = (uint)startSliceIndex;
            }

            _api.SendCommand(SdCommand.ReadMultiBlock, blockAddress, SdResponseType.Short48, false);
        }

        public void EndRange(int[] rangeCrc)
        {
            // CMD12 ends the open multi-block read, and the busy wait keeps the next command from
            // being sent while the card is still busy.
            _api.SendCommand(SdCommand.StopTrans, SdResponseType.Short48Busy);
            _api.WaitForCardNotBusy(_parameters.BusyTimeoutMs);
        }

        #region IOperation Implementation
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional => true;

        private bool _enabled = true;
        public bool Enabled { get => _enabled; set => _enabled = value; }

        public string Name => "Read";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
        #endregion
    }
}
