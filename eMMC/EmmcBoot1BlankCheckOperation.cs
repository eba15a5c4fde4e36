/*
 * Runs a blank check on the eMMC Boot1 partition with the same verify-path sequence as the
 * user-area check, wrapped in partition switches. BeginRange sets the Boot1 bit in
 * PARTITION_CONFIG with CMD6 and throws if the CMD13 status shows a switch error; it then opens a
 * multi-block read. EndRange stops the read with CMD12, clears the bit again with CMD6 and sends a
 * final CMD13. BeginWrite and EndWrite bracket each multi-slice, and any failure clears the
 * initialized flag before throwing.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using Sd;

namespace eMMC
{
    // This is the blank check operation.  It checks that a region of data is empty
    //  In the eMMc world, this means that all of the pages are equal to 0xff.
    [Serializable]
    public class EmmcBoot1BlankCheckOperation : IRepeatDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// True between BeginRange and EndRange(int[]); guards against nested ranges and is cleared
        /// on any BeginWrite/EndWrite failure.
        /// </summary>
        bool initialized;
        private EmmcParameters _parms;
        private SdPhy.ISdApi _api;
        private byte[] buffer;
        private bool enabled = true;

        public EmmcBoot1BlankCheckOperation(SdPhy.ISdApi api, EmmcParameters parameters)
        {
            _parms = parameters;
            _api = api;
            enabled = true;
            buffer = new byte[512]; // each LBA size is 512 - verify checks ONE LBA at a time.
            int i = 0;
            foreach (byte p in buffer)
            {
                buffer[i] = _parms.BlankState;
                i++;
            }

            initialized = false;
        }
        #region IDriver Members

        public bool Optional
        {
            get { return true; }
        }

        [Configurable("BlankCheck - Enable", ConfigurationAccess.Sequence,
                       "To enable or disable the blank check operation on the User Area")]

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public string Name
        {
            get { return "BlankCheck Boot1"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public long SliceSize
        {
            get { return _parms.PageSize; }
        }

        public long RepeatLength
        {
            get { return 4; }  // 4 byte value from hardware !!!!  NOT an LBA size amount !!!!
            set { }
        }

        public byte[] RepeatData
        {
            get { return buffer; }
            set { }
        }

        #endregion

        #region IRepeatDataV3 Members
        /// <summary>
        /// This should never be called since the other EndRange is used by the driver infrastructure...
        /// </summary>
        public void EndRange()
        {
            throw new NotSupportedException();
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // Starts the verify transfer for this multi-slice. On failure the API text is reworded
            // from verify to BlankCheck, and initialized is cleared before the throw.
            var apiResponse = _api.BeginVerifyData(slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
            if (apiResponse.Fail)
            {
                apiResponse.ResponseString = apiResponse.ResponseString.Replace("verify", "BlankCheck");
                apiResponse.ResponseString = apiResponse.ResponseString.Replace("Verify", "BlankCheck");
                initialized = false;
                throw new ViperExceptions.ViperException(ErrorCodes.BlankCheckOperation,
                    String.Format("Page: {0} - {1}", slice.SliceOffset, apiResponse.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Ends the multi-slice verify, allowing BusyTimeoutMs for the card; failures are
            // reported like BeginWrite's.
            var apiResponse = _api.EndVerifyData(_parms.BusyTimeoutMs, 0);
            if (apiResponse.Fail)
            {
                apiResponse.ResponseString = apiResponse.ResponseString.Replace("verify", "BlankCheck");
                apiResponse.ResponseString = apiResponse.ResponseString.Replace("Verify", "BlankCheck");
                initialized = false;
                throw new ViperExceptions.ViperException(ErrorCodes.BlankCheckOperation,
                    String.Format("Page: {0} - {1}", slice.SliceOffset, apiResponse.ResponseString));
            }
        }
       
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("   DUT{0}  ****  Blank Check Boot1 - BeginRange  ****  ", _parms.DutId);
            //
            // select the Boot1 partition (set bits in PARTITION_CONFIG)...
            //

            uint arg = (1 << 24) | (179 << 16) | (1 << 8);
            // The argument follows the eMMC CMD6 layout: access mode 1 (set bits) in bits 24–25,
            // EXT_CSD byte 179 (PARTITION_CONFIG) in bits 16–23 and value 1 in bits 8–15, giving
            // 0x01B30100.
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1bStatus);
            // CMD13 reads back card status, and 0x80 in the first response byte is taken as the
            // switch error flag. A failed partition select therefore stops the range before any
            // read starts.
            if ((_api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1Status).ResponseData[0] & 0x80) == 0x80)
                throw new ViperExceptions.ViperException(ErrorCodes.BlankCheckOperation, $"DUT{_parms.DutId}: CMD6 - Switch error - Select Boot 1 partition");

            // This check runs after the partition switch, so a repeated BeginRange still sends
            // CMD6 and CMD13 before throwing.
            if (initialized)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.InvalidOperation,
                    " VERIFY: BeginRange has already been called ");
            }

            initialized = true;

            // for V3 - address is given in units of SLICE/PAGE or LBA
            uint address = (uint)(startSliceIndex * region.SliceSizeBytes);  // units of slice/sector/lba
            // Byte address by default, e.g. slice 4 of 512-byte slices gives 2048; SdHc cards use
            // the slice index itself, 4.
            if (_parms.SdHc) address = (uint)startSliceIndex;

            // Only the read command is skipped in simulation; the partition switch above is always
            // sent.
            if (!_parms.Simulate)
            {
                _api.SendCommand(EmmcCommand.ReadMultiBlock, address);
            }
        }

        public void EndRange(int[] rangeCrc)
        {
            Logger.Info("   DUT{0}  ****  Blank Check Boot1  **** - EndRange ", _parms.DutId);
            initialized = false;
            // The range CRC is logged when present but never compared.
            if ((rangeCrc != null) && (rangeCrc.Length > 0))
            {
                Logger.Info("   DUT{0} - BlankCheck Range CS: 0x{1:X8} --- NOT IN USE !!! ", _parms.DutId, rangeCrc[0]);
            }
            

            // abort and return to tran state.  Remember that verify send cmd18/cmd13 only.
            if (!_parms.Simulate)
            {
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdPhy.SdResponseType.R1bStatus);
            }

            // Access mode 2 clears the same PARTITION_CONFIG bit (0x02B30100), leaving Boot1.
            // Unlike in BeginRange, the CMD13 status that follows is not checked, and both
            // commands run even in simulation.
            uint arg = (2 << 24) | (179 << 16) | (1 << 8);
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1bStatus);
            _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1Status);
        }

        #endregion

        #region IDUTDriver Members

        /// <summary>
        /// Validate and Test report false without adding errors; Get and Put return null.
        /// </summary>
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
