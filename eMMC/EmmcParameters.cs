using DataIO.Viper.DriverInterface;
using SdPhy;
using System;
using System.Text;
using AlgoFoundation;
using DataIO.Logger;

namespace eMMC
{
    /// <summary>
    /// A serializable object containing the eMMC parameter set. This set is set by the host software.
    /// </summary>
    [Serializable]
    public class EmmcParameters 
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Number of clocks that command/response verification happens in
        /// </summary>
        public int CommandResponseClocks { get; set; }

        /// <summary>
        /// Delay in microsec  to insert between command/response/data
        /// </summary>
        public int ClockDelay { get; set; }

        /// <summary>
        /// Size of the device in pages
        /// </summary>
        public long SizeInPages { get; set; }
        
        /// <summary>
        /// Defined for convenience - configured for the size of the flash page
        /// </summary>
        public long PageSize { get; set; }

        /// <summary>
        /// Time out in milliseconds to wait for Initialize command
        /// </summary>
        public long BusyTimeoutMs { get; set; }


        /// <summary>
        /// Card is SDHC type with block addressing - as opposed to SD type, which uses byte addressing
        /// </summary>
        public bool SdHc { get; set; }

        /// <summary>
        /// Card is SD Type 2 or later. False if SD Type 1. On SD Type 2 cards, the SDHC entry will be a function of the OCR and not this value.
        /// </summary>
        public bool Sd20 { get; set; }

        /// <summary>
        /// Time to wait for the device to initialize in msec
        /// </summary>
        public long InitTimeoutMs { get; set; }

        /// <summary>
        /// A 16-byte array holding chip identification information - only supports SD and eMMC devices currently.
        /// </summary>
        public byte[] Cid { get; set; }

        /// <summary>
        /// 32-bit field holding the card relative address
        /// </summary>
        public uint Rca { get; set; }

        /// <summary>
        /// Data transfer mode
        /// </summary>
        public SdDataMode DataMode { get; set; }

        /// <summary>
        /// Bus clock speed
        /// </summary>
        public SdClock ClockSpeed { get; set; }

        /// <summary>
        /// Data bus width
        /// </summary>
        public SdDataWidth DataWidth { get; set; }

        /// <summary>
        /// Field indicating the desired IO voltage
        /// </summary>
        public SdVoltage IoVoltage { get; set; }

        /// <summary>
        /// Flag to simulate the process in software
        /// </summary>
        public bool Simulate { get; set; }

        /// <summary>
        /// Insert delay to get more margin into Normal Transfer path
        /// </summary>
        public bool IsHsType { get; set; }

        /// <summary>
        /// In most chip, when chip is blank, a 0xff data is returned. But in Eternal case, 0x00 is returned.
        /// In other cases, if chip is blank, it is usually cell in 'high V' state.
        /// </summary>
        public byte BlankState { get; set; }
        public byte[] ChipId { get; set; }
        public byte[] ChipId2Nd { get; set; }
        public long NumUserPages { get; set; }
        public long NumBoot1Pages { get; set; }
        public long NumBoot2Pages { get; set; }
        public long EraseTimeoutMs { get; set; }
        // for debug messages
        public int DutId { get; set; }
        public EcsdJobOperation JobType { get; set; }
        public LoadOperationFlag LoadType { get; set; }
        public eMMCVersionType EmmcVersion { get; set; }
        public EmmcNandMemoryType EmmcMemoryType { get; set; }
        public byte WriteReliabilitySettingDefaultValue { get; set; }
        public long EnhUserDataAreaMaxSize { get; set; }
        public long HighCapWriteProtGroupeSize { get; set; }
        public long HighCapEraseUnitSize { get; set; }
        public long MaxPreLoadSize { get; set; }
        public long PsaModeFlags { get; set; }
        public long UsableUserPartitionSize { get; set; }
        public byte InterfaceDriveStrength { get; set; }
        public byte[] Firmware { get; set; }
        public byte BkOpsDefaultValue { get; set; }  
        
        public EmmcAlgo BaseAlgoRef { get; set; }

