/*
 * Checks a range of pages against data supplied by the caller, with the device checksum running in
 * read mode. BeginRange turns the checksum on and, unless Simulate is set, sends a multi-block
 * read at the start address. For each batch, BeginWrite starts the hardware compare at the batch's
 * slice offset, and EndWrite finishes it within the busy timeout. EndRange stops the transfer when
 * not simulating, logs the CRC32 and turns the checksum off. Each failure sets the checksum to
 * None before throwing PassThruVerifyOpFail, so a failed verify does not leave the checksum
 * running.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using ViperExceptions;
using SdPhy;

namespace eMMC
{
    [Serializable]
    public class EmmcVerifyOperationCrc32 : DataIO.Viper.DriverInterface.Driver.IConsumeData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Supplies PageSize, SdHc, Simulate, Rca, BusyTimeoutMs and DutId, which decide
        /// addressing, timing and whether commands are sent at all.
        /// </summary>
        private EmmcParameters _parms;
        private ISdApi _api;
        private bool _enabled = true;

        public EmmcVerifyOperationCrc32(ISdApi api, EmmcParameters parameters)
        {
            _parms = parameters;
            _api = api;
            _enabled = true;
        }

        #region IDataSliceOperation Members
        public bool Optional {
            get { return true; }
        }

        public bool Enabled {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name {
            get { return "Verify"; }
        }

        public bool ModifiesDevice {
            get { return false ; }
        }
        #endregion

        #region ISliceOperation Members
        public long SliceSize {
            get { return _parms.PageSize; }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // PageSize is passed twice, once as a uint block size and once as a long through
            // SliceSize, together with the batch's slice offset. The region's slice size is not
            // used here.
            SdApiResponse response = _api.BeginVerifyData((uint) slice.NumberOfSlices, (uint) _parms.PageSize, SliceSize, slice.SliceOffset);
            if (response.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.None);
                throw new ViperException(ErrorCodes.PassThruVerifyOpFail,
                    string.Format("Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // On failure the exception message reports the batch's slice offset as the page and
            // includes the response text.
            SdApiResponse response = _api.EndVerifyData(_parms.BusyTimeoutMs, 0);
            if (response.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.None);
                throw new ViperException(ErrorCodes.PassThruVerifyOpFail,
                    string.Format("Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
            }
        }
        #endregion

        #region IOperation Members
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _api.SetCrcLoadValue(0, DutCrcMode.Read);
            // Same addressing as the read operation: a byte offset from slice index times slice
            // size, or the plain block index when SdHc is set.
            uint address = (uint)(startSliceIndex * region.SliceSizeBytes);
            if (_parms.SdHc)
                address = (uint)startSliceIndex;

            // In Simulate mode no command reaches the card, but the checksum has already been set
            // to Read above.
            if (!_parms.Simulate)
            {
                SdApiResponse response = _api.SendCommand(EmmcCommand.ReadMultiBlock, address,
                    SdResponseType.Short, false);

                // A failed command, or bit 7 of byte 3 (address out of range), ends the range; the
                // checksum is turned off before the exception leaves it.
                if (response.Fail || (response.ResponseData[3] & 0x80) == 0x80)
                {
                    //ADDRESS_OUT_OFF_RANGE
                    _api.SetCrcLoadValue(0, DutCrcMode.None);
                    throw new ViperException(ErrorCodes.PassThruVerifyOpFail,
                        string.Format("Page: {0} - ADDRESS_OUT_OF_RANGE", address));
                }
            }
        }

        public void EndRange()
        {
            if (!_parms.Simulate)
            {
                // CMD12 carries the card's Rca, and no busy wait follows before the CRC result is
                // read.
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.LongBusy, false);
            }

            // The CRC register is read and logged even in Simulate mode, where no data moved on
            // the bus.
            Int64 crc32 = _api.GetCrcResultRegisterValue();
            _api.SetCrcLoadValue(0, DutCrcMode.None);
            Logger.Info("DUT{0} - EndRange: Verify from Chip CRC32 value = {1:X}", _parms.DutId, crc32);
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
