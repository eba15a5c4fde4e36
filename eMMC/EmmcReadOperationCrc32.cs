/*
 * Reads a range of eMMC pages as one multi-block read while the device-side checksum runs in read
 * mode, then logs the CRC32 it produced. BeginRange turns the checksum on, stores the region and
 * sends the multi-block read at the start address. Read then pulls each batch of slices into the
 * caller's buffer. EndRange stops the transfer, waits for busy to clear, fetches the CRC result
 * and turns the checksum off. Read relies on BeginRange having run first, because it uses the
 * region stored there.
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
    public class EmmcReadOperationCrc32 : DataIO.Viper.DriverInterface.Driver.IProduceData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private ISdApi _api;
        private EmmcParameters _parms;
        /// <summary>
        /// Set by BeginRange and used by Read for the per-slice byte size, so it is null until the
        /// first BeginRange.
        /// </summary>
        private IMemoryRegion _currentRegion;
        private bool _enabled = true;

        #region IProduceData Members
        public EmmcReadOperationCrc32(ISdApi api, EmmcParameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        public long SliceSize {
            get { return _parms.PageSize; }
        }
        #endregion

        #region IDataSliceOperation Members
        public bool Optional {
            get { return true; }
        }

        public bool Enabled {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name {
            get { return "Read"; }
        }
        #endregion

        #region IOperation Members
        public void Read(IMultiSlice dataSlice)
        {
            // The byte size per slice comes from the stored region rather than from PageSize, and
            // the data lands directly in the slice's own buffer.
            _api.ReadData((uint) dataSlice.NumberOfSlices,
                (uint) _currentRegion.SliceSizeBytes, dataSlice.Data, _parms.BusyTimeoutMs);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _api.SetCrcLoadValue(0, DutCrcMode.Read);
            _currentRegion = region;
            // With byte addressing, start slice 10 and 512-byte slices give address 5120; when
            // SdHc is set the address is the block index 10 instead.
            uint address = (uint)(startSliceIndex * region.SliceSizeBytes);
            if (_parms.SdHc)
                address = (uint)startSliceIndex;

            SdApiResponse response = _api.SendCommand(EmmcCommand.ReadMultiBlock, address,
                SdResponseType.Short, false);

            // Bit 7 of response byte 3 marks the address as out of range; the checksum is set back
            // to None so it does not stay in read mode after the throw.
            if ((response.ResponseData[3] & 0x80) == 0x80)
            {
                //ADDRESS_OUT_OFF_RANGE
                _api.SetCrcLoadValue(0, DutCrcMode.None);
                throw new ViperException(ErrorCodes.PpViperFlashDataOpFailed,
                    string.Format("Page: {0} - ADDRESS_OUT_OF_RANGE", address));
            }
        }

        public void EndRange()
        {
            _api.SendCommand(EmmcCommand.Cmd12StopTrans, SdResponseType.LongBusy, false);
            // A true result from WaitForCardNotBusy is treated as a timeout, and the checksum is
            // switched off before the exception.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                _api.SetCrcLoadValue(0, DutCrcMode.None);
                throw new ViperException(ErrorCodes.PpViperFlashDataOpFailed,
                    string.Format("DUT{0}: CMD12 - EndRange - Time out error.", _parms.DutId));
            }

            // The result register is read before the checksum mode goes back to None.
            Int64 crc32 = _api.GetCrcResultRegisterValue();
            _api.SetCrcLoadValue(0, DutCrcMode.None);
            Logger.Info("EndRange: Read from Chip CRC32 value = {0:X}", crc32);
        }
        #endregion
        #region IValidation Members
        /// <summary>
        /// Validation and the message calls are not implemented here: Validate and Test return
        /// false, and Get and Put return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool ModifiesDevice {
            get { return false; }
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
