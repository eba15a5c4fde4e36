using System;

namespace Sd
{
    /// <summary>
    /// Store the SD Card parameters derived from OCR and/or during the device initialization.
    /// </summary>
    [Serializable()]
    public class SdParameters
    {
        // Keep this in sync with the BasicApi memory parameters.  See UpdateSdParameters
        // in TestParameters.cs.
        public SdParameters()
        {
            // Timing defaults are in clocks; the timeouts below are milliseconds. These values
            // must match the memory parameters mentioned above.
            CommandResponseClocks = 64;
            ClockDelay = 250;
            DataWidth = SdPhy.SdDataWidth.d08Bit;
            // Zero size means the card has not been read yet; it is filled in from the CSD during
            // initialization.
            SizeInPages = 0;
            PageSize = 512;
            Rca = 0;
            SdHc = false;
            Sd20 = false;
            IoVoltage = SdPhy.SdVoltage.s31to33;
            BusyTimeoutMs = 500; // Per Sd spec is 250
            InitTimeoutMs = 3 * 1000;

            //eMMC Addition
            DataMode = 0;
            ClockSpeed = 0;

            Simulate = false;
            IsHsType = false;
            IsSdCard = true;

            MfgId = 0x00;
            // Placeholder ID pattern used until a real chip ID is read; this array is 16 bytes
            // long.
            ChipId = new byte[] { 0xde, 0xad, 0xc0, 0xde, 0xde, 0xad, 0xc0, 0xde, 0xde, 0xad, 0xc0, 0xde, 0xde, 0xad, 0xc0, 0xde };
            ChipErase = false;
            NumUserPages = 0;

            EraseTimeoutMs = 20000;   // Default microSdCard job timeout

            DutId = 0x00;  //  Jobs are changing the Port expanders during init which disrupts other Duts

            JobType = CsdJobOperation.DefaultReadLfmSelection;

            // Ocr is allocated as 4 zero bytes, while Cid, Csd and Scr stay null until set, so
            // those need a null check before use.
            Ocr = new byte[4];
        }

        #region Properties

        /// <summary>
        /// The number of Clocks the Host uses to arrange for a response.
        /// </summary>
        public int CommandResponseClocks { get; set; }
        /// <summary>
        /// The delay in Clocks between a response and the next command
        /// </summary>
        public int ClockDelay { get; set; }
        /// <summary>
        /// The SD Card size in pages.
        /// </summary>
        public long SizeInPages { get; set; }
        /// <summary>
        /// The page size from the CSD.
        /// </summary>
        public long PageSize { get; set; }
        /// <summary>
        /// The maximum time in Ms to wait for command response BUSY to be released.
        /// If ==0, ignore.
        /// </summary>
        public long BusyTimeoutMs { get; set; }

        /// <summary>
        /// @param IsSdHc "1"=Yes. CCS Bit in OCR.
        /// </summary>
        public bool SdHc { get; set; }
        /// <summary>
        /// @param CcsValue "True"=Yes, indicates 2.0 device.
        /// </summary>
        public bool Sd20 { get; set; }
        /// <summary>
        /// The maximum time in Ms to wait for the SDC initialization to complete.
        /// </summary>
        public long InitTimeoutMs { get; set; }
 
        /// <summary>
        /// The device CID Register from CMD2.
        /// </summary>
        public byte[] Cid { get; set; }
        /// <summary>
        /// The device CSD Register from CMD9.
        /// </summary>
        public byte[] Csd { get; set; }
        /// <summary>
        /// The device Ocr Register
        /// </summary>
        public byte[] Ocr { get; set; }
        /// <summary>
        /// The device Scr Register.
        /// </summary>
        public byte[] Scr { get; set; }

        /// <summary>
        /// The SD Card RCA from CMD3.
        /// </summary>
        public uint Rca { get; set; }

