/*
 * Programs a block range of the partition that the messages call General User Partition 3, and is
 * the only operation in this set that reports ModifiesDevice as true. BeginRange switches to the
 * partition with CMD6, checks the CMD13 status and, outside simulation, opens a multi-block write
 * whose R1 response is checked before any data moves. BeginWrite and EndWrite wrap each batch of
 * slices in the API's write calls. EndRange stops the transfer, waits on busy and switches back.
 * It uses the same select and un-select arguments as the General User 3 verify.
 */
#region Using

using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using AlgoFoundation;
using Sd;

#endregion

namespace eMMC
{
    [Serializable]
    public class EmmcGeneralUser3WriteOperation : IConsumeDataV3
    {
        #region Public Methods

        public EmmcGeneralUser3WriteOperation(SdPhy.ISdApi api, EmmcParameters parameters)
        {
            _parms = parameters;
            _api = api;
        }

        #endregion

        #region Public Properties

        public long SliceSize
        {
            // Slices are pages, so slice counts passed to BeginWrite are page counts.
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
            // Unlike the verify and read operations, this one is named Program.
            get { return "Program"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        #endregion

        #region Public Methods

        public void BeginWrite(IMultiSlice slice)
        {
            // Passes only the slice count and page size. The start address was already given with
            // the write command sent in BeginRange.
            SdApiResponse response = _api.BeginWriteData(slice.NumberOfSlices, _parms.PageSize);
            if (response.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverFileBeginFailure,
                    $"Page: {slice.SliceOffset} - General User 3 - {response.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Completes the batch within the busy timeout. A failure is reported with the same
            // error code as BeginWrite, tagged with the batch's slice offset.
            SdApiResponse response = _api.EndWriteData(_parms.BusyTimeoutMs);
            if (response.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverFileBeginFailure,
                    $"Page: {slice.SliceOffset} - General User 3 - {response.ResponseString}");
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            

            // This will make sure we are on globally on the correct partition
            uint arg;
            // Select argument for this partition; EndRange sends the un-select, which differs only
            // in the top byte.
            arg = 0x01B30600;
            SdPhy.SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {response.ResponseData[3]:X} {response.ResponseData[2]:X} {response.ResponseData[1]:X} {response.ResponseData[0]:X} ");
            
            // The status check comes before the write command, so a rejected switch aborts the
            // range before anything is programmed.
            SdPhy.SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {statusResponse.ResponseData[3]:X} {statusResponse.ResponseData[2]:X} {statusResponse.ResponseData[1]:X} {statusResponse.ResponseData[0]:X} ");
            // Only bit 7 of the lowest status byte is tested. When it is set the status is logged
            // and the range is abandoned.
            if ((statusResponse.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, statusResponse.ResponseData[3], statusResponse.ResponseData[2], statusResponse.ResponseData[1], statusResponse.ResponseData[0]);
                throw new ViperExceptions.ViperException(ErrorCodes.UnknownError, $"DUT{_parms.DutId}: CMD6 - Switch error - Select General User Partiton 3 - This partition might not be setup ");
            }

            uint startAddress;

            // Byte address of the first slice: slice 2 with 512-byte slices gives 1024. The cast
            // keeps only the low 32 bits.
            startAddress = (uint)(startSliceIndex * region.SliceSizeBytes);

            //Task #1701 - tolerate writes larget than 4K 
            if(_parms.SdHc)
            {
                // Under SdHc the block number is sent as is, so slice 2 becomes address 2.
                startAddress = (uint)(startSliceIndex);
            }

            // In simulation no write is opened, and EndRange skips CMD12 to match.
            if (!_parms.Simulate)
            {
                // The write command asks for an R1 response, unlike the read commands, so the
                // card's reply to the start address can be checked before data is sent.
                SdResponse writeResponse = _api.SendCommand(SdCommand.WriteMultBlock, startAddress, SdPhy.SdResponseType.R1, false);
                Console.WriteLine("CMD25 Stat (31-0): {0:X} {1:X} {2:X} {3:X}", writeResponse.ResponseData[3], writeResponse.ResponseData[2], writeResponse.ResponseData[1], writeResponse.ResponseData[0]);


                // Bit 7 of the highest response byte is the bit that the message names
                // ADDRESS_OUT_OF_RANGE. The page it reports is startAddress, which is a block
                // number under SdHc and a byte address otherwise.
                if ((writeResponse.ResponseData[3] & 0x80) == 0x80)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.DriverFileBeginFailure,
                         $"Page: {startAddress} - ADDRESS_OUT_OF_RANGE");
                }
            }

        }


        public void EndRange(int[] rangeCrc)
        {
            if (!_parms.Simulate)
            {
                // Stops the multi-block write, with the RCA as the argument.
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdPhy.SdResponseType.R2, false);
                // A true result is treated as a timeout. Throwing here skips the switch back
                // below, so the partition is left selected.
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.DriverOperationTimedOutError,
                        $"DUT{_parms.DutId} - General User 3: CMD12 - EndRange - Time out error.");
                }
            }

            uint arg;
            // Un-select argument paired with BeginRange; it is also sent in simulation.
            arg = 0x02B30600;
            SdPhy.SdResponse response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1B, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD6  Stat (31-0): {response.ResponseData[3]:X} {response.ResponseData[2]:X} {response.ResponseData[1]:X} {response.ResponseData[0]:X} ");


             SdPhy.SdResponse statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1, false);
            Console.WriteLine($"   DUT{_parms.DutId} - CMD13 Stat (31-0): {statusResponse.ResponseData[3]:X} {statusResponse.ResponseData[2]:X} {statusResponse.ResponseData[1]:X} {statusResponse.ResponseData[0]:X} ");

            
            // Same bit-7 status test as BeginRange, reported as an un-select failure.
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
        /// Starts true, so programming runs unless a caller clears Enabled.
        /// </summary>
        private bool _enabled = true;

        /// <summary>
        /// Static logger shared by all instances and used only on the switch failure path.
        /// </summary>
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        #endregion
    }
}
