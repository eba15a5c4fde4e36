using System;
using System.Linq;
using System.Collections.ObjectModel;

using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;

using ViperExceptions;

using DataIO.Logger;
using SdPhy;


namespace eMMC
{
    #region Program
    // this product stems from ISliceOperationV3 and IConsumeDataV3
    // IConsumeData provides:  BeginWrite()  and EndWrite()  methods for breaking a very large data
    // slice up into more manageable chunks and performing the write operation on the chunks.
    [Serializable]
    public class EmmcGeneralUser1WriteOperation : IConsumeDataV3
    {
        /// <summary>
        /// Shared with the other operations, so PageSize, Simulate, SdHc, Rca and BusyTimeoutMs are
        /// read at call time rather than copied here.
        /// </summary>
        private readonly EmmcParameters _parms;
        private readonly ISdApi _api;
        private bool _enabled = true;

        public EmmcGeneralUser1WriteOperation(ISdApi api, EmmcParameters parameters)
        {
            this._parms = parameters;
            this._api = api;
        }

        /// <summary>
        /// One slice is one page, so the page size is both the chunk unit and the multiplier for
        /// byte addresses in BeginRange.
        /// </summary>
        public long SliceSize { get { return _parms.PageSize;  } }
        public bool Optional { get { return true; } }

        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        public bool Enabled
        {
            get
            {
                return _enabled;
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

        /// <summary>
        /// The parameterless overload is never used by these operations and always throws.
        /// </summary>
        public void EndRange()
        {
            throw new NotSupportedException();  //this is only for v1 operations
        }

        /// <summary>
        /// this method is called on each "chunk" or divided up piece of the range of data
        /// on a slice/page basis.
        /// </summary>
        /// <param name="slice"></param>
        public void BeginWrite(IMultiSlice slice)
        {
            // Starts sending the data for this chunk; it relies on BeginRange having already
            // opened the multi-block write.
            SdApiResponse rsp;
            rsp = _api.BeginWriteData(slice.NumberOfSlices, _parms.PageSize);

            if (rsp.Fail)
            {
                throw new ViperException(ErrorCodes.ProgammingOperationFailed, string.Format("Page: {0} - General User 1 - {1}", slice.SliceOffset, rsp.ResponseString));
            }
        }

        /// <summary>
        /// when the write on the chunk/slice is complete, this method is called
        /// to evaluate the write.
        /// </summary>
        /// <param name="slice"></param>
        public void EndWrite(IMultiSlice slice)
        {
            // Waits up to BusyTimeoutMs for the chunk to finish, and any failure is reported with
            // the chunk's page offset.
            SdApiResponse rsp;
            rsp = _api.EndWriteData(_parms.BusyTimeoutMs);

            if (rsp.Fail)
            {
                throw new ViperException(ErrorCodes.ProgammingOperationFailed, string.Format("Page: {0} - GeneralUser1 - {1}", slice.SliceOffset, rsp.ResponseString));
            }
        }

        /// <summary>
        /// this method is called when the range (e.g. memory map region) first begins.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="startSliceIndex"></param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Console.WriteLine("   CMD6: Select General User Partiton 1 ");
            // This switch selects General User 1, so it has to come before the write command;
            // otherwise the address refers to another partition.
            uint cmdArg = 0b00000001101100110000010000000000; //CMD6 - Defines Partition to access --> General User 1
            SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b);
            Console.WriteLine("   DUT{0} - CMD6  Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
            // The switch result is checked with a separate status request, because the switch
            // reply itself is only logged.
            SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            Console.WriteLine("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
            // Bit 7 of the lowest status byte is treated as a switch error, and the operation
            // stops before any data is sent.
            if ((statusResponse.ResponseData[0] & 0b10000000) == 0b10000000)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
                var msg = $"DUT{_parms.DutId}: CMD6 - Switch error - Select General User Partiton 1 - " +
                          $"This partition might not be setup ";

                throw new ViperException(ErrorCodes.ProgrammingExecutionFailure, msg);
            }

            // This will get us the actual start address in byte that we are looking for
            uint start_address_bytes = (uint)(startSliceIndex * region.SliceSizeBytes);

            //If the device is not SDHC set the start address in bytes
            if (_parms.SdHc)
            {
                //Setting the address for SDHC Device
                start_address_bytes = (uint)startSliceIndex;
            }

            // In simulation no multi-block write is opened, and only the partition switch takes
            // place.
            if (!_parms.Simulate)
            {
                SdResponse writeResponse = _api.SendCommand(Sd.SdCommand.WriteMultBlock, start_address_bytes, SdResponseType.R1);

                Console.WriteLine("CMD25 Stat (31-0): {0:X} {1:X} {2:X} {3:X}", writeResponse.ResponseData[3], writeResponse.ResponseData[2], writeResponse.ResponseData[1], writeResponse.ResponseData[0]);

                // bit 31 out of range
                if ((writeResponse.ResponseData[3] & 0b10000000) == 0b10000000)
                {
                    throw new ViperException(ErrorCodes.ProgammingOperationFailed, string.Format("Page: {0} - ADDRESS_OUT_OF_RANGE", start_address_bytes));
                }
            }
        }

        /// <summary>
        /// this method is called when the range (e.g. memory map region) ends
        /// </summary>
        /// <param name="rangeCrc"></param>
        public void EndRange(int[] rangeCrc)
        {
            // The stop command and the busy wait only follow a real transfer, so they are skipped
            // in simulation, matching BeginRange.
            if (!_parms.Simulate)
            {
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.R1b);

                //wait for busy pin to return to idle
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    throw new ViperException(ErrorCodes.Timeout, string.Format("DUT{0} - General User 1: CMD12 - EndRange - Time out error.", _parms.DutId));
            }

            // This differs from the select argument only in the access-mode field, and it leaves
            // the partition so later operations start from the default area. It still runs in
            // simulation.
            uint cmdArg = 0b00000010101100110000010000000000; //CMD6 - Defines Partition to access --> No Access
            SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b);
            Console.WriteLine("   DUT{0} - CMD6  Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
            SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            Console.WriteLine("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
            // The partition is left after the transfer has stopped, so a failure here does not
            // undo data already written.
            if ((statusResponse.ResponseData[0] & 0b10000000) == 0b10000000)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
                var msg = $"DUT{_parms.DutId}: CMD6 - Switch error - Un-Select General User Partiton 1 - " +
                          $"This partition might not be setup ";

                throw new ViperException(ErrorCodes.ProgrammingExecutionFailure, msg);
            }
        }
        /// <summary>
        /// this method is the driver validation method
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // These returns are fixed, so validation and test never report success.
            return false;
        }