        public SdPhy.SdDataMode DataMode { get; set; }
        public SdPhy.SdClock ClockSpeed { get; set; }
        public SdPhy.SdClock MmcClockSpeed { get; set; }
        public SdPhy.SdDataWidth DataWidth { get; set; }
        public SdPhy.SdVoltage IoVoltage { get; set; }
        public bool Simulate {get; set;}
        public bool IsHsType { get; set; }  // "B" type cards
        public bool IsSdCard { get; set; }  // false for iNand
        public byte MfgId { get; set; }
        public byte[] ChipId { get; set; }
        public bool ChipErase { get; set; }
        public long NumUserPages { get; set; } // Unused Flash from failed blocks.
        public long EraseTimeoutMs { get; set; }
        public int DutId { get; set; }
        public CsdJobOperation JobType { get; set; }
        #endregion

        #region Public Methods

        /// <summary>
        /// Get the error code value from the response.
        /// </summary>
        /// <param name="resp">the response</param>
        /// <returns>the error code value</returns>
        public uint GetErrorCodeValue(SdPhy.SdResponse resp)
        {
            // The four response bytes arrive least significant first, so byte 0 lands in bits 7-0
            // and byte 3 in bits 31-24; bytes {0x00,0x09,0x00,0x80} give 0x80000900.
            uint value = (uint)resp.ResponseData[0];
            value += ((uint)resp.ResponseData[1]) << 8;
            value += ((uint)resp.ResponseData[2]) << 16;
            value += ((uint)resp.ResponseData[3]) << 24;
            return value;
        }

        /// <summary>
        /// Get the Error Code string from the response.
        /// </summary>
        /// <param name="resp">the response</param>
        /// <returns>the error code string</returns>
        public string GetErrorCodeString(SdPhy.SdResponse resp)
        {
            // R1 status code is a 32-bit big endian, but is tranmitted in a byte array that is little endian, so need to
            // decode it carefully.
            var sb = new System.Text.StringBuilder();
            sb.Append(" Error: ");
            // Byte 3 holds status bits 31-24 and byte 1 holds bits 15-8, so 0x80 in byte 3 is bit
            // 31 and 0x20 in byte 1 is bit 13. Only these five bits are named; other set bits add
            // nothing to the string.
            if ((resp.ResponseData[3] & 0x80) == 0x80) sb.Append("OUT_OF_RANGE, ");
            if ((resp.ResponseData[3] & 0x40) == 0x40) sb.Append("ADDRESS_ERROR, ");
            if ((resp.ResponseData[1] & 0x80) == 0x80) sb.Append("WP_ERASE_SKIP, ");
            if ((resp.ResponseData[1] & 0x40) == 0x40) sb.Append("CARD_ECC_DIS, ");
            if ((resp.ResponseData[1] & 0x20) == 0x20) sb.Append("ERASE_RESET, ");

            // With none of the five bits set, only " Error: " is returned, so callers always get a
            // non-empty prefix.
            return sb.ToString();
        }

