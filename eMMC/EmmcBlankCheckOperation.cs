/*
 * Runs a blank check on an eMMC range through the SdPhy API's verify path, using a repeat pattern
 * instead of image data. The constructor fills a 512-byte buffer with the BlankState byte, and
 * RepeatData hands that buffer out. BeginRange starts a multi-block read and refuses a second call
 * until EndRange clears the initialized flag. Each BeginWrite/EndWrite pair opens and closes the
 * verify of one multi-slice, and EndRange stops the transfer with CMD12.
 * OptionDescriptionAttribute keeps none of the text it is given.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Sd;
using DataIO.Viper.DriverBase.Driver;

namespace eMMC
{
    /// <summary>
    /// Both constructors accept their arguments and store nothing, so the attribute carries no name
    /// or description.
    /// </summary>
    public class OptionDescriptionAttribute : Attribute
    {
        public OptionDescriptionAttribute(String description)
        {
        }

        public OptionDescriptionAttribute(String name, String description)
            : this(description)
        {
        }
    }

    // This is the blank check operation.  It checks that a region of data is empty
    //  In the eMMc world, this means that all of the pages are equal to 0xff.
    [Serializable]
    public class EmmcBlankCheckOperation : IRepeatDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set by BeginRange and cleared by either EndRange or any failed BeginWrite/EndWrite; a
        /// second BeginRange while it is true throws InvalidOperation.
        /// </summary>
        private bool initialized;
        private EmmcParameters _parms;
        private SdPhy.ISdApi _api;
        private byte[] buffer;
        private bool enabled = true;

        public EmmcBlankCheckOperation(SdPhy.ISdApi api, EmmcParameters parameters)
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
        #region IOperation Members

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public string Name
        {
            get { return "BlankCheck"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public long SliceSize
        {
            get { return _parms.PageSize; }
        }

        /// <summary>
        /// Always reports 4096. The setter discards the assigned value, as the RepeatData setter
        /// below also does.
        /// </summary>
        public long RepeatLength
        {
            get { return 4096; }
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
        /// Clears initialized, then stops the open multi-block read with CMD12 (R1b, card RCA). The
        /// CMD12 is skipped in simulation, but the flag is cleared either way.
        /// </summary>
        public void EndRange()
        {
            Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check  **** - EndRange (no CRC32 value) ", _parms.DutId);
            initialized = false;
            // abort and return to tran state.
            if (!_parms.Simulate)
            {

                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdPhy.SdResponseType.R1bStatus);
            }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check - BeginWrite  ****  ", _parms.DutId);
            // Passes the slice count, page size, slice size and slice offset to the API to start
            // the verify transfer for this multi-slice.
            var apiResponse = _api.BeginVerifyData(slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
            if (apiResponse.Fail)
            {
                // The API's verify wording is rewritten in both capitalisations so the error names
                // BlankCheck. Initialized is cleared so a fresh BeginRange is accepted after the
                // exception.
                apiResponse.ResponseString = apiResponse.ResponseString.Replace("verify", "BlankCheck");
                apiResponse.ResponseString = apiResponse.ResponseString.Replace("Verify", "BlankCheck");
                initialized = false;
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.BlankCheckOperation,
                    String.Format("Page: {0} - {1}", slice.SliceOffset, apiResponse.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check - EndWrite  ****  ", _parms.DutId);
            // Finishes the slice's verify, allowing BusyTimeoutMs, with 0 as the second argument;
            // failures are reported as in BeginWrite.
            var apiResponse = _api.EndVerifyData(_parms.BusyTimeoutMs,0);
            if (apiResponse.Fail)
            {
                apiResponse.ResponseString = apiResponse.ResponseString.Replace("verify", "BlankCheck");
                apiResponse.ResponseString = apiResponse.ResponseString.Replace("Verify", "BlankCheck");
                initialized = false;
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.BlankCheckOperation,
                    String.Format("Page: {0} - {1}", slice.SliceOffset, apiResponse.ResponseString));
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check - BeginRange  ****  ", _parms.DutId);
            if (initialized)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.InvalidOperation,
                    " VERIFY: BeginRange has already been called ");
            }
            initialized = true;

            // for V3 - address is given in units of SLICE/PAGE or LBA
            uint address = (uint)(startSliceIndex);  // units of slice/sector/lba
            // Standard-capacity cards take byte addresses. For example, slice 10 of 512-byte
            // slices gives address 5120, while an SdHc card gets 10.
            if (!_parms.SdHc) address = (uint)(startSliceIndex * region.SliceSizeBytes); // byte address for standard capacity

            if (!_parms.Simulate)
            {
                // Opens the multi-block read that later BeginWrite/EndWrite calls consume; nothing
                // is sent in simulation, but initialized is already set.
                _api.SendCommand(EmmcCommand.ReadMultiBlock, address);
            }
        }

        public void EndRange(int[] rangeCrc)
        {
            Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check  **** - EndRange ", _parms.DutId);
            initialized = false;
            // The range CRC is only logged, and only when the array is non-null and non-empty; no
            // comparison is made.
            if ((rangeCrc != null) && (rangeCrc.Length > 0))
            {
                Logger.Info("   DUT{0} - BlankCheck Range CS: 0x{1:X8} ",_parms.DutId, rangeCrc[0]);
            }

            // abort and return to tran state.  Remember that verify send cmd18/cmd13 only.
            if (!_parms.Simulate)
            {
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdPhy.SdResponseType.R1bStatus);
            }
        }

        #endregion

        #region IDUTDriver Members

        /// <summary>
        /// Validate and Test always return false and add nothing to the error collection; Get and
        /// Put return null.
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
