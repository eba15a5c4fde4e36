namespace eMMC
{
    using System;
    using AlgoFoundation;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using SdPhy;

    /// <summary>
    /// Consumer that programs slices with SetBlockCount followed by a multi-block write, and checks
    /// the CRC computed over the written data at the end of the range. The write timeout may be
    /// raised for the range and is restored to DefaultWriteTimeoutMs on every exit path shown.
    /// </summary>
    [Serializable]
    public class EmmcWriteOperation : IConsumeDataV3
    {
        /// <summary>
        /// Logger for logging purposes
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Baseline write timeout; whenever BusyTimeoutMs differs, the hardware timeout is changed
        /// for the range and put back to this value.
        /// </summary>
        private const long DefaultWriteTimeoutMs = 2000;

        private bool initialized;
        private VhdlSdApi api;
        private EmmcParameters parms;
        /// <summary>
        /// Zero means use BusyTimeoutMs when waiting for not-busy in EndRange.
        /// </summary>
        private int _timeout;
        private bool enabled = true;

        public EmmcWriteOperation(VhdlSdApi api, EmmcParameters parameters, int timeout = 0)
        {
            parms = parameters;
            this.api = api;
            enabled = true;
            initialized = false;
            _timeout = timeout;
        }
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
        public string Name => "Program";

        /// <summary>
        /// Gets if this operation modifies the device
        /// </summary>
        public bool ModifiesDevice => true;

        /// <summary>
        /// Gets the slice size for this consumer
        /// </summary>
        public long SliceSize => parms.PageSize;

        /// <summary>
        /// To be called before every slice has been written to Write() in the IConsumeDataV3
        /// </summary>
        /// <param name="slice"> Information about the slice that will be written </param>
        public void BeginWrite(IMultiSlice slice)
        {
            //This will write the memory offset to the page address register.
            var memoryOffset = (uint)slice.SliceOffset;

            //Send the CMD23 with block count (number of slices)            
            api.SendCommand(EmmcCommand.SetBlockCount, (uint)slice.NumberOfSlices, SdResponseType.R1);

            /////Send the write multi block command///
            SdApiResponse writeStatusResp = api.SendCommand(EmmcCommand.WriteMultBlock, memoryOffset, SdResponseType.R1);
            // Bit 0x80 of ResponseData[3] is treated as ADDRESS_OUT_OF_RANGE from the write
            // command's R1 response.
            if ((writeStatusResp.ResponseData[3] & 0x80) == 0x80)
            {
                // Put the write timeout back before throwing, since BeginRange may have changed it
                // and EndRange will not run on this path.
                if (parms.BusyTimeoutMs != DefaultWriteTimeoutMs)
                {
                    api.SetWriteTimeOut(DefaultWriteTimeoutMs, "Reset WriteTimeOut");
                }

                api.SetCrcLoadValue(0x00, DutCrcMode.NoCrc);

                initialized = false;

                throw new ViperExceptions.ViperException(ErrorCodes.ProgramFailed, $"Page: {memoryOffset} - ADDRESS_OUT_OF_RANGE");
            }

            //Send the write data API call
            SdApiResponse response = api.BeginWriteData(slice.NumberOfSlices, parms.PageSize);
            // Same cleanup as the address error: timeout restored, CRC mode cleared, range flag
            // dropped so a new range can start.
            if (response.Fail)
            {
                if (parms.BusyTimeoutMs != DefaultWriteTimeoutMs)
                {
                    api.SetWriteTimeOut(DefaultWriteTimeoutMs, "Reset WriteTimeOut");
                }              

                api.SetCrcLoadValue(0x00, DutCrcMode.NoCrc);

                initialized = false;

                throw new ViperExceptions.ViperException(ErrorCodes.ProgramFailed, $"Page: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        /// <summary>
        /// To be called after every slice has been written to Output() in the IConsumeDataV3 interface
        /// </summary>
        /// <param name="slice"> Information about the slice that was written </param>
        public void EndWrite(IMultiSlice slice)
        {
            // Waits up to BusyTimeoutMs for the data transfer to finish.
            SdApiResponse response = api.EndWriteData(parms.BusyTimeoutMs);
            if (response.Fail)
            {
                // Restore the default timeout so a failed write does not leave the longer range
                // timeout in force.
                if (parms.BusyTimeoutMs != DefaultWriteTimeoutMs)
                {
                    api.SetWriteTimeOut(DefaultWriteTimeoutMs, "Reset WriteTimeOut");
                }

                api.SetCrcLoadValue(0x00, DutCrcMode.NoCrc);

                initialized = false;

                throw new ViperExceptions.ViperException(ErrorCodes.ProgramFailed, $"Page: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        /// <summary>
        /// To be called before Output() in the IConsumeDataV3 interface. Sets the memory region and the starting slice index for the operation.
        /// </summary>
        /// <param name="region">The memory region</param>
        /// <param name="startSliceIndex">The starting slice index associated with this range and memory region</param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        { 
            // Unlike the verify consumers' comment, this is a write guard: a BeginRange during an
            // active range is rejected and the flag is reset.
            if (initialized) // This should trip if the routine is called during an active programming operation.
            { 
                initialized = false;

                throw new ViperExceptions.ViperException(ErrorCodes.InvalidSequence, $" WRITE: BeginRange has already been called ");
            }

            initialized = true;

            // CalcCrc mode accumulates the CRC over the data sent, starting from zero, for the
            // comparison in EndRange.
            api.SetCrcLoadValue(0u, DutCrcMode.CalcCrc);

            if (!parms.Simulate)
            {
                //Clear that the card is not in ready state in Test Hub
                api.SendCommand(EmmcCommand.Cmd13SendStatus, parms.Rca, SdResponseType.R1);

                // The timeout is only written when it differs from the default, matching the
                // restore checks on each exit path.
                if (parms.BusyTimeoutMs != DefaultWriteTimeoutMs)
                {
                    api.SetWriteTimeOut(parms.BusyTimeoutMs, "Set new TimeWriteOut");
                }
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

            if (!initialized)

                throw new ViperExceptions.ViperException(ErrorCodes.InvalidSequence, " WRITE: EndRange call without BeginRange called previously ");

            initialized = false;

            // In simulation no stop, busy wait or timeout reset is done; the CRC is still read and
            // compared.
            if (!parms.Simulate)
            {
                // Default command leaves data bus dangling high after transfer so do not switch control to SD_CLK.
                api.SendCommand(EmmcCommand.Cmd12StopTrans, parms.Rca, SdResponseType.R2, true);

                // Wait until the card is no longer busy finishing the programming before continuing.
                // A true return from WaitForCardNotBusy is treated as a timeout.
                bool timedOut = api.WaitForCardNotBusy(_timeout == 0 ? parms.BusyTimeoutMs : _timeout);

                // Restore the default write timeout after the card has finished programming, or timed out.
                if (parms.BusyTimeoutMs != DefaultWriteTimeoutMs)
                {
                    api.SetWriteTimeOut(DefaultWriteTimeoutMs, "Reset WriteTimeOut");
                }

                if (timedOut)
                {
                    api.SetCrcLoadValue(0u, DutCrcMode.NoCrc);
                    throw new ViperExceptions.ViperException(ErrorCodes.Timeout, $"DUT{parms.DutId}: CMD12 - Time out error.");
                }
            }

            // Read the CRC result before resetting the engine to NoCrc.
            long dutCrcValue = api.GetCrcResultRegisterValue();
            api.SetCrcLoadValue(0u, DutCrcMode.NoCrc);

            //We have seen cases where PPMU (sometimes) is not detecting and capturing CRC
            // from DUT. This doesn't mean that there is no CRC present on DUT. 
            // Hence we are ignoring those cases by checking if RangeCRC count is 0 or not.
            if (rangeCrc.Length > 0)
            {
                //Handle the scenario where the expected value is 0xFFFFFFFF which causes 
                //diff in VP type (int, uint, long)
                long crc32VectorValue = rangeCrc[0];
                // Mask to 32 bits so an expected 0xFFFFFFFF held as int -1 matches the unsigned
                // register value.
                crc32VectorValue &= 0xFFFFFFFF;

                if (crc32VectorValue != dutCrcValue)
                {                   
                    throw new ViperExceptions.ViperException(ErrorCodes.ProgramFailed, $"DUT{parms.DutId} - Write EndRange -CRC32 ERROR: Expected CRC32 value = 0x{crc32VectorValue:X8}, CRC32 value from chip: 0x{dutCrcValue:X8}");
                }
            }
            else
            {
                // No expected value: log the CRC32 result register value.
                Logger.Info("DUT{0} - EndRange: Write to Chip No Expected CRC32 value, CRC32 value from chip: 0x{1:X8}", parms.DutId, dutCrcValue);                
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
    /// This class allows the eMMC to be written in Normal Mode, switching to the normal
    /// clock speed for the range and restoring the configured clock speed afterwards.
    /// </summary>
    [Serializable]
    public class EmmcWriteOperationNoTurboBoost : IConsumeDataV3
    {
        /// <summary>
        /// Logger for logging purposes
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set between BeginRange and EndRange. Unlike EmmcWriteOperation, the BeginRange guard
        /// throws without clearing it.
        /// </summary>
        private bool initialized;
        private VhdlSdApi api;
        private EmmcParameters parms;
        private bool enabled = true;

        public EmmcWriteOperationNoTurboBoost(VhdlSdApi api, EmmcParameters parameters)
        {
            parms = parameters;
            this.api = api;
            enabled = true;
            initialized = false;
        }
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
        public string Name => "Program";

        /// <summary>
        /// Gets if this operation modifies the device
        /// </summary>
        public bool ModifiesDevice => true;

        /// <summary>
        /// Gets the slice size for this consumer
        /// </summary>
        public long SliceSize => parms.PageSize;

        /// <summary>
        /// To be called before every slice has been written to Write() in the IConsumeDataV3
        /// </summary>
        /// <param name="slice"> Information about the slice that will be written </param>
        public void BeginWrite(IMultiSlice slice)
        {
            //This will write the memory offset to the page address register.
            var memoryOffset = (uint)slice.SliceOffset;

            //send CMD23
            api.SendCommand(EmmcCommand.SetBlockCount, (uint)slice.NumberOfSlices, SdResponseType.R1);

            /////Send the write multi block command///
            SdApiResponse writeStatusResp = api.SendCommand(EmmcCommand.WriteMultBlock, memoryOffset, SdResponseType.R1);
            // Bit 0x80 of ResponseData[3] is handled as ADDRESS_OUT_OF_RANGE; no timeout is
            // changed by this class, so only CRC mode and the flag are reset.
            if ((writeStatusResp.ResponseData[3] & 0x80) == 0x80)
            {
                api.SetCrcLoadValue(0x00, DutCrcMode.NoCrc);

                initialized = false;
                api.ClockSpeed = parms.ClockSpeed;

                throw new ViperExceptions.ViperException(ErrorCodes.ProgramFailed, $"Page: {memoryOffset} - ADDRESS_OUT_OF_RANGE");
            }

            //Send the write data API call
            SdApiResponse response = api.BeginWriteData(slice.NumberOfSlices, parms.PageSize);
            if (response.Fail)
            {
                api.SetCrcLoadValue(0x00, DutCrcMode.NoCrc);

                initialized = false;
                api.ClockSpeed = parms.ClockSpeed;

                throw new ViperExceptions.ViperException(ErrorCodes.ProgramFailed, $"Page: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        /// <summary>
        /// To be called after every slice has been written to Output() in the IConsumeDataV3 interface
        /// </summary>
        /// <param name="slice"> Information about the slice that was written </param>
        public void EndWrite(IMultiSlice slice)
        {
            // Waits up to BusyTimeoutMs for the data transfer to finish.
            SdApiResponse response = api.EndWriteData(parms.BusyTimeoutMs);
            if (response.Fail)
            {
                api.SetCrcLoadValue(0x00, DutCrcMode.NoCrc);

                initialized = false;
                api.ClockSpeed = parms.ClockSpeed;

                throw new ViperExceptions.ViperException(ErrorCodes.ProgramFailed, $"Page: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        /// <summary>
        /// To be called before Output() in the IConsumeDataV3 interface. Sets the memory region and the starting slice index for the operation.
        /// </summary>
        /// <param name="region">The memory region</param>
        /// <param name="startSliceIndex">The starting slice index associated with this range and memory region</param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            if (initialized)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.InvalidSequence, $" WRITE: BeginRange has already been called ");
            }

            initialized = true;

            // The clock is set before programming starts and is restored in EndRange, or on the
            // failure that ends the range early.
            api.ClockSpeed = SdClock.NORMALCLOCK; //This will set the clock speed to normal for Non-Trubo Boost mode operation
            api.SetCrcLoadValue(0u, DutCrcMode.CalcCrc);

            if (!parms.Simulate)
            {
                //Clear that the card is not in ready state in Test Hub
                api.SendCommand(EmmcCommand.Cmd13SendStatus, parms.Rca, SdResponseType.R1);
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

            if (!initialized)

                throw new ViperExceptions.ViperException(ErrorCodes.InvalidSequence, " WRITE: EndRange call without BeginRange called previously ");
            initialized = false;

            // Plain stop command, without the extra argument that EmmcWriteOperation passes, and
            // with no busy wait.
            if (!parms.Simulate)
            {
                api.SendCommand(EmmcCommand.Cmd12StopTrans, parms.Rca, SdResponseType.R2);
            }
            api.ClockSpeed = parms.ClockSpeed; //Set back to Tubo Boost Mode       

            long dutCrcValue = api.GetCrcResultRegisterValue();

            api.SetCrcLoadValue(0u, DutCrcMode.NoCrc);

            //We have seen cases where PPMU (sometimes) is not detecting and capturing CRC
            // from DUT. This doesn't mean that there is no CRC present on DUT. 
            // Hence we are ignoring those cases by checking if RangeCRC count is 0 or not.
            if (rangeCrc.Length > 0)
            {
                //Handle the scenario where the expected value is 0xFFFFFFFF which causes 
                //diff in VP type (int, uint, long)
                long crc32VectorValue = rangeCrc[0];
                // Mask the sign-extended int so an expected 0xFFFFFFFF matches the unsigned CRC
                // register.
                crc32VectorValue &= 0xFFFFFFFF;

                if (crc32VectorValue != dutCrcValue)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.ProgramFailed, $"DUT{parms.DutId} - Write EndRange -CRC32 ERROR: Expected CRC32 value = 0x{crc32VectorValue:X8}, CRC32 value from chip: 0x{dutCrcValue:X8}");
                }
            }
            else
            {
                // No expected value: log the CRC32 result register value.
                Logger.Info("DUT{0} - EndRange: Write to Chip No Expected CRC32 value, CRC32 value from chip: 0x{1:X8}", parms.DutId, dutCrcValue);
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
