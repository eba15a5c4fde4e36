#region Using

using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using Sd;

#endregion

namespace eMMC
{
    /// <summary>
    /// Program operation for the second general-purpose partition. A range is bracketed by a
    /// partition switch in and out, with a multi-block write in between.
    /// </summary>
    [Serializable]
    public class EmmcGeneralUser2WriteOperation : IConsumeDataV3
    {
        /// <summary>
        /// Write operation constructor for General User 2 partition
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parameters"></param>
        public EmmcGeneralUser2WriteOperation(SdPhy.ISdApi api, EmmcParameters parameters)
        {
            _parms = parameters;
            _api = api;
        }

        #region Properties

        public long SliceSize
        {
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
            get { return "Program"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        #endregion

        #region Methods

        public void BeginWrite(IMultiSlice slice)
        {
            // Writes the chunk in page-sized blocks. The count comes from the slice and the size
            // from the parameters.
            SdPhy.SdApiResponse r = _api.BeginWriteData(slice.NumberOfSlices, _parms.PageSize);
            if (r.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverFileBeginFailure,
                    $"Page: {slice.SliceOffset} - General User 2 - {r.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Unlike the third-partition writer, an end failure here raises the end-failure code.
            SdPhy.SdApiResponse r = _api.EndWriteData(_parms.BusyTimeoutMs);
            if (r.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverFileEndFailure,
                    $"Page: {slice.SliceOffset} - General User 2 - {r.ResponseString}");
            }
        }

        /// <summary>
        /// The switch and its status check run even in simulation. Only the write command is
        /// skipped.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
           
            // This will make sure we are on globally on the correct partition
            uint arg;
            // This switch argument differs from the one the second-partition read and verify
            // operations use. It is paired with the argument sent in EndRange.
            arg = 0x1B000220;
            SdPhy.SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R2, false);
            // Unlike the other operations, these values print in decimal, not hex.
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {response.ResponseData[3]} {response.ResponseData[2]} {response.ResponseData[1]} {response.ResponseData[0]} ");
            
             SdPhy.SdResponse response1 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {response1.ResponseData[3]} {response1.ResponseData[2]} {response1.ResponseData[1]} {response1.ResponseData[0]} ");
            // Only bit 7 of the low status byte aborts the operation.
            if ((response1.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response1.ResponseData[3], response1.ResponseData[2], response1.ResponseData[1], response1.ResponseData[0]);
                string message = $"DUT{_parms.DutId}: CMD6 - Switch error - Select General User Partiton 2 - This partition might not be setup ";
                throw new ViperExceptions.ViperException(ErrorCodes.UnknownError, message);
            }

            uint aData;
            // This is a byte address, for example index 6 × 512 = 3072, and the uint cast keeps
            // only the low 32 bits.
            aData = (uint) (startSliceIndex * region.SliceSizeBytes);
            
            //Task #1701 - tolerate writes larget than 4K 
            if (_parms.SdHc)
            {
                // On SdHc parts the block index, for example 6, is sent instead.
                aData = (uint)(startSliceIndex);
            }

            if (!_parms.Simulate)
            {
                SdPhy.SdResponse response2 = _api.SendCommand(SdCommand.WriteMultBlock, aData, SdPhy.SdResponseType.R1, false);
                Console.WriteLine($"CMD25 Stat (31-0): {response2.ResponseData[3]} {response2.ResponseData[2]} {response2.ResponseData[1]} {response2.ResponseData[0]} ");
                
                // This tests bit 7 of the high response byte, and reports it as an out-of-range
                // start address.
                if ((response2.ResponseData[3] & 0x80) == 0x80)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.DriverFileBeginFailure,
                         $"Page: {aData} - ADDRESS_OUT_OF_RANGE");
                }
            }
        }

        public void EndRange(int[] rangeCrc)
        {
            // The stop command is sent only when a write was actually started.
            if (!_parms.Simulate)
            {
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdPhy.SdResponseType.R1, false);

                // A true return is treated as a timeout and aborts before the switch back.
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.DriverOperationTimedOutError,
                        $"DUT{_parms.DutId} -General User 2: EmmcWriteSlice::EndRange - Time out error");
                }
            }

            uint arg;
            // This pairs with the select argument sent in BeginRange.
            arg = 0x1B000200;
            SdPhy.SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R2, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {response.ResponseData[3]} {response.ResponseData[2]} {response.ResponseData[1]} {response.ResponseData[0]} ");

            SdPhy.SdResponse response1 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {response1.ResponseData[3]} {response1.ResponseData[2]} {response1.ResponseData[1]} {response1.ResponseData[0]} ");
            // A failure here comes after the data was written, so the written data stays even
            // though an error is reported.
            if ((response1.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response1.ResponseData[3], response1.ResponseData[2], response1.ResponseData[1], response1.ResponseData[0]);
                string message = $"DUT{_parms.DutId}: CMD6 - Switch error - Un-Select General User Partiton 2 - This partition might not be setup ";
                throw new ViperExceptions.ViperException(ErrorCodes.UnknownError, message);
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
        private bool _enabled = true;

        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
        #endregion
    }
}
