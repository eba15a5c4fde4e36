/*
 * Streams data from the device's fourth general-purpose partition to the caller without changing
 * it. BeginRange sends a CMD6 switch, reads the card status with CMD13 and aborts on SWITCH_ERROR.
 * It then stores the region and opens an unbounded CMD18 read at the range start. Read drains each
 * batch of slices from that transfer. EndRange with the CRC array stops it with CMD12, waits for
 * busy to clear, and reverses the switch with another CMD6 and status check.
 */
namespace eMMC
{
    using System;
    using AlgoFoundation;
    using DataIO.Logger;
    using DataIO.Viper.DriverBase.Driver;
    using DataIO.Viper.DriverInterface.Driver;
    using SdPhy;
    using ViperExceptions;

    /// <summary>
    /// Read operation for EMMC.
    /// </summary>
    [Serializable]
    public class EmmcGeneralUser4ReadOperation : IProduceDataV3
    {
        /// <summary>
        /// Logger instance for this class
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every command and transfer goes through this SD-PHY interface, which is assigned only in
        /// the constructor.
        /// </summary>
        private ISdApi _api;
        private EmmcParameters _parms;
        /// <summary>
        /// BeginRange sets this after a successful switch and Read uses it, so Read depends on
        /// BeginRange having succeeded first.
        /// </summary>
        private IMemoryRegion _currentRegion;
        private bool _enabled = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="EmmcGeneralUser4ReadOperation"/> class.
        /// </summary>
        /// <param name="api">The SD-PHY API implementation.</param>
        /// <param name="parameters">Driver configuration parameters.</param>
        public EmmcGeneralUser4ReadOperation(ISdApi api, EmmcParameters parameters)
        {
            this._api = api;
            this._parms = parameters;
        }

        public long SliceSize
        {
            get
            {
                // Reports the parameters' PageSize; the transfers themselves use the stored
                // region's SliceSizeBytes.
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
                _enabled = value;
            }
        }

        public string Name
        {
            get
            {
                return "Read";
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

        public void Read(IMultiSlice dataSlice)
        {
            // Pulls NumberOfSlices slices from the CMD18 transfer opened in BeginRange into
            // dataSlice.Data, with BusyTimeoutMs as the timeout.
            this._api.ReadData(dataSlice.NumberOfSlices, this._currentRegion.SliceSizeBytes, dataSlice.Data, this._parms.BusyTimeoutMs);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // This is the set-bits (top byte 0x01) SWITCH argument; EndRange sends the clear-bits
            // form 0x02B30700, with the other bytes the same.
            var cardStat = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x01B30700, SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {cardStat.ResponseData[3]:X} {cardStat.ResponseData[2]:X} {cardStat.ResponseData[1]:X} {cardStat.ResponseData[0]:X} ");
            var respStat = this._api.SendCommand(EmmcCommand.Cmd13SendStatus, this._parms.Rca, SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
            // Status bits 7-0 sit in ResponseData[0], and bit 7 is SWITCH_ERROR. When it is set,
            // the method throws before storing the region or starting the read.
            if ((respStat.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
                throw new ViperException(ErrorCodes.SwitchError, string.Format("DUT{0}: CMD6 - Switch error - Select General User Partiton 4 - This partition might not be setup ", _parms.DutId));
            }

            this._currentRegion = region;
            // Default byte addressing: with 512-byte slices, start slice 8 gives 8 * 512 = 4096.
            uint startAddress = (uint)(startSliceIndex * this._currentRegion.SliceSizeBytes);

            // SdHc devices are block addressed, so slice 8 is sent as 8.
            if (this._parms.SdHc)
            {
                startAddress = (uint)startSliceIndex;
            }

            // No response is awaited and no block count is set; the read continues across Read
            // calls until EndRange issues CMD12.
            this._api.SendCommand(EmmcCommand.ReadMultiBlock, startAddress, SdResponseType.None, false);
        }

        /// <summary>
        /// End range with expected CRC.
        /// </summary>
        /// <param name="rangeCrc">Expected range CRC</param>
        public void EndRange(int[] rangeCrc)
        {
            // Stops the open CMD18 before the partition is switched back.
            this._api.SendCommand(EmmcCommand.Cmd12StopTrans, SdResponseType.R1B, false);
            // True from WaitForCardNotBusy means busy did not clear within BusyTimeoutMs; the
            // throw leaves the partition still selected.
            if (_api.WaitForCardNotBusy(this._parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.EMMCTimeout, $"DUT{_parms.DutId} - General User 4: CMD12 - EndRange - Time out error.");
            }

            // Reverses BeginRange's select by clearing the same bits (access byte 0x02).
            var cardStat = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x02B30700, SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {cardStat.ResponseData[3]:X} {cardStat.ResponseData[2]:X} {cardStat.ResponseData[1]:X} {cardStat.ResponseData[0]:X} ");
            var respStat = this._api.SendCommand(EmmcCommand.Cmd13SendStatus, this._parms.Rca, SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
            // A SWITCH_ERROR here is logged as well as printed before the exception.
            if ((respStat.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
                throw new ViperException(ErrorCodes.SwitchError, string.Format("DUT{0}: CMD6 - Switch error - Un-Select General User Partiton 4 - This partition might not be setup ", _parms.DutId));
            }
        }

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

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