        /// <summary>
        /// Get the Current State string value from the response.
        /// </summary>
        /// <param name="resp">the response</param>
        /// <returns>the Current State string value</returns>
        public string GetCurrentStateString(SdPhy.SdResponse resp)
        {
            var sb = new System.Text.StringBuilder();
            uint value = GetErrorCodeValue(resp);
            // Current state is bits 12-9 of the status word; 0x00000900 shifts to 4 and reads as
            // Tran. Values 11 to 15 fall to the reserved branch.
            value = ((value >> 9) & 0xF); // Shifting Current State out of result.
            sb.Append("\'Current State = ");
            switch (value)
            {
                case 0: sb.Append(" ??? \'"); break;
                case 1: sb.Append("Ready\'"); break;
                case 2: sb.Append("Ident\'"); break;
                case 3: sb.Append("Stby\'"); break;
                case 4: sb.Append("Tran\'"); break;
                case 5: sb.Append("Data\'"); break;
                case 6: sb.Append("Rcv\'"); break;
                case 7: sb.Append("Prg\'"); break;
                case 8: sb.Append("Dis\'"); break;
                case 9: sb.Append("Btst\'"); break;
                case 10: sb.Append("Slp\'"); break;
                default: sb.Append("reserved"); break;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Get the status of the DUT.
        /// </summary>
        /// <param name="api">the api</param>
        public void GetStatus(SdPhy.ISdApi api)
        {
            // CMD13 is addressed by Rca, so this only reaches the intended card after Rca holds
            // the value assigned by CMD3; it logs the word and does not throw.
            SdPhy.SdResponse resp = api.SendCommand(SdCommand.SendStatus, Rca, SdPhy.SdResponseType.Type1, false);
            Logger.Info("   CMD13 Status = 0x{0:X8}", GetErrorCodeValue(resp));
        }

        /// <summary>
        /// Write CMD33 to set the end of the range to erase.
        /// </summary>
        /// <param name="api">the api</param>
        /// <param name="endEraseGroup">the address of the end of the range</param>
        public void WriteCmd33EndEraseBlk(SdPhy.ISdApi api, uint endEraseGroup)
        {
            SdPhy.SdResponse resp = api.SendCommand(SdCommand.CMD33_EraseWrBlkEnd, endEraseGroup, SdPhy.SdResponseType.Type1, false);
            // The mask 0xFAD80000 covers status bits 31-27, 25, 23, 22, 20 and 19; any of them
            // set, or a non-zero host Status, fails the call. The state field and lower bits are
            // not checked.
            if ( ((GetErrorCodeValue(resp) & 0xFAD80000) != 0x00000000) || resp.Status != 0x00000000)
            {
                Logger.Info("  CMD33 @ 0x{0:X8} - Stat (31-0): {1:X8} - {2} ", endEraseGroup, GetErrorCodeValue(resp), GetErrorCodeString(resp));
                // The CMD13 readback is logged before the throw so the card state at failure is in
                // the log.
                GetStatus(api);
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.DataError, string.Format(" Error CMD 33 - Error Code: 0x{0:X8} - {1} ", GetErrorCodeValue(resp), GetErrorCodeString(resp)));
            }
        }
        /// <summary>
        /// Write CMD32 to set the start of the range to erase.
        /// </summary>
        /// <param name="api">the api</param>
        /// <param name="startEraseGroup">the address of the start of the range</param>
        public void WriteCmd32StartEraseBlk(SdPhy.ISdApi api, uint startEraseGroup)
        {
            // Start must be sent before the matching end command and both before CMD38; each
            // throws on a failed response, so a failed start leaves no range set and CMD38 must
            // not follow.
            SdPhy.SdResponse resp = api.SendCommand(SdCommand.CMD32_EraseWrBlkStart, startEraseGroup, SdPhy.SdResponseType.Type1, false);
            if (((GetErrorCodeValue(resp) & 0xFAD80000) != 0x00000000) || resp.Status != 0x00000000)
            {
                Logger.Info("  CMD32 @ 0x{0:X8} - Stat (31-0): {1:X8} - {2} ", startEraseGroup, GetErrorCodeValue(resp), GetErrorCodeString(resp));
                GetStatus(api);
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.DataError, string.Format(" Error CMD 32 - Error Code: 0x{0:X8} - {1} ", GetErrorCodeValue(resp), GetErrorCodeString(resp)));
            }
        }
        /// <summary>
        /// Write CMD35 to set the start of the range to erase.
        /// </summary>
        /// <param name="api">the api</param>
        /// <param name="startEraseGroup">the address of the start of the range</param>
        public void WriteCmd35StartEraseBlk(SdPhy.ISdApi api, uint startEraseGroup)
        {
            // CMD35 and CMD36 are the group-range pair for MMC, while CMD32 and CMD33 are used for
            // SD cards; both pairs share the same status check.
            SdPhy.SdResponse resp = api.SendCommand(SdCommand.CMD35_EraseGroupStart, startEraseGroup, SdPhy.SdResponseType.Type1, false);
            if (((GetErrorCodeValue(resp) & 0xFAD80000) != 0x00000000) || resp.Status != 0x00000000)
            {
                Logger.Info("  CMD35 @ 0x{0:X8} - Stat (31-0): {1:X8} - {2} ", startEraseGroup, GetErrorCodeValue(resp), GetErrorCodeString(resp));
                GetStatus(api);
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.DataError, string.Format(" Error CMD 35 - Error Code: 0x{0:X8} - {1} ", GetErrorCodeValue(resp), GetErrorCodeString(resp)));
            }
        }
        /// <summary>
        /// Write CMD36 to set the end of the range to erase.
        /// </summary>
        /// <param name="api">the api</param>
        /// <param name="endEraseGroup">the address of the end of the range</param>
        public void WriteCmd36EndEraseBlk(SdPhy.ISdApi api, uint endEraseGroup)
        {
            SdPhy.SdResponse resp = api.SendCommand(SdCommand.CMD36_EraseGroupEnd, endEraseGroup, SdPhy.SdResponseType.Type1, false);
            if (((GetErrorCodeValue(resp) & 0xFAD80000) != 0x00000000) || resp.Status != 0x00000000)
            {
                Logger.Info("  CMD36 @ 0x{0:X8} - Stat (31-0): {1:X8} - {2} ", endEraseGroup, GetErrorCodeValue(resp), GetErrorCodeString(resp));
                GetStatus(api);
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.DataError, string.Format(" Error CMD 36 - Error Code: 0x{0:X8} - {1} ", GetErrorCodeValue(resp), GetErrorCodeString(resp)));
            }
        }
        /// <summary>
        /// Write CMD38 to erase the range that is selected.
        /// </summary>
        /// <param name="api">the api</param>
        /// <param name="argument">erase argument</param>
        public void WriteCmd38Erase(SdPhy.ISdApi api, uint argument)
        {
            // CMD38 uses an R1b response with the final flag set, so the call waits for busy,
            // which can take much longer than the other commands; EraseTimeoutMs is the setting
            // for that wait.
            SdPhy.SdResponse resp = api.SendCommand(SdCommand.CMD38_Erase, argument, SdPhy.SdResponseType.Type1b, true);
            // The mask 0x02D88000 differs from the range commands: it includes bit 15 and leaves
            // out bits 31-27 and 20, so out-of-range and address errors alone do not fail the
            // erase.
            if (((GetErrorCodeValue(resp) & 0x02D88000) != 0x00000000) || resp.Status != 0x00000000)
            {
                Logger.Info("  CMD38 - arg = 0x{0:X8} - Stat (31-0): {1:X8} - {2} ", argument, GetErrorCodeValue(resp), GetErrorCodeString(resp));
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.DataError, string.Format(" Error CMD 38 - Error Code: 0x{0:X8} - {1} ", GetErrorCodeValue(resp), GetErrorCodeString(resp)));
            }
        }
        /// <summary>
        /// Write the contents of a buffer to the host log file.
        /// </summary>
        /// <param name="startText">the text to be include at the beginning of the log file.</param>
        /// <param name="buffer">the buffer to be logged</param>
        /// <param name="logHeader">if true, start a new log line for the header</param>
        public void WriteBufferToLogFile(string startText, byte[] buffer, bool logHeader = true)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(startText);

            // When logHeader is false, startText stays in the builder and prefixes the first hex
            // line instead of taking its own line.
            if (logHeader)
            {
                Logger.Info(sb.ToString());
                sb.Clear();
            }

            int lineindex = 0;
            if (buffer != null)
            {
                foreach (byte b in buffer)
                {
                    sb.Append(String.Format("{0:X2} ", b));
                    lineindex++;
                    // Each logged line holds 64 bytes as "XX " text; a 512-byte page gives exactly
                    // 8 lines and no remainder.
                    if (lineindex == 64)
                    {
                        Logger.Info(sb.ToString());
                        sb.Clear();
                        lineindex = 0;
                    }
                }
            }
            // A null or empty buffer leaves lineindex at 0, so no trailing line is written;
            // startText then only appears if logHeader is true.
            if (lineindex != 0) Logger.Info(sb.ToString());
        }

        #endregion

        // Informational Only
        public void WriteToLog(string text)
        {
            Logger.Info("DUT{0} - {1}", DutId, text);
        }
        #region Private Fields
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
        #endregion
    }
}