        /// <summary>
        /// this method is the driver test method
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// this method is the driver get method
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// this method is the driver put method
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }
    }
    #endregion

    #region Verify
    // this product stems from ISliceOperationV3 and IConsumeDataV3
    // IConsumeData provides:  BeginWrite()  and EndWrite()  methods for breaking a very large data
    // slice up into more manageable chunks and performing the verify operation on the chunks.
    [Serializable]
    public class EmmcGeneralUser1VerifyOperation : IConsumeDataV3
    {
        private readonly EmmcParameters _parms;
        private readonly ISdApi _api;
        private bool _enabled = true;

        public EmmcGeneralUser1VerifyOperation(ISdApi api, EmmcParameters parameters)
        {
            this._parms = parameters;
            this._api = api;
        }

        public long SliceSize { get { return _parms.PageSize; } }
        public bool Optional { get { return true; } }
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        public bool Enabled
        {
            get
            {
                return _enabled;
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
            throw new NotSupportedException();  //this is only for v1 operations
        }

        /// <summary>
        /// this method is called on each "chunk" or divided up piece of the range of data
        /// on a slice/page basis.
        /// </summary>
        /// <param name="slice"></param>
        public void BeginWrite(IMultiSlice slice)
        {
            SdApiResponse rsp;
            // Unlike the write path, verification is given the slice size and offset, so the
            // comparison can be matched to where the chunk sits in the image.
            rsp = _api.BeginVerifyData(slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);

            if (rsp.Fail)
            {
                // Any failure here, including a transport failure, is reported as a verify
                // mismatch.
                throw new ViperException(ErrorCodes.ReadVerifyMismatch, string.Format("Page: {0} - General User 1 - {1}", slice.SliceOffset, rsp.ResponseString));
            }
        }

        /// <summary>
        /// when the verify on the chunk/slice is complete, this method is called
        /// to evaluate the verify.
        /// </summary>
        /// <param name="slice"></param>
        public void EndWrite(IMultiSlice slice)
        {
            SdApiResponse rsp;
            // The second argument is passed as zero every time.
            rsp = _api.EndVerifyData(_parms.BusyTimeoutMs, 0);

            if (rsp.Fail)
            {
                throw new ViperException(ErrorCodes.ReadVerifyMismatch, string.Format("Page: {0} - General User 1 - {1}", slice.SliceOffset, rsp.ResponseString));
            }
        }

        /// <summary>
        /// this method is called when the range (e.g. memory map region) first begins.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="startSliceIndex"></param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // This uses the same partition select as Program, and the status check below must pass
            // before CMD18 is sent.
            uint cmdArg = 0b00000001101100110000010000000000; //CMD6 - Defines Partition to access --> General User 1
            SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b);
            Console.WriteLine("   DUT{0} - CMD6  Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
            SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            Console.WriteLine("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
            if ((statusResponse.ResponseData[0] & 0b10000000) == 0b10000000)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
                var msg = $"DUT{_parms.DutId}: CMD6 - Switch error - Select General User Partiton 1 - " +
                          $"This partition might not be setup ";

                throw new ViperException(ErrorCodes.ProgrammingExecutionFailure, msg);
            }

            // This will get us the actual start address in byte that we are looking for
            uint start_address_bytes = (uint)(startSliceIndex * region.SliceSizeBytes);

            //If the device is not SDHC set the start address in bytes
            if (_parms.SdHc)
            {
                //Setting the address for SDHC Device
                start_address_bytes = (uint)startSliceIndex;
            }

            if (!_parms.Simulate)
            {
                // CMD18 - Start reading at address designated by [31: 0]
                _api.SendCommand(EmmcCommand.ReadMultiBlock, start_address_bytes, SdResponseType.NoResponse);
            }
        }

        /// <summary>
        /// this method is called when the range (e.g. memory map region) ends
        /// </summary>
        /// <param name="rangeCrc"></param>
        public void EndRange(int[] rangeCrc)
        {
            // This must stay paired with the Simulate check in BeginRange, so a stop is only sent
            // when a read was started.
            if (!_parms.Simulate)
            {
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.R1b);

                //wait for busy pin to return to idle
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    throw new ViperException(ErrorCodes.Timeout, string.Format("DUT{0} - General User 1: CMD12 - EndRange - Time out error.", _parms.DutId));

            }

            // The partition is left even after a verify, so the next operation is not still
            // pointed at General User 1.
            uint cmdArg = 0b00000010101100110000010000000000; //CMD6 - Defines Partition to access --> No Access
            SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b);
            Console.WriteLine("   DUT{0} - CMD6  Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
            SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            Console.WriteLine("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
            if ((statusResponse.ResponseData[0] & 0b10000000) == 0b10000000)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
                var msg = $"DUT{_parms.DutId}: CMD6 - Switch error - Un-Select General User Partiton 1 - " +
                          $"This partition might not be setup ";

                throw new ViperException(ErrorCodes.ProgrammingExecutionFailure, msg);
            }
        }
        /// <summary>
        /// this method is the driver validation method
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// this method is the driver test method
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// this method is the driver get method
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// this method is the driver put method
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }
    }
    #endregion

    #region Read
    // this product stems from ISliceOperationV3 and IProduceDataV3
    // IProduceData provides the Read() method that is called for each chunk of the range.

    [Serializable]
    public class EmmcGeneralUser1ReadOperation : IProduceDataV3
    {
        private readonly ISdApi _api;
        private readonly EmmcParameters _parms;

        /// <summary>
        /// the current region being worked on, for read operations
        /// </summary>
        private IMemoryRegion _currentRegion;

        public EmmcGeneralUser1ReadOperation(ISdApi api, EmmcParameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        public long SliceSize { get { return _parms.PageSize; } }
        public bool Optional { get { return true; } }
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        private bool _enabled = true;

        public bool Enabled
        {
            get
            {
                return _enabled;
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
            throw new NotSupportedException();  //this is only for v1 operations
        }

        /// <summary>
        /// this method is the main work horse for IProduceDataV3
        /// that produce data against a range of pages. This method
        /// is called for each "chunk" or divided up piece of the range of data
        /// on a slice/page basis.
        /// </summary>
        /// <param name="dataSlice"></param>
        public void Read(IMultiSlice dataSlice)
        {
            // The region's slice size is used here instead of PageSize, and the data goes straight
            // into the buffer of the slice.
            _api.ReadData(dataSlice.NumberOfSlices, _currentRegion.SliceSizeBytes, dataSlice.Data, _parms.BusyTimeoutMs);
        }

        /// <summary>
        /// this method is called when the range (e.g. memory map region) first begins.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="startSliceIndex"></param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            uint cmdArg = 0b00000001101100110000010000000000; //CMD6 - Defines Partition to access --> General User 1
            SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b);
            Console.WriteLine("   DUT{0} - CMD6  Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
            SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            Console.WriteLine("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
            if ((statusResponse.ResponseData[0] & 0b10000000) == 0b10000000)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
                var msg = $"DUT{_parms.DutId}: CMD6 - Switch error - Select General User Partiton 1 - " +
                          $"This partition might not be setup ";

                throw new ViperException(ErrorCodes.ProgrammingExecutionFailure, msg);
            }

            // It is stored only after the switch check passes, so a failed select leaves the
            // region from any earlier range in place.
            _currentRegion = region;

            // This will get us the actual start address in byte that we are looking for
            uint start_address_bytes = (uint)(startSliceIndex * region.SliceSizeBytes);

            //If the device is not SDHC set the start address in bytes
            if (_parms.SdHc)
            {
                //Setting the address for SDHC Device
                start_address_bytes = (uint)startSliceIndex;
            }

            // CMD18 - Start reading at address designated by [31: 0]
            _api.SendCommand(EmmcCommand.ReadMultiBlock, start_address_bytes, SdResponseType.NoResponse);
        }

        /// <summary>
        /// this method is called when the range (e.g. memory map region) ends.
        /// </summary>
        /// <param name="rangeCrc"></param>
        public void EndRange(int[] rangeCrc)
        {
            // Here the stop is sent without the Rca argument and without a Simulate check, unlike
            // the other two operations.
            _api.SendCommand(EmmcCommand.Cmd12StopTrans, SdResponseType.R1b);

            //wait for busy pin to return to idle
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                throw new ViperException(ErrorCodes.Timeout, string.Format("DUT{0} - General User 1: CMD12 - EndRange - Time out error.", _parms.DutId));

            // The partition is left after the stop and busy wait, so the read transfer has ended
            // before the switch.
            uint cmdArg = 0b00000010101100110000010000000000; //CMD6 - Defines Partition to access --> No Access
            SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b);
            Console.WriteLine("   DUT{0} - CMD6  Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
            SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            Console.WriteLine("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
            if ((statusResponse.ResponseData[0] & 0b10000000) == 0b10000000)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
                var msg = $"DUT{_parms.DutId}: CMD6 - Switch error - Un-Select General User Partiton 1 - " +
                          $"This partition might not be setup ";

                throw new ViperException(ErrorCodes.ProgrammingExecutionFailure, msg);
            }
        }
        /// <summary>
        /// this method is the driver validation method
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// this method is the driver test method
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// this method is the driver get method
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// this method is the driver put method
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }
    }
    #endregion






}
