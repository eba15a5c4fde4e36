namespace eMMC
{
    /// <summary>
    /// Class EmmcCommand.
    /// </summary>
    public class EmmcCommand
    {
        /// <summary>
        /// Gets the CMD0 GO_IDLE command.
        /// </summary>
        public static byte Cmd0GoIdle
        {
            // Command indexes as plain bytes; each getter returns the index of the command named
            // in its summary.
            get { return 0; }
        }

        /// <summary>
        /// Gets the CMD1 SEND_OP_COND command.
        /// </summary>
        public static byte Cmd1SendOpCond
        {
            get { return 1; }
        }

        /// <summary>
        /// Gets the CMD2 SEND_CID command.
        /// </summary>
        public static byte Cmd2SendCid
        {
            get { return 2; }
        }

        /// <summary>
        /// Gets the CMD3 SEND_RCA command.
        /// </summary>
        public static byte Cmd3SendRca
        {
            get { return 3; }
        }

        /// <summary>
        /// Gets the CMD6 Switch function command.
        /// </summary>
        public static byte Cmd6SwitchFunc
        {
            get { return 6; }
        }

        /// <summary>
        /// Gets the CMD7 SELECT_CARD command.
        /// </summary>
        public static byte Cmd7SelectCard
        {
            get { return 7; }
        }

        /// <summary>
        /// Gets the CMD8 SEND_EXT_CSD command.
        /// </summary>
        public static byte Cmd8SendExtCsd
        {
            // Cmd8SendExtCsd and Cmd8SendIntCond share index 8. Which one is meant depends on the
            // card type and state, not on the value.
            get { return 8; }
        }

        /// <summary>
        /// Gets the CMD8 SEND_IF_COND command.
        /// </summary>
        public static byte Cmd8SendIntCond
        {
            get { return 8; }
        }

        /// <summary>
        /// Gets the CMD9 SEND_CSD command.
        /// </summary>
        public static byte Cmd9SendCsd
        {
            get { return 9; }
        }

        /// <summary>
        /// Gets the CMD10 SEND_CID command.
        /// </summary>
        public static byte Cmd10SendCid
        {
            get { return 10; }
        }

        /// <summary>
        /// Gets the CMD12 STOP_TRANSMISSION command.
        /// </summary>
        public static byte Cmd12StopTrans
        {
            get { return 12; }
        }

        /// <summary>
        /// Gets the CMD13 SEND_STATUS command.
        /// </summary>
        public static byte Cmd13SendStatus
        {
            get { return 13; }
        }

        /// <summary>
        /// Gets the CMD15 GOTO_INACTIVE command.
        /// </summary>
        public static byte GoInactive
        {
            get { return 15; }
        }

        /// <summary>
        /// Gets the CMD16 SET_BLOCKLEN command.
        /// </summary>
        public static byte Cmd16SetBlockLen
        {
            get { return 16; }
        }

        /// <summary>
        /// Gets the CMD17 READ_SINGLE_BLOCK command.
        /// </summary>
        public static byte ReadBlock
        {
            get { return 17; }
        }

        /// <summary>
        /// Gets the CMD18 READ_MULTIPLE_BLOCK command.
        /// </summary>
        public static byte ReadMultiBlock
        {
            get { return 18; }
        }

        /// <summary>
        /// Gets SEND_TUNING_BLOCK
        /// </summary>
        public static byte SendTuningBlock
        {
            get { return 21; }
        }

        /// <summary>
        /// Gets the CMD23 SET_BLOCK_COUNT command.
        /// </summary>
        public static byte SetBlockCount
        {
            get { return 23; }
        }

        /// <summary>
        /// Gets the CMD24 WRITE_BLOCK command.
        /// </summary>
        public static byte WriteBlock
        {
            get { return 24; }
        }

        /// <summary>
        /// Gets the CMD25 WRITE_MULTIPLE_BLOCK command.
        /// </summary>
        public static byte WriteMultBlock
        {
            get { return 25; }
        }

        /// <summary>
        /// Gets the CMD35 ERASE_GROUP_START command.
        /// </summary>
        public static byte Cmd35EraseGroupStart
        {
            get { return 35; }
        }

        /// <summary>
        /// Gets the CMD36 ERASE_GROUP_END command.
        /// </summary>
        public static byte Cmd36EraseGroupEnd
        {
            get { return 36; }
        }

        /// <summary>
        /// Gets the CMD38 Erase command.
        /// </summary>
        public static byte Cmd38Erase
        {
            get { return 38; }
        }

        /// <summary>
        /// Gets the CMD55 APP_CMD command.
        /// </summary>
        public static byte AppCmd
        {
            get { return 55; }
        }

        /// <summary>
        /// Gets the CMD56 GEN_CMD command.
        /// </summary>
        public static byte Cmd56GenCmd
        {
            get { return 56; }
        }

        /// <summary>
        /// Gets the RUN_CMD command.
        /// </summary>
        public static byte RunCmd
        {
            // Index 4, despite being listed after CMD56.
            get { return 4; }
        }
    }

    /// <summary>
    /// Static intance of Application specific SD Cmmands.
    /// </summary>
    public class SdAppCommand
    {
        /// <summary>
        /// Gets the SET_BUS_WIDTH command.
        /// </summary>
        public static byte SetBusWidth
        {
            get { return 6; }
        }

        /// <summary>
        /// Gets the SD_SEND_OP_COND command.
        /// </summary>
        public static byte SendOpCond
        {
            // 0x29 is index 41.
            get { return 0x29; }
        }
    }
}
