using System;
using System.Collections.ObjectModel;
using Algo = AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using Sd;
using ViperExceptions;

namespace eMMC
{
    /// <summary>
    /// Reads the second boot partition: BeginRange selects Boot 2 and starts a multi-block read,
    /// Read pulls slices, EndRange stops and returns to the User Area.
    /// </summary>
    [Serializable]
    public class EmmcBoot2ReadOperation : IProduceDataV3
    {

        private ISdApi _api;
        private EmmcParameters _parms;
        /// <summary>
        /// Set by BeginRange; Read relies on it, so Read before BeginRange would fail on a null
        /// region.
        /// </summary>
        private IMemoryRegion _currentRegion;

        #region IProduceData Implementaion

        public long SliceSize => _parms.PageSize;

        #endregion

        #region IOperation Implementation

        private bool _enabled = true;

        #endregion

        #region Constructors

        public EmmcBoot2ReadOperation(ISdApi api, EmmcParameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        #endregion

        #region IConsumeDataV3 Implementation

        /// <summary>
        /// Uses the region's slice size, not the page size from the parameters, for the byte count
        /// per slice.
        /// </summary>
        public void Read(IMultiSlice dataSlice)
        {
            /* dataSlice.NumberOfSlices = Number of slices to read (typically is "1")        */
            /* dataSlice.Data.Length    = Length of the Data buffer to read into             */
            /* _currentRegion.SliceBytes  = Number of bytes in a slice (typically is the page size) */

            // Start Read

            _api.ReadData(dataSlice.NumberOfSlices, _currentRegion.SliceSizeBytes, dataSlice.Data, _parms.BusyTimeoutMs);
        }

        #endregion

        #region IProduceData Implementation

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {

            uint CMD6_Arg;

            // -----------------------------------------------------------
            // Select eMMC User Boot 2 Area
            //  1) Send CMD6 Argument set to: 0x01B3_0200
            //  2) Send CMD13 Qualified with RCA

            // Define CMD6 Argument value
            // Access = 01 (Set Bits)  Index = 0xB3 (Partition Configuration)  Value = 0x02 (Boot 2)

            CMD6_Arg = 0x01_B3_02_00;

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, CMD6_Arg, SdResponseType.ShortBusy, false);           // Cmd6  - Start BOOT Operation
            if ((_api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false).ResponseData[0] & 0x80) == 0x80)           // Cmd13 - Send Device Status
                throw new ViperExceptions.ViperException(Algo.ErrorCodes.ReadOperation, $"DUT{_parms.DutId}: CMD6 - Switch error - Select Boot 2 partition");

            // Stored before the read starts so later Read calls size their transfers from this
            // region.
            _currentRegion = region;

            // Calculate Boot2 Start Area  - in Pages

            // Read Boot2
            uint boot2Address = (uint)(startSliceIndex * region.SliceSizeBytes);
            // High-capacity devices are block addressed; others use bytes, e.g. index 4 with
            // 512-byte slices gives 2048.
            if (_parms.SdHc)
                boot2Address = (uint)startSliceIndex;

            // Unlike the other operations, this read is issued even in simulation.
            _api.SendCommand(EmmcCommand.ReadMultiBlock, boot2Address, SdResponseType.None, false);

        }

        public void EndRange(int[] rangeCrc)
        {
            // The stop command is sent without the RCA argument, unlike the write and verify
            // paths.
            _api.SendCommand(EmmcCommand.Cmd12StopTrans, SdResponseType.ShortBusy, false);

            // A true result is treated as the timeout case and aborts before switching back to the
            // User Area.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                throw new ViperException(AlgoFoundation.ErrorCodes.TEST_ENG_ERR, string.Format("DUT{0} - Boot2 : CMD12 - EndRange - Time out error.", _parms.DutId));

            // -----------------------------------------------------------
            // Select eMMC User Area
            //  1) Send CMD6 Argument set to: 0x02B3_0200   //  Clear Boot 2 bits in Partition Configuration(179)
            //  2) Send CMD13 Qualified with RCA
            uint CMD6_Arg = 0x02_B3_02_00; // Access = 10 (Clear Bits)  Index = 0xB3  Value = 0x02

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, CMD6_Arg, SdResponseType.ShortBusy, false);           // Cmd6  - Stop BOOT Operation

            // Send Cmd13
            _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false);           // Cmd13 - Send Device Status
        }

        #endregion

        #region IOperation Implementation

        public bool Optional => true;

        public bool Enabled { get => _enabled; set => _enabled = value; }

        public string Name => "Read";

        #endregion

        #region IControl Implementation

        public bool ModifiesDevice => false;

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(String msg)
        {
            return null;
        }

        public String Put(String cmd)
        {
            return null;
        }
        #endregion
    }

}
