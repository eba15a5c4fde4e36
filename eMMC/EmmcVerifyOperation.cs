namespace eMMC
{
    using System;
    using AlgoFoundation;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using SdPhy;

    /// <summary>
    /// Consumer that reads back a range with the multi-block read command and compares the chip's
    /// CRC32 result register against the expected range CRC. It sends no command response check, so
    /// an out-of-range address is not detected here; EmmcVerifyOperationResponse1 covers that case.
    /// </summary>
    [Serializable]
    public class EmmcVerifyOperation : IConsumeDataV3
    {
        /// <summary>
        /// Logger for logging purposes
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set between BeginRange and EndRange; guards against nested or unmatched range calls.
        /// Failure paths clear it so a new BeginRange can follow an exception.
        /// </summary>
        private bool _initialized;
        private EmmcParameters _parms;
        private ISdApi _api;
        private bool enabled = true;

        public EmmcVerifyOperation(ISdApi api, EmmcParameters parameters)
        {
            _parms = parameters;
            _api = api;            
            enabled = true;
            _initialized = false;
        }

        // Interface properties

        #region Modifier(s)

        /// <summary>
        /// Gets true if can be disabled via selected packages.
        /// </summary>
        public bool Optional => true;

        /// <summary>
        /// Used for selecting by package.
        /// </summary>
        public bool Enabled
        {
            get => enabled;

            set => enabled = value;
        }

        #endregion

        #region Consumer interface

        /// <summary>
        /// Gets the description
        /// </summary>
        public string Name => "Verify";

        /// <summary>
        /// Gets if this operation modifies the device
        /// </summary>
        public bool ModifiesDevice => false;

        /// <summary>
        /// Gets the slice size for this consumer
        /// </summary>
        public long SliceSize => _parms.PageSize;

        /// <summary>
        /// To be called before every slice has been written to Write() in the IConsumeDataV3
        /// </summary>
        /// <param name="slice"> Information about the slice that will be written </param>
        public void BeginWrite(IMultiSlice slice)
        {

            // Slice size and page size are both PageSize here, so one slice is one page;
            // NumberOfSlices pages are verified from SliceOffset.
            SdApiResponse response = _api.BeginVerifyData(slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
            if (response.Fail)
            {
                // On failure the CRC engine is returned to NoCrc before throwing, so a later range
                // does not start with a half-loaded CRC register.
                _api.SetCrcLoadValue(0, DutCrcMode.NoCrc);

                // Clearing the flag lets the caller start a fresh range after this exception
                // instead of tripping the InvalidSequence check.
                _initialized = false;

                throw new ViperExceptions.ViperException(ErrorCodes.VerifyFailed, $"Page: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        /// <summary>
        /// To be called after every slice has been written to Output() in the IConsumeDataV3 interface
        /// </summary>
        /// <param name="slice"> Information about the slice that was written </param>
        public void EndWrite(IMultiSlice slice)
        {
            // The second argument is passed as zero; the busy timeout comes from the parameters.
            SdApiResponse response = _api.EndVerifyData(_parms.BusyTimeoutMs, 0);
            if (response.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.NoCrc);

                _initialized = false;

                throw new ViperExceptions.ViperException(ErrorCodes.VerifyFailed, $"Page: {slice.SliceOffset} - {response.ResponseString}");
            }
            
        }

        /// <summary>
        /// To be called before Output() in the IConsumeDataV3 interface. Sets the memory region and the starting slice index for the operation.         
        /// </summary>
        /// <param name="region">The memory region</param>
        /// <param name="startSliceIndex">The starting slice index associated with this range and memory region</param>
        /// <exception cref="ViperException">See ErrorCodes for what Exceptions may be thrown from this function.</exception>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // A second BeginRange without EndRange is rejected; the flag is cleared first so the
            // sequence can be restarted after the exception.
            if (_initialized) // redundant operation is spec'd as an error.
            {

                _initialized = false;

                throw new ViperExceptions.ViperException(ErrorCodes.InvalidSequence, $" VERIFY: BeginRange has already been called ");

            }

            _initialized = true;

            // The CRC register must be preloaded with zero before the read command, otherwise the
            // result compared in EndRange would include a stale seed.
            _api.SetCrcLoadValue(0u, DutCrcMode.PreloadCrc); //This will load the CRC register with zero that will be ready when a CRC check is ran

            // Byte addressing: for example startSliceIndex 4 with 512-byte slices gives offset
            // 2048. The cast to uint truncates offsets at or above 4 GiB.
            var memoryOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            //Need to see if it is High Capcity. If so then use sectors as the memory offset and not bytes
            if (_parms.SdHc)
            {
                //Write to hardware register to address the correct memory offset
                memoryOffset = (uint)(startSliceIndex);
            }

            // In simulation no read command is sent, but the CRC preload above still runs so
            // EndRange reads a defined register.
            if (!_parms.Simulate)
            {
                // Send a command to read multi blocks
                _api.SendCommand(EmmcCommand.ReadMultiBlock, memoryOffset, SdResponseType.None);
            }
        }

        /// <summary>
        /// To be called at the end of the write session which is demarcated by before this and calling BeginRange(). Receives the per-slice and per-range expected crc values
        /// which can be used for verification.
        /// </summary>
        /// <param name="rangeCrc">When called, this will contain the expected crc for each slice written in the session in the order the slices were written. The crc
        /// array received may be empty if no crc data was sent with the slices.</param>
        public void EndRange(int[] rangeCrc)
        {

            // EndRange is only valid after a matching BeginRange.
            if (!_initialized)
                throw new ViperExceptions.ViperException(ErrorCodes.InvalidSequence, " WRITE: EndRange call without BeginRange called previously ");

            _initialized = false;

            // The stop command is sent whether or not the slices succeeded, so the card leaves the
            // multi-block read state.
            if (!_parms.Simulate)
            {
                //We need Send a command to stop the verify command regardless of status
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.R2);
            }

            // The result register is read before the CRC mode is reset to NoCrc, since resetting
            // first could clear the value being compared.
            long dutCrcValue = _api.GetCrcResultRegisterValue();
            _api.SetCrcLoadValue(0u, DutCrcMode.NoCrc);

            //We have seen cases where PPMU (sometimes) is not detecting and capturing CRC from DUT. This doesn't mean that there
            // is no CRC present on DUT. hence we are ignoring those cases by checking if RangeCRC count is 0 or not.
            if (rangeCrc.Length > 0)
            {

                //Handle the scenario where the expected value is 0xFFFFFFFF which causes diff in VP type (int, uint, long)
                long crc32VectorValue = rangeCrc[0];
                // rangeCrc is int, so an expected 0xFFFFFFFF arrives as -1 and widens to a
                // negative long; masking to the low 32 bits gives 0xFFFFFFFF to match the unsigned
                // register value.
                crc32VectorValue &= 0xFFFFFFFF;
                // Only the first entry is compared, as the CRC of the whole range; an empty array
                // skips the check entirely.
                if (crc32VectorValue != dutCrcValue)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.VerifyFailed, $"CRC32 ERROR: Expected CRC32 value = 0x{crc32VectorValue:X8}, CRC32 value from chip: 0x{dutCrcValue:X8}");
                }
            }

        }

        /// <summary>
        /// Allows the library to validate the all parameters including timing parameters as well as any other spec required
        /// </summary>
        /// <param name="errors">The collection to accumulate the errors</param>
        /// <returns>Whether this library is valid or not</returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors) => false;

        /// <summary>
        /// Runs the /modules/basic/test script to test this module.
        /// </summary>
        /// <param name="errors">The collection to accumulate the errors</param>
        /// <returns>Returns true if the module passes the /modules/basic/test script; otherwise returns false.</returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors) => false;

        #endregion

        /// <summary>
        /// This function can be used for directly getting information from the operation.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg) => null;

        /// <summary>
        /// This function can be used for directly inputting the operation.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd) => null;
    }

    /// <summary>
    /// This class supports eMMC device models that return a response to the 
    /// read multi block command.
    /// </summary>
    [Serializable]
    public class EmmcVerifyOperationResponse1 : IConsumeDataV3
    {
        /// <summary>
        /// Logger for logging purposes
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Same range protocol as EmmcVerifyOperation: set in BeginRange, cleared in EndRange and
        /// on every failure path.
        /// </summary>
        private bool _initialized;
        private EmmcParameters _parms;
        private ISdApi _api;
        private bool enabled = true;

        public EmmcVerifyOperationResponse1(ISdApi api, EmmcParameters parameters)
        {
            _parms = parameters;
            _api = api;
            enabled = true;
            _initialized = false;
        }


        // Interface properties

        #region Modifier(s)

        /// <summary>
        /// Gets true if can be disabled via selected packages.
        /// </summary>
        public bool Optional => true;

        /// <summary>
        /// Used for selecting by package.
        /// </summary>
        public bool Enabled
        {
            get => enabled;

            set => enabled = value;
        }

        #endregion

        #region Consumer interface

        /// <summary>
        /// Gets the description
        /// </summary>
        public string Name => "Verify";

        /// <summary>
        /// Gets if this operation modifies the device
        /// </summary>
        public bool ModifiesDevice => false;

        /// <summary>
        /// Gets the slice size for this consumer
        /// </summary>
        public long SliceSize => _parms.PageSize;

        /// <summary>
        /// To be called before every slice has been written to Write() in the IConsumeDataV3
        /// </summary>
        /// <param name="slice"> Information about the slice that will be written </param>
        public void BeginWrite(IMultiSlice slice)
        {

            // One slice equals one page, as SliceSize returns PageSize.
            SdApiResponse response = _api.BeginVerifyData(slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
            if (response.Fail)
            {
                // Resetting the CRC mode before throwing keeps the next range from inheriting the
                // preload.
                _api.SetCrcLoadValue(0, DutCrcMode.NoCrc);

                _initialized = false;
                
                throw new ViperExceptions.ViperException(ErrorCodes.VerifyFailed,
                    $"Page: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        /// <summary>
        /// To be called after every slice has been written to Output() in the IConsumeDataV3 interface
        /// </summary>
        /// <param name="slice"> Information about the slice that was written </param>
        public void EndWrite(IMultiSlice slice)
        {
            // Zero is passed as the second argument, as in EmmcVerifyOperation.
            SdApiResponse response = _api.EndVerifyData(_parms.BusyTimeoutMs, 0);
            if (response.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.NoCrc);

                _initialized = false;

                throw new ViperExceptions.ViperException(ErrorCodes.VerifyFailed, $"Page: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        /// <summary>
        /// To be called before Output() in the IConsumeDataV3 interface. Sets the memory region and the starting slice index for the operation.
        /// </summary>
        /// <param name="region">The memory region</param>
        /// <param name="startSliceIndex">The starting slice index associated with this range and memory region</param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {

            // Repeated BeginRange is an InvalidSequence error; clearing the flag lets a retry
            // begin cleanly.
            if (_initialized) // redundant operation is spec'd as an error.
            {

                _initialized = false;

                throw new ViperExceptions.ViperException(ErrorCodes.InvalidSequence, $" VERIFY: BeginRange has already been called ");

            }

            _initialized = true;

            // Preload zero before the read command starts so the CRC covers only this range's
            // data.
            _api.SetCrcLoadValue(0u, DutCrcMode.PreloadCrc); //This will load the CRC register with zero that will be ready when a CRC check is ran

            // Byte offset unless SdHc, where the start slice index is used directly as a sector
            // address, e.g. index 4 stays 4 rather than 2048.
            var memoryOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            //Need to see if it is High Capcity. If so then use sectors as the memory offset and not bytes
            if (_parms.SdHc)
            {
                //Write to hardware register to address the correct memory offset
                memoryOffset = (uint)(startSliceIndex);
            }

            // Send a command to read multi blocks
            // Unlike EmmcVerifyOperation this always sends the read, even when Simulate is set,
            // and asks for an R1 response so its status can be checked.
            SdApiResponse response = _api.SendCommand(EmmcCommand.ReadMultiBlock, memoryOffset, SdResponseType.R1);
            // Bit 0x80 of ResponseData[3] is treated as ADDRESS_OUT_OF_RANGE; on that the CRC mode
            // is reset and the range is abandoned.
            if ((response.ResponseData[3] & 0x80) == 0x80)
            {
                _api.SetCrcLoadValue(0x00, DutCrcMode.NoCrc);

                _initialized = false;

                throw new ViperExceptions.ViperException(ErrorCodes.VerifyFailed, $"Page: {memoryOffset} - ADDRESS_OUT_OF_RANGE");
            }
        }

        /// <summary>
        /// To be called at the end of the write session which is demarcated by before this and calling BeginRange(). Receives the per-slice and per-range expected crc values
        /// which can be used for verification.
        /// </summary>
        /// <param name="rangeCrc">When called, this will contain the expected crc for each slice written in the session in the order the slices were written. The crc
        /// array received may be empty if no crc data was sent with the slices.</param>
        public void EndRange(int[] rangeCrc)
        {

            if (!_initialized)
                throw new ViperExceptions.ViperException(ErrorCodes.InvalidSequence, " WRITE: EndRange call without BeginRange called previously ");

            _initialized = false;

            // Stop then status are sent unconditionally; the status read follows the stop so the
            // card's state after the transfer is queried.
            _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.R2);
            _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);

            // Read the CRC result before switching the engine back to NoCrc.
            long dutCrcReg = _api.GetCrcResultRegisterValue();
            _api.SetCrcLoadValue(0u, DutCrcMode.NoCrc);

            //We have seen cases where PPMU (sometimes) is not detecting and capturing CRC from DUT. This doesn't mean that there
            // is no CRC present on DUT. hence we are ignoring those cases by checking if RangeCRC count is 0 or not.
            if (rangeCrc.Length > 0)
            {

                //Handle the scenario where the expected value is 0xFFFFFFFF which causes diff in VP type (int, uint, long)
                long crc32VectorValue = rangeCrc[0];
                // Mask the sign-extended int so an expected 0xFFFFFFFF (-1 as int) compares equal
                // to the unsigned register value.
                crc32VectorValue &= 0xFFFFFFFF;
                if (crc32VectorValue != dutCrcReg)
                {                    
                    throw new ViperExceptions.ViperException(ErrorCodes.VerifyFailed, $"CRC32 ERROR: Expected CRC32 value = 0x{crc32VectorValue:X8}, CRC32 value from chip: 0x{dutCrcReg:X8}");
                }
            }
            else
            {
                // No expected value: log the CRC32 result register value.
                Logger.Info("DUT{0} - EndRange - Verify: No Expected CRC32 value, CRC32 value from chip: 0x{1:X8}", _parms.DutId, dutCrcReg);
            }

        }

        /// <summary>
        /// Allows the library to validate the all parameters including timing parameters as well as any other spec required
        /// </summary>
        /// <param name="errors">The collection to accumulate the errors</param>
        /// <returns>Whether this library is valid or not</returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors) => false;

        /// <summary>
        /// Runs the /modules/basic/test script to test this module.
        /// </summary>
        /// <param name="errors">The collection to accumulate the errors</param>
        /// <returns>Returns true if the module passes the /modules/basic/test script; otherwise returns false.</returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors) => false;

        #endregion

        /// <summary>
        /// This function can be used for directly getting information from the operation.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg) => null;

        /// <summary>
        /// This function can be used for directly inputting the operation.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd) => null;
    }
}
