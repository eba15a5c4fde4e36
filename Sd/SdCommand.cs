using SdPhy;

// ReSharper disable once CheckNamespace
namespace Sd
{
    /// <summary>
    /// Command Definitions
    /// </summary>
    public class SdCommand
    {
        /// <summary>
        /// Go Idle State.
        /// </summary>
        public static byte CMD0GoIdle
        {
            get { return 0; }
        }
        /// <summary>
        /// Send operating condition.
        /// </summary>
        public static byte CMD1SendOpCond
        {
            get { return 1; }
        }
        /// <summary>
        /// Read Card ID from card.
        /// </summary>
        public static byte CMD2SendCid
        {
            get { return 2; }
        }
        /// <summary>
        /// Get RCA.
        /// </summary>
        public static byte SendRca
        {
            get { return 3; }
        }

        /// <summary>
        /// Switch function.
        /// </summary>
        public static byte SwitchFunc
        {
            get { return 6; }
        }
        /// <summary>
        /// Select a card.
        /// </summary>
        public static byte SelectCard
        {
            get { return 7; }
        }
        /// <summary>
        /// Send_EXT_CSD command for MMC.
        /// Send_IF_COND command for SD.
        /// </summary>
        public static byte SendExtCsd
        {
            // SendExtCsd and SendIntCond share index 8; which one it means depends on whether the
            // card is MMC or SD, so check IsSdCard before choosing the name.
            get { return 8; }
        }
        /// <summary>
        /// Send_IF_Cond
        /// </summary>
        public static byte SendIntCond
        {
            get { return 8; }
        }

        /// <summary>
        /// Get the card CSD.
        /// </summary>
        public static byte SendCsd
        {
            get { return 9; }
        }

        // CMD10 Send CID

        /// <summary>
        /// Voltage switch. SD spec only
        /// </summary>
        public static byte VoltSwitch
        {
            // CMD11 is only used on SD cards, to switch signalling voltage before a faster bus
            // mode.
            get { return 11; }
        }


        /// <summary>
        /// Stop transmission.
        /// </summary>
        public static byte StopTrans
        {
            get { return 12; }
        }

        /// <summary>
        /// Send Status Command.
        /// </summary>
        public static byte SendStatus
        {
            // The CMD13 response carries the same R1 status word that GetCurrentStateString
            // decodes.
            get { return 13; }
        }
        /// <summary>
        /// Go Inactive State.
        /// </summary>
        public static byte GoInactive
        {
            get { return 15; }
        }
        /// <summary>
        /// Set block length.
        /// </summary>
        public static byte SetBlockLength
        {
            get { return 16; }
        }
        /// <summary>
        /// Read single block of data.
        /// </summary>
        public static byte ReadBlock
        {
            get { return 17; }
        }
        /// <summary>
        /// Read multiple blocks of data.
        /// </summary>
        public static byte ReadMultiBlock
        {
            get { return 18; }
        }
        /// <summary>
        /// Send command for Tuning Block Data
        /// </summary>
        public static byte SendTuningBlock
        {
            get { return 19; }
        }

 

        // CMD20  Speed Class Control, SPI inactive

        /// <summary>
        /// Define the number of blocks to transfer with next Multi-blck read/write command.
        /// </summary>
        public static byte SetBlockCount
        {
            get { return 23; }
        }
        /// <summary>
        /// Write a single block of data.
        /// </summary>
        public static byte WriteBlock
        {
            get { return 24; }
        }
        /// <summary>
        /// Write multiple blocks of data.
        /// </summary>
        public static byte WriteMultBlock
        {
            get { return 25; }
        }
        //CMD26 Program CID
        //CMD27 Program CSD

        /// <summary>
        /// Set the write protection bit of the addressed group.
        /// </summary>
        public static byte Cmd28SetWriteProtect
        {
            get { return 28; }
        }
        /// <summary>
        /// Clear the writeprotection bit.
        /// </summary>
        public static byte Cmd29ClearWriteProtect
        {
            get { return 29; }
        }
        /// <summary>
        /// Send write protection status bits.
        /// </summary>
        public static byte Cmd30SendWriteProtectStatus
        {
            get { return 30; }
        }



        /// <summary>
        /// Set the start of the range to erase.
        /// </summary>
        public static byte CMD32_EraseWrBlkStart
        {
            // Index 32/33 set the erase range on SD cards; MMC uses 35/36 for the same step.
            get { return 32; }
        }
        /// <summary>
        /// Set the end of the range to erase.
        /// </summary>
        public static byte CMD33_EraseWrBlkEnd
        {
            get { return 33; }
        }
        /// <summary>
        /// Set the start of range to erase on MMC.
        /// </summary>
        public static byte CMD35_EraseGroupStart
        {
            get { return 35; }
        }
        /// <summary>
        /// Set the end of range to erase on MMC.
        /// </summary>
        public static byte CMD36_EraseGroupEnd
        {
            get { return 36; }
        }
        /// <summary>
        /// Erase the range based on all previous startend commands.
        /// </summary>
        public static byte CMD38_Erase
        {
            // CMD38 acts on the range set by the last start and end commands, so both must be sent
            // first.
            get { return 38; }
        }

        /// <summary>
        /// Sets / Resets Password, Locks / Unlocks device
        /// </summary>
        public static byte CardUnlock
        {
            get { return 42; }
        }

        /// <summary>
        /// Indicate the next command will be in the SD App spec.
        /// </summary>
        public static byte AppCmd
        {
            // CMD55 must come right before each SdAppCommand index; without it the card reads that
            // index as a plain command, so ACMD6 would be taken as CMD6.
            get { return 55; }
        }

        public static byte CMD56
        {
            get { return 56; }
        }



        /// <summary>
        /// Send operating condition.
        /// </summary>
        public static byte SendOpCondReg
        {
            get { return 58; }
        }


        /// <summary>
        /// Run the command in the command line proc.
        /// </summary>
        public static byte RunCmd
        {
            // Index 4 here is a host-side code for the command line processor and shares its
            // number with no other entry in this class.
            get { return 4; }
        }
    }

    /// <summary>
    /// Application Command Definitions
    /// </summary>
    public class SdAppCommand
    {
        /// <summary>
        /// Set the SD Card data bus width.
        /// </summary>
        public static byte SetBusWidth
        {
            // These values are application command indexes and overlap with SdCommand values such
            // as 6 and 41; they only take effect when sent after AppCmd.
            get { return 6; }
        }
        /// <summary>
        /// Send operating conditions.
        /// </summary>
        public static byte SendOpCond
        {
            get { return 41; }
        }
        /// <summary>
        /// Send SD Card configuration info in SCR.
        /// </summary>
        public static byte SendScr
        {
            get { return 51; }
        }
    }
}