        public bool ResetPsaMode { get; set; }

        public bool ResetPsaCmd56 { get; set; }

        public bool FullEnhancedFromFactory { get; set; }
        
        public EmmcParameters()
        {
            // Constructor to set the default values for 
            // the eMMC algo.
            CommandResponseClocks = 64;
            ClockDelay = 250;
            DataWidth = SdDataWidth._8BitBus;
            SizeInPages = 0;
            PageSize = 512;
            Rca = 0;
            SdHc = false;
            Sd20 = false;
            IoVoltage = SdVoltage._3_300V;
            BusyTimeoutMs = 2000;
            InitTimeoutMs = 3000;
            DataMode = SdDataMode.OFF;
            ClockSpeed = SdClock.ISA_400kHz;
            Simulate = false;
            IsHsType = false;
            // This is the placeholder ID until the host sets a real one. VerifyChipId reads bytes
            // 0 and 2-7, so any ChipId must have at least 8 bytes.
            ChipId = new byte[] { 0xde, 0xad, 0xc0, 0xde, 0xde, 0xad, 0xc0, 0xde };
            ChipId2Nd = null;
            NumUserPages = 0;
            NumBoot1Pages = 0;
            NumBoot2Pages = 0;
            EraseTimeoutMs = 20000;
            BlankState = 0x00;
            DutId = 255;
            JobType = EcsdJobOperation.DefaultReadLfmSelection;
            LoadType = LoadOperationFlag.DefaultSelection;
            EmmcVersion = eMMCVersionType.V400;
            EnhUserDataAreaMaxSize = 0;
            // These defaults must match eCSD bytes 221 and 224 of the device, or the ID check
            // fails.
            HighCapWriteProtGroupeSize = 1;
            HighCapEraseUnitSize = 1;
            MaxPreLoadSize = 0;
            PsaModeFlags = 0;
            EmmcMemoryType = EmmcNandMemoryType.Mlc;
            WriteReliabilitySettingDefaultValue = 0x00;
            UsableUserPartitionSize = 0;
            InterfaceDriveStrength = 0x00;
            // Firmware starts as an empty array rather than null, so callers can read its Length
            // without a null check.
            Firmware = new byte[0];
            BkOpsDefaultValue = 2;
            BaseAlgoRef = null;
            ResetPsaMode = false;
            FullEnhancedFromFactory = false;
        }

        public void GetStatus(ISdApi api)
        {
            // CMD13 is addressed by Rca, so Rca must already be set to the card's address for the
            // reply to match this card.
            SdResponse cmdStatus = api.SendCommand(EmmcCommand.Cmd13SendStatus, Rca, SdResponseType.ResponseR1, false);
            
            Logger.Info("   CMD13 Status = 0x{0:X8} - {2} --> {1}", GetErrorCodeValue(cmdStatus), GetErrorCodeString(cmdStatus), GetCurrentStateString(cmdStatus));
        }

