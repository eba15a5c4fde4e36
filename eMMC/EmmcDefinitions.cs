namespace eMMC
{
    using Newtonsoft.Json;
    using System;
    using System.ComponentModel;

    /// <summary>
    /// V441 and V450 share no value, but V450 and V451 are both 6, so V500 follows as 7. Parsing or
    /// printing 6 gives one name for both.
    /// </summary>
    public enum eMMCVersionType
    {
        V400 = 0,        // version V4.0
        V410,               // version V4.1
        V420,               // version V4.2
        V430,               // version V4.3
        /// <summary>
        /// The explicit 5 matches the implicit next value after V430 (4).
        /// </summary>
        V441 = 5,            //Update to denote 4.4 or 4.5
        V450 = 6,
        V451 = 6,           // 4.51 uses same value as v4.5
        V500,               //Version 5.0
        V510,               //Version 5.1
        V510B               //Version 5.1b
    }

    /// <summary>
    /// This Enumeration defines the Erase Method
    /// to be setup in the EXT_CSD ERASE_GROUPS_DEF.
    /// </summary>
    public enum EmmcEraseMethod
    {
        /// <summary>
        /// Erase Disabled
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// Erase Enabled
        /// </summary>
        Erase = 1,

        /// <summary>
        /// HPI 512K
        /// </summary>
        Erase512M = 0x100001,

        /// <summary>
        /// HPI 1G
        /// </summary>
        Erase1G = 0x200001,

        /// <summary>
        /// HPI 2G
        /// </summary>
        Erase2G = 0x400001,

        /// <summary>
        /// Trim Enabled
        /// </summary>
        Trim = 2,

        /// <summary>
        /// Trim HPI 512K
        /// </summary>
        Trim512M = 0x100002,

        /// <summary>
        /// Trim HPI 1G
        /// </summary>
        Trim1G = 0x200002,

        /// <summary>
        /// Trim HPI 2G
        /// </summary>
        Trim2G = 0x400002,

        /// <summary>
        /// Discard
        /// </summary>
        Discard = 3,

        /// <summary>
        /// Secure Erase
        /// </summary>
        SecureErase = 4,

        /// <summary>
        /// Secure Trim (needs Erase)
        /// </summary>
        SecureTrim = 5,

        /// <summary>
        /// In 4.51 or higher:  Erase (Sanitize)
        /// </summary>
        EraseSanitize = 6,

        /// <summary>
        /// In 4.51 or higher:  Trim (Sanitize)
        /// </summary>
        TrimSanitize = 7,

        /// <summary>
        /// In 4.51 or higher:  Discard (Sanitize)
        /// </summary>
        DiscardSanitize = 8,
    }

    /// <summary>
    /// This Enumeration lists the various operations that can be
    /// performed on Extended CSD.
    /// </summary>
    public enum EcsdJobOperation
    {
        /// <summary>
        /// The Description text is what is shown to users; the numeric values are in steps of 0x10.
        /// </summary>
        [Description("Ignore all eCSD settings.")]
        IgnoreAllEcsd = 0x10,

        [Description("Program and Verify all enabled eCSD settings with job settings.")]
        Programming = 0x20,

        [Description("Verify only all enabled eCSD settings with job settings.")]
        VerifyOnly = 0x30,

        /// <summary>
        /// 0xFF is the unselected state, not a valid operation.
        /// </summary>
        [Description("Please make a selection from the list above - How to process eCSD.")]
        DefaultReadLfmSelection = 0xFF
    }

    /// <summary>
    /// This eumeration lists the operation
    /// that can be performed for Loading an eCSD registusers.
    /// Currently it only supports reading the eCSD registers values stored in the part.
    /// </summary>
    public enum LoadOperationFlag
    {
        [Description("Read all settings and write them to the EventLog.")]
        ReadFromDevice = 0x10,

        [Description("Read all settings and put them back inot the job.")]
        LoadFromMaster = 0x20,

        /// <summary>
        /// 0xFF means no selection has been made.
        /// </summary>
        DefaultSelection = 0xFF
    }

    /// <summary>
    /// This enumeration define the memory type.
    /// </summary>
    public enum EmmcNandMemoryType
    {
        /// <summary>
        /// Does not operate. Memory array is defined by bit 0 of ‘SEC_COUNT
        /// </summary>
        [Description("SLC NAND technology is used in this eMMC")]
        Slc = 0,

        /// <summary>
        /// Shall not cause failure. The host shall treat this device same as SLC.
        /// </summary>
        [Description("MLC NAND technology is used in this eMMC")]
        Mlc = 1,

        /// <summary>
        /// Shall not cause failure. The host shall treat this device same as SLC
        /// </summary>
        [Description("TLC NAND technology is used in this eMMC")]
        Tlc = 2
    }
}
