using System;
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
    public class EmmcGeneralUser2WriteOperation : IConsumeDataV3
    {
        private readonly EmmcParameters _parms;
        private readonly ISdApi _api;
        private bool _enabled = true;

        public EmmcGeneralUser2WriteOperation(ISdApi api, EmmcParameters parameters)
        {
            this._parms = parameters;
            this._api = api;
        }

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
            // This is the same chunk sequence as General User 1, and only the error text differs.
            rsp = _api.BeginWriteData(slice.NumberOfSlices, _parms.PageSize);

            if (rsp.Fail)
            {
                throw new ViperException(ErrorCodes.ProgammingOperationFailed, string.Format("Page: {0} - General User 2 - {1}", slice.SliceOffset, rsp.ResponseString));
            }
        }

        /// <summary>
        /// when the write on the chunk/slice is complete, this method is called
        /// to evaluate the write.
        /// </summary>
        /// <param name="slice"></param>
        public void EndWrite(IMultiSlice slice)
        {
            SdApiResponse rsp;
            rsp = _api.EndWriteData(_parms.BusyTimeoutMs);

            if (rsp.Fail)
            {
                throw new ViperException(ErrorCodes.ProgammingOperationFailed, string.Format("Page: {0} - General User 2 - {1}", slice.SliceOffset, rsp.ResponseString));
            }
        }

        /// <summary>
        /// this method is called when the range (e.g. memory map region) first begins.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="startSliceIndex"></param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // This differs from the General User 1 select only in the partition field. The status
            // check below must pass before CMD25 is sent.
            uint cmdArg = 0b00000001101100110000010100000000; //CMD6 - Defines Partition to access --> General User 2
            SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b);
            Console.WriteLine("   DUT{0} - CMD6  Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
            SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            Console.WriteLine("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
            if ((statusResponse.ResponseData[0] & 0b10000000) == 0b10000000)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
                var msg = $"DUT{_parms.DutId}: CMD6 - Switch error - Select General User Partiton 2 - " +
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

            // In simulation only the partition switch runs, so EndRange must skip the stop in the
            // same way.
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
            if (!_parms.Simulate)
            {
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.R1b);

                //wait for busy pin to return to idle
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    throw new ViperException(ErrorCodes.Timeout, string.Format("DUT{0} - General User2: CMD12 - EndRange - Time out error.", _parms.DutId));

            }

            // Access is switched back so later operations do not stay on General User 2, and this
            // runs even in simulation.
            uint cmdArg = 0b00000010101100110000010100000000; //CMD6 - Defines Partition to access --> No Access
            SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b);
            Console.WriteLine("   DUT{0} - CMD6  Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
            SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            Console.WriteLine("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
            if ((statusResponse.ResponseData[0] & 0b10000000) == 0b10000000)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
                var msg = $"DUT{_parms.DutId}: CMD6 - Switch error - Un-Select General User Partiton 2 - " +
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
