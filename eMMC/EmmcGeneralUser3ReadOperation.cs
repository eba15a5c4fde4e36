/*
 * Reads data out of the device's third general-purpose partition without modifying it. BeginRange
 * switches partition access with CMD6 and confirms the switch through a CMD13 status check. It
 * then stores the region and opens an open-ended CMD18 multi-block read at the range start. Read
 * pulls each batch of slices from that transfer into the caller's buffer, sized by the stored
 * region. EndRange with the CRC array closes the read with CMD12, waits for busy to clear, and
 * switches access back with a second CMD6 and status check.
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
    public class EmmcGeneralUser3ReadOperation : IProduceDataV3
    {
        /// <summary>
        /// Logger instance for this class
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every command and data transfer of this operation goes through this SD-PHY interface; it
        /// is set once by the constructor.
        /// </summary>
        private ISdApi _api;
        private EmmcParameters _parms;
        /// <summary>
        /// Holds the region passed to the latest successful BeginRange; it is null until then, so
        /// Read must not run before a range has begun.
        /// </summary>
        private IMemoryRegion _currentRegion;
        private bool _enabled = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="EmmcGeneralUser3ReadOperation"/> class.
        /// </summary>
        /// <param name="api">The SD-PHY API implementation.</param>
        /// <param name="parameters">Driver configuration parameters.</param>
        public EmmcGeneralUser3ReadOperation(ISdApi api, EmmcParameters parameters)
        {
            this._api = api;
            this._parms = parameters;
        }

        public long SliceSize
        {
            get
            {
                // The framework is told the parameters' page size, while BeginRange and Read size
                // their work by the region's SliceSizeBytes.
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
            // Transfers NumberOfSlices slices of the stored region's slice size into
            // dataSlice.Data, using the parameters' busy timeout.
            this._api.ReadData(dataSlice.NumberOfSlices, this._currentRegion.SliceSizeBytes, dataSlice.Data, this._parms.BusyTimeoutMs);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // In the eMMC SWITCH layout, the top byte 0x01 selects set-bits access; EndRange sends
            // the same argument with 0x02 (clear bits) to undo it.
            var cardStat = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x01B30600, SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {cardStat.ResponseData[3]:X} {cardStat.ResponseData[2]:X} {cardStat.ResponseData[1]:X} {cardStat.ResponseData[0]:X} ");
            var respStat = this._api.SendCommand(EmmcCommand.Cmd13SendStatus, this._parms.Rca, SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
            // ResponseData[0] holds status bits 7-0, as the print order shows, and bit 7 is
            // SWITCH_ERROR in the eMMC card status. When it is set, the range aborts before the
            // region is stored or any read command is sent.
            if ((respStat.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
                throw new ViperException(ErrorCodes.SwitchError, string.Format("DUT{0}: CMD6 - Switch error - Select General User Partiton 3 - This partition might not be setup ", _parms.DutId));
            }

            this._currentRegion = region;
            // Byte addressing by default: slice 10 of a region with 512-byte slices gives 10 * 512
            // = 5120.
            uint startAddress = (uint)(startSliceIndex * this._currentRegion.SliceSizeBytes);

            // With SdHc set, the card is block addressed and the slice index itself becomes the
            // argument, so slice 10 is sent as 10.
            if (this._parms.SdHc)
            {
                startAddress = (uint)startSliceIndex;
            }

            // No response is awaited and no block count is set, so the transfer stays open across
            // Read calls until EndRange's CMD12 stops it.
            this._api.SendCommand(EmmcCommand.ReadMultiBlock, startAddress, SdResponseType.None, false);
        }

        /// <summary>
        /// End range with expected CRC.
        /// </summary>
        /// <param name="rangeCrc">Expected range CRC</param>
        public void EndRange(int[] rangeCrc)
        {
            this._api.SendCommand(EmmcCommand.Cmd12StopTrans, SdResponseType.R1B, false);
            // A true result from WaitForCardNotBusy counts as a timeout and aborts before the
            // switch-back, leaving the partition selected.
            if (_api.WaitForCardNotBusy(this._parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.EMMCTimeout, $"DUT{_parms.DutId} - General User 3: CMD12 - EndRange - Time out error.");
            }

            // Undoes BeginRange's select: the argument is the same but with access byte 0x02,
            // which clears the bits that were set.
            var cardStat = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x02B30600, SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {cardStat.ResponseData[3]:X} {cardStat.ResponseData[2]:X} {cardStat.ResponseData[1]:X} {cardStat.ResponseData[0]:X} ");
            var respStat = this._api.SendCommand(EmmcCommand.Cmd13SendStatus, this._parms.Rca, SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
            if ((respStat.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {respStat.ResponseData[3]:X} {respStat.ResponseData[2]:X} {respStat.ResponseData[1]:X} {respStat.ResponseData[0]:X} ");
                throw new ViperException(ErrorCodes.SwitchError, string.Format("DUT{0}: CMD6 - Switch error - Un-Select General User Partiton 3 - This partition might not be setup ", _parms.DutId));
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
