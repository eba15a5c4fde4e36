/*
 * Blank-checks the eMMC Boot 2 partition by reading it back through the driver's verify path
 * against a block filled with the configured blank value. BeginRange selects Boot 2 with CMD6,
 * checks the CMD13 status and starts a multi-block read. BeginWrite and EndWrite then run a driver
 * verify for each batch of slices. EndRange stops the transfer and switches back to the user area.
 * The initialized flag, shared by these steps, rejects a second BeginRange before EndRange, and
 * any failure clears it.
 */
using System;
using System.Collections.ObjectModel;
using ViperExceptions;
using SdPhy;
using Sd;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace eMMC
{
    [Serializable]
    public class EmmcBoot2BlankCheckOperation : IRepeatDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by BeginRange and cleared by EndRange or by any failed slice, so overlapping ranges
        /// are refused.
        /// </summary>
        private bool initialized;

        private EmmcParameters _parms;
        private ISdApi _api;
        private byte[] buffer;
        private bool enabled = true;
        #region Constructors

        public EmmcBoot2BlankCheckOperation(ISdApi api, EmmcParameters parameters)
        {
            _parms = parameters;
            _api = api;
            enabled = true;

            // One 512-byte block exposed through RepeatData; every byte is set to BlankState, so a
            // BlankState of 0xFF gives a block of all 0xFF.
            buffer = new byte[512];
            int i = 0;
            foreach (byte value in buffer)
            {
                buffer[i] = _parms.BlankState;
                i++;
            }
            initialized = false;
        }

        #endregion

        #region IOperation Implementation

        public bool Optional => true;

        [Configurable("BlankCheck - Enable", ConfigurationAccess.ReadWrite, "To enable or disable the blank check operation on the User Area")]
        public bool Enabled { get => enabled; set => enabled = value; }

        public string Name => "BlankCheck";

        #endregion

        #region IControl Implementation

        public bool ModifiesDevice => false;

        #endregion

        #region IConsumeDataV3 Implementation

        public long SliceSize => _parms.PageSize;

        /// <summary>
        /// Both setters discard the assigned value, so the length stays 4 and the data stays the
        /// buffer built in the constructor.
        /// </summary>
        public long RepeatLength { get => 4; set { } }
        public byte[] RepeatData { get => buffer; set { } }

        public void BeginWrite(IMultiSlice slice)
        {
            SdApiResponse response = _api.BeginVerifyData(slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
            if (response.Fail)
            {
                // Driver messages say verify; replacing both capitalisations makes the error read
                // as BlankCheck.
                response.ResponseString = response.ResponseString.Replace("verify", "BlankCheck");
                response.ResponseString = response.ResponseString.Replace("Verify", "BlankCheck");
                // Clearing the flag lets the next BeginRange start after a failed slice instead of
                // throwing INVALID_CALL_SEQUENCE.
                initialized = false;
                throw new ViperException(AlgoFoundation.ErrorCodes.DRIVER_ERROR, String.Format("Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Passes BusyTimeoutMs as the busy timeout; a failure is reported the same way as in
            // BeginWrite.
            SdApiResponse response = _api.EndVerifyData(_parms.BusyTimeoutMs, 0);
            if (response.Fail)
            {
                response.ResponseString = response.ResponseString.Replace("verify", "BlankCheck");
                response.ResponseString = response.ResponseString.Replace("Verify", "BlankCheck");
                initialized = false;
                throw new ViperException(AlgoFoundation.ErrorCodes.DRIVER_ERROR, String.Format("Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("   DUT{0}  ****  Blank Check Boot2 - BeginRange  ****  ", _parms.DutId);
            uint CMD6_Arg = 0x01_B3_02_00;

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, CMD6_Arg, SdResponseType.ShortBusy, false);           // Cmd6  - Start BOOT Operation
            // Bit 0x80 of the first status byte marks a failed switch, and the range aborts before
            // the flag is set.
            if ((_api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false).ResponseData[0] & 0x80) == 0x80)           // Cmd13 - Send Device Status
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.DRIVER_ERROR, $"DUT{_parms.DutId}: CMD6 - Switch error - Select Boot 2 partition");

            // The partition switch above runs before this check, so a repeated call still sends
            // CMD6 before throwing.
            if (initialized)
                throw new ViperException(AlgoFoundation.ErrorCodes.INVALID_CALL_SEQUENCE, " VERIFY: BeginRange has already been called ");
            initialized = true;

            // Calculate Boot2 Start Area  - in Pages

            // Read Boot2
            uint boot2Address = (uint)(startSliceIndex * region.SliceSizeBytes);
            // Without SdHc the device takes a byte address, with SdHc a block index: slice 3 of
            // 512 bytes gives 1536, or 3 with SdHc. The cast to uint keeps only the low 32 bits.
            if (_parms.SdHc)
                boot2Address = (uint)startSliceIndex;

            // Start ReadMultiBlock
            if (!_parms.Simulate)
            {
                _api.SendCommand(EmmcCommand.ReadMultiBlock, boot2Address, SdResponseType.None, false);
            }


        }

        public void EndRange(int[] rangeCrc)
        {
            Logger.Info("   DUT{0}  ****  Blank Check Boot2  **** - EndRange ", _parms.DutId);
            initialized = false;
            // The range checksum is only logged and never compared, so a blank check cannot fail
            // on CRC.
            if (rangeCrc != null && rangeCrc.Length != 0)
            {
                Logger.Info("   DUT{0} - BlankCheck Range CS: 0x{1:X8} - NOT IN USE !!!", _parms.DutId, rangeCrc[0]);
            }


            if (!_parms.Simulate)
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.ShortBusy, false);       // Cmd12

            // Switch back to the User Area: Clear Boot 2 bits in Partition Configuration(179)
            uint CMD6_Arg = 0x02_B3_02_00;

            // Clears the Boot 2 bits so later operations address the user area; the CMD13 status
            // that follows is not examined.
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, CMD6_Arg, SdResponseType.ShortBusy, false);           // Cmd6  - Stop BOOT Operation

            // Send Cmd13
            _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false);
        }

        #endregion

        #region IControl Implementation

        /// <summary>
        /// Validate and Test always report false, and Get and Put below always return null.
        /// </summary>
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