        public void WriteCmd35StartEraseGroup(ISdApi api, uint startEraseGroup, bool checkStatus = true)
        {
            SdResponse resp = api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, startEraseGroup, SdResponseType.ResponseR1, false);
            // With checkStatus, any error bit in this mask, or a transport status other than Pass,
            // aborts the erase sequence. The card status is read again with CMD13 and logged before the throw.
            if (checkStatus && (((GetErrorCodeValue(resp) & 0x9AD80000) != 0) || (resp.Status != SdResponseStatus.Pass)))
            {
                Logger.Info("  CMD35 @ 0x{0:X8} - Stat (31-0):{1}-{2:X8} ",startEraseGroup, resp.Status, GetErrorCodeValue(resp));
                GetStatus(api);

                throw new ViperExceptions.ViperException(ErrorCodes.SendCommand, $" Error CMD 35 - Error Code: 0x{GetErrorCodeValue(resp):X8} - {resp.Status}");
            }
        }

        public void WriteCmd36EndEraseGroup(ISdApi api, uint endEraseGroup, bool checkStatus = true)
        {
            SdResponse resp = api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, endEraseGroup, SdResponseType.ResponseR1, false);
            // CMD36 uses a narrower mask than CMD35, so bits 31, 27 and 24 do not fail the
            // end-group step. Any change must keep the two masks in step with the rules for each
            // command.
            if (checkStatus && (((GetErrorCodeValue(resp) & 0x12D80000) != 0) || (resp.Status != SdResponseStatus.Pass)))
            {
                Logger.Info("  CMD36 @ 0x{0:X8} - Stat (31-0)::{1}-{2:X8} ", endEraseGroup, resp.Status, GetErrorCodeValue(resp));
                GetStatus(api);

                throw new ViperExceptions.ViperException(ErrorCodes.SendCommand, $" Error CMD 36 - Error Code: 0x{GetErrorCodeValue(resp):X8} - {resp.Status}");
            }
        }

        public void WriteCmd38Erase(ISdApi api, uint argument)
        {
            SdResponse resp = api.SendCommand(EmmcCommand.Cmd38Erase, argument, SdResponseType.ResponseR1B, true);
            // CMD38 is sent with a busy wait (R1b, true), so the check runs after the card
            // releases busy. Bit 15 (WP Erase Skip) fails the erase here, but it does not fail
            // CMD35 or CMD36.
            if (((GetErrorCodeValue(resp) & 0x02D88000) != 0) || (resp.Status != SdResponseStatus.Pass))
            {
                Logger.Info("  CMD38 - arg = 0x{0:X8} - Stat (31-0)::{1}-{2:X8} ", argument, resp.Status, GetErrorCodeValue(resp));

                throw new ViperExceptions.ViperException(ErrorCodes.SendCommand, $" Error CMD 38 - Error Code: 0x{GetErrorCodeValue(resp):X8} - {resp.Status}");
            }
        }

        public void WriteCmd6Sanitize(ISdApi api)
        {
            // This is a CMD6 write-byte argument: access 0x03, index 0xA5, value 0xA5. The whole
            // command is sent with a busy wait.
            const uint sanitize = 0x03_A5_A5_00;   // cmd6 - switch func
            SdResponse resp = api.SendCommand(EmmcCommand.Cmd6SwitchFunc, sanitize, SdResponseType.ResponseR1B, true);
            // Only bit 7 of the status (Switch Error) is checked here. Other error bits and a
            // non-Pass transport status do not make the sanitize call throw.
            if ((resp.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("  CMD 6 Stat (31-0): {0:X8} - {1} ", GetErrorCodeValue(resp), GetCurrentStateString(resp));

                throw new ViperExceptions.ViperException(ErrorCodes.SendCommandCmd6, $"CMD6 - Sanitize command failed - Error Code: 0x{GetErrorCodeValue(resp):X8}.");
            }
        }
        public UInt32 GetErrorCodeValue(SdResponse resp)
        {
            // ResponseData holds the 32-bit card status little-endian, byte 0 being bits 7-0. For
            // example bytes 00 09 00 00 give 0x00000900, which is ready-for-data with state 4
            // (Tran).
            return (UInt32)(resp.ResponseData[0] + (resp.ResponseData[1] << 8) + (resp.ResponseData[2] << 16) + (resp.ResponseData[3] << 24));
        }

        public string GetErrorCodeString(SdResponse resp, UInt32 mask = 0xFFFFFFFF)
        {
            StringBuilder sb = new StringBuilder();
            // The mask lets a caller ignore bits. Only the bits listed below are decoded, and
            // state bits 12-9 are left to GetCurrentStateString. A value with no listed bit gives
            // an empty string.
            UInt32 value = GetErrorCodeValue(resp) & mask;

            if ((value & 0x80000000) != 0)
            {
                sb.Append("Address Misaligned - ");
            }
            if ((value & 0x40000000) != 0)
            {
                sb.Append("Read from Undefined Register - ");
            }
            if ((value & 0x20000000) != 0)
            {
                sb.Append("Block Length Error - ");
            }
            if ((value & 0x10000000) != 0)
            {
                sb.Append("Erase Seq Error - ");
            }
            if ((value & 0x08000000) != 0)
            {
                sb.Append("Erase Parm Error - ");
            }
            if ((value & 0x04000000) != 0)
            {
                sb.Append("WP Violation - ");
            }
            if ((value & 0x02000000) != 0)
            {
                sb.Append("Device is Locked - ");
            }
            if ((value & 0x01000000) != 0)
            {
                sb.Append("Device Unlock Failed - ");
            }
            if ((value & 0x00800000) != 0)
            {
                sb.Append("Com CRC Error - ");
            }
            if ((value & 0x00400000) != 0)
            {
                sb.Append("Illegal Command Error - ");
            }
            if ((value & 0x00200000) != 0)
            {
                sb.Append("Device ECC failed - ");
            }
            if ((value & 0x00100000) != 0)
            {
                sb.Append("CC Error - ");
            }
            if ((value & 0x00080000) != 0)
            {
                sb.Append("Error - ");
            }

            if ((value & 0x00010000) != 0)
            {
                sb.Append("CID / CSD Overwrite Error - ");
            }
            if ((value & 0x00008000) != 0)
            {
                sb.Append("WP Erase Skip - ");
            }
            if ((value & 0x00002000) != 0)
            {
                sb.Append("Erase Reset - ");
            }

            if ((value & 0x00000100) != 0)
            {
                sb.Append("Ready for Data - ");
            }

            if ((value & 0x00000080) != 0)
            {
                sb.Append("Switch Error - ");
            }

            if ((value & 0x00000040) != 0)
            {
                sb.Append("Exception Event - ");
            }

            if ((value & 0x00000020) != 0)
            {
                sb.Append("App CMD - ");
            }

            return sb.ToString();
        }

        public string GetCurrentStateString(SdResponse resp)
        {
            StringBuilder sb = new StringBuilder();
            UInt32 value = GetErrorCodeValue(resp);
            // Bits 12-9 of the status hold the current state. For example, 0x00000900 >> 9 is 4,
            // which gives Tran. Values 11 to 15 all fall to "reserved".
            value = value >> 9 & 0x0F;

            sb.Append("'Current State = ");
            switch (value)
            {
                case 0:
                    sb.Append("Idle'");
                    break;
                case 1:
                    sb.Append("Ready'");
                    break;
                case 2:
                    sb.Append("Ident'");
                    break;
                case 3:
                    sb.Append("Stby'");
                    break;
                case 4:
                    sb.Append("Tran'");
                    break;
                case 5:
                    sb.Append("Data'");
                    break;
                case 6:
                    sb.Append("Rcv'");
                    break;
                case 7:
                    sb.Append("Prg'");
                    break;
                case 8:
                    sb.Append("Dis'");
                    break;
                case 9:
                    sb.Append("Btst'");
                    break;
                case 10:
                    sb.Append("Slp'");
                    break;
                default:
                    sb.Append("reserved");
                    break;
            }

            return sb.ToString();
        }

        public void WriteBufferToLogFile(string startText, byte[] buffer, uint bytesPerLine = 64)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(startText);
            Logger.Info(sb.ToString());
            sb.Clear();

            int byteCount = 0;
            if (buffer != null)
            {
                foreach (var b in buffer)
                {
                    sb.Append($"{b:X2} ");
                    ++byteCount;
                    // A line is logged each time bytesPerLine bytes are collected. With
                    // bytesPerLine of 0, the counter never equals it, so the whole buffer ends up
                    // on one line.
                    if (byteCount == bytesPerLine)
                    {
                        Logger.Info(sb.ToString());
                        sb.Clear();
                        byteCount = 0;
                    }
                }
            }

            // This logs the last partial line. A null or empty buffer logs only startText.
            if (byteCount != 0)
            {
                Logger.Info(sb.ToString());
            }

        }

        public string ByteArrayToString(byte[] buffer)
        {
            StringBuilder sb = new StringBuilder();

            int byteCount = 0;
            if (buffer != null)
            {
                foreach (var b in buffer)
                {
                    sb.Append($"{b:X2} ");
                    ++byteCount;
                }
            }

            return sb.ToString();
        }
    }
}
