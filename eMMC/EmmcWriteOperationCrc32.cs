/*
 * Programs a range of pages as one multi-block write with the device checksum in write mode, and
 * logs the CRC32 of the data sent. BeginRange turns the checksum on and works out the start
 * address. Unless simulating, it then sends the multi-block write command followed by CMD13
 * status. For each batch, BeginWrite starts a transfer of slice-count blocks of PageSize, and
 * EndWrite waits for it within the busy timeout. EndRange stops the transfer, reads the CRC result
 * and turns the checksum off. Failures set the checksum to None and throw
 * PpViperFlashProgramOpFailed.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using ViperExceptions;
using SdPhy;

namespace eMMC
{
    [Serializable]
    public class EmmcWriteOperationCrc32 : DataIO.Viper.DriverInterface.Driver.IConsumeData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private ISdApi api;
        private EmmcParameters parms;
        private bool enabled = true;

        public EmmcWriteOperationCrc32(ISdApi api, EmmcParameters parameters)
        {
            parms = parameters;
            this.api = api;
            enabled = true;
        }

        #region IDataSliceOperation Members
        public bool Optional {
            get { return true; }
        }

        public bool Enabled {
            get { return enabled; }
            set { enabled = value; }
        }

        public string Name {
            get { return "Program"; }
        }

        /// <summary>
        /// The only one of the three slice operations that reports changing the device.
        /// </summary>
        public bool ModifiesDevice {
            get { return true; }
        }
        #endregion

        #region ISliceOperation Members
        public long SliceSize {
            get { return parms.PageSize; }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // Only the slice count and PageSize are sent here; the slice offset is used only in
            // the failure message.
            SdApiResponse response = api.BeginWriteData((uint)slice.NumberOfSlices, (uint)parms.PageSize);
            if (response.Fail)
            {
                api.SetCrcLoadValue(0, DutCrcMode.None);
                throw new ViperException(ErrorCodes.PpViperFlashProgramOpFailed,
                    string.Format("Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // EndWriteData is given the busy timeout, and a failing response stops the range with
            // the checksum already off.
            SdApiResponse response = api.EndWriteData(parms.BusyTimeoutMs);
            if (response.Fail)
            {
                api.SetCrcLoadValue(0, DutCrcMode.None);
                throw new ViperException(ErrorCodes.PpViperFlashProgramOpFailed,
                    string.Format("Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
            }
        }
        #endregion

        #region IOperation Members
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Write mode is set before the command, so the checksum covers the data sent in the
            // following BeginWrite/EndWrite batches.
            api.SetCrcLoadValue(0, DutCrcMode.Write);
            
                // Start slice 4 with 512-byte slices gives byte address 2048; with SdHc the
                // address is the block index 4.
                uint address = (uint)(startSliceIndex * region.SliceSizeBytes);
                if (parms.SdHc)
                    address = (uint)startSliceIndex;
            
                if (!parms.Simulate) 
				{
                    SdApiResponse response = api.SendCommand(EmmcCommand.WriteMultBlock, address,
                        SdResponseType.Short, false);
                    // Bit 7 of response byte 3 is read as address out of range. Unlike the verify
                    // operation, response.Fail is not checked here.
                    if ((response.ResponseData[3] & 0x80) == 0x80) 
                    {
                        //ADDRESS_OUT_OFF_RANGE
                        api.SetCrcLoadValue(0, DutCrcMode.None);
                        throw new ViperException(ErrorCodes.PpViperFlashProgramOpFailed,
                            string.Format("Page: {0} - ADDRESS_OUT_OF_RANGE", address));
                    }
			        
                    // Required before sending data
                    api.SendCommand(EmmcCommand.Cmd13SendStatus, parms.Rca, SdResponseType.Short, false);
                }
        }

        public void EndRange()
        {
                // Simulate skips CMD12 but still reads and clears the checksum below.
                if (!parms.Simulate)
				{
					api.SendCommand(EmmcCommand.Cmd12StopTrans, parms.Rca, SdResponseType.LongBusy, false);
				}
            // The result is read before the mode returns to None, and it is only logged, not
            // compared with anything.
            Int64 crc32 = api.GetCrcResultRegisterValue();
            api.SetCrcLoadValue(0, DutCrcMode.None);
            Logger.Info("DUT{0} - EndRange: Write to Chip CRC32 value = {1:X}", parms.DutId, crc32);
        }
        #endregion

        #region IValidation Members
        /// <summary>
        /// Validation and the message calls are not implemented: Validate and Test return false,
        /// and Get and Put return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion

        #region IMessage Members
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
