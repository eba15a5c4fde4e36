/*
 * Sets up, checks or skips the four general-purpose partition sizes of an eMMC device (eCSD[143]
 * to eCSD[154]) and the partition-setting-completed bit eCSD[155], depending on the job type in
 * the shared EmmcParameters. Run dispatches on that job type. Programming writes each size byte
 * with CMD6 through the ISdApi, reads the eCSD back into EcsdTempData, sets the completed bit,
 * then power-cycles and re-initialises the device through the three injected IRun steps before
 * verifying again. Verify-only compares the loaded eCSD with the configured sizes, and the
 * load-from-master case copies sizes from EcsdData into the properties and switches Enabled on or
 * off. Validate checks the configured sizes against the user area and the image sizes before a
 * run, and writes the remaining usable user size back into the parameters.
 */
using System; 
using System.Collections.ObjectModel;

using DataIO.Logger;

using AlgoFoundation;

using EmmcApiNameSpace;
using SdPhy;
using DataIO.Viper.DriverInterface.Driver;
using System.ComponentModel;

namespace eMMC
{
    [Serializable]
    public class EmmcEcsd136_156PartitionConfigNoEnhancement:IRun, IOperation
    {
        /// <summary>
        /// One logger shared by all instances of the class; each message built in this class starts
        /// with the DUT id taken from the parameters.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
 

        /// <summary>
        /// Bit 0 of eCSD[160] (PARTITIONING_EN). Run needs it set, whatever the enhanced and
        /// extended attribute bits say; without it the job stops before anything is written.
        /// </summary>
        private const byte ECsd160PartitionSupportMask = 0x01;
        /// <summary>
        /// Bit 0 of eCSD[155] (PARTITION_SETTING_COMPLETED). Run refuses to program when this bit
        /// is already set on a device that differs from the job. IsChipAlreadyConfigured and
        /// VerifyPartitionSettings compare only this bit with PartSettingCompleted.
        /// </summary>
        private const byte ECsd155PartitionSettingCompletedMask = 0x01;

        /// <summary>
        /// Command channel to the device. Every CMD6, CMD8 and CMD13 in this class goes through it,
        /// and a true result from its WaitForCardNotBusy is handled as a timeout.
        /// </summary>
        private ISdApi _api = null;
        /// <summary>
        /// Shared job and device parameters: job type, load type, DUT id, RCA, busy timeout, the
        /// eCSD[221] and eCSD[224] factors, the user page count and the image sizes. Validate
        /// writes UsableUserPartitionSize back into it.
        /// </summary>
        private EmmcParameters _parms; 
        /// <summary>
        /// Holds two eCSD buffers. EcsdData is read for the current device state, or for the master
        /// in the load-from-master case. EcsdTempData is filled by ReadExtCsd with the 512-byte
        /// readback taken before the power cycle.
        /// </summary>
        private EmmcEcsdAndCo _emmcEcsd;
        private IRun _powerDown;        // Power cycle operations for Soft Reset Operation
        private IRun _powerUp;
        private IRun _initCard;           // Re-init operations to re-start the device

        /// <summary>
        /// Fixed to true. Run itself never reads Enabled; Validate does, to decide whether data in
        /// an unsized partition is an error or only a note.
        /// </summary>
        public bool Optional { get { return true; } }

        [Configurable("eCSD[136] to eCSD[156] - Partition Setup - Enable", ConfigurationAccess.ReadWrite, "To enable or disable the operation on eCSD[136] to eCSD[156]")]
        public bool Enabled { get; set; }
        public string Name { get { return "eCSD[136] to eCSD[156] - Partition Setup "; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return true; } }

        /// <summary>
        /// The numeric values are cast to byte and compared directly with bit 0 of eCSD[155], so
        /// Default must stay 0 and NotifyDevice0x1 must stay 1.
        /// </summary>
        public enum SfValuePartCompleted : int
        {
            [Description("0x0: Default - device partition setup will NOT be completed")]
            Default = 0x00,
            [Description("0x1: Notify device that the partition setup has been completed")]
            NotifyDevice0x1 = 0x01,
        }

        /// <summary>
        /// Display text only. It is filled once in the constructor from the parameters and is not
        /// refreshed if those values change later.
        /// </summary>
        [Configurable("Device Info:", ConfigurationAccess.DisplayOnly, @"It is providing the values for eCSD[221] and eCSD[224] for the selected device.")]
        public string EcsdDeviceInfo { get; set; }               // Device Info

        /// <summary>
        /// Target value for bit 0 of eCSD[155]. Programming always sets that bit on the device and
        /// then checks it against this property after the power cycle. For that reason Validate
        /// reports an error when any size is set but this property is left at Default.
        /// </summary>
        [Configurable("eCSD[155] - Bit 0: This bit notifies the device that all partition configuration has been completed - PARTITION_SETTING_COMPLETED (R/W)",
            ConfigurationAccess.AdvancedModeOnly, "eCSD[155] - Bit 0: Set partition setting completed bit to finalize the setup for partitioning")]
        public SfValuePartCompleted PartSettingCompleted { get; set; }            
               
        /// <summary>
        /// Size multiplier for partition 1, held in the three bytes eCSD[143] (low) to eCSD[145]
        /// (high). Only the low 24 bits reach the device, because SetupPartition masks each byte,
        /// and zero means the partition is not written. The other three size properties follow the
        /// same layout.
        /// </summary>
        [Configurable("eCSD[145:143] - General-purpose partition size - GP_SIZE_MULT_GP1 (R/W)",
                  ConfigurationAccess.AdvancedModeOnly,
                  "eCSD[145:143] - General Purpose Partition 1 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
                  "General Purpose Partition 1 setup -",
                  ConfigurationPresentation.Hex)]      
        public uint GenPurposePartition1Size { get; set; }

        [Configurable("eCSD[148:146] - General-purpose partition size - GP_SIZE_MULT_GP2 (R/W)",
                  ConfigurationAccess.AdvancedModeOnly,
                  "eCSD[148:146] - General Purpose Partition 2 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
                  "General Purpose Partition 2 setup -",
                  ConfigurationPresentation.Hex)]       
        public uint GenPurposePartition2Size { get; set; }

        [Configurable("eCSD[151:149] - General-purpose partition size - GP_SIZE_MULT_GP3 (R/W)",
                  ConfigurationAccess.AdvancedModeOnly,
                  "eCSD[151:149] - General Purpose Partition 3 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
                  "General Purpose Partition 3 setup -",
                  ConfigurationPresentation.Hex)]       
        public uint GenPurposePartition3Size { get; set; }

        [Configurable("eCSD[154:152] - General-purpose partition size - GP_SIZE_MULT_GP4 (R/W)",
                  ConfigurationAccess.AdvancedModeOnly,
                  "eCSD[154:152] - General Purpose Partition 4 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
                  "General Purpose Partition 4 setup -",
                  ConfigurationPresentation.Hex)]        
        public uint GenPurposePartition4Size { get; set; }


        /// <summary>
        /// Stores the collaborators without checks. _parms must already carry the eCSD[221] and
        /// eCSD[224] values, because they are read here to build EcsdDeviceInfo.
        /// </summary>
        public EmmcEcsd136_156PartitionConfigNoEnhancement(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, IRun powerDown, IRun powerUp, IRun initCard)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initCard = initCard;

            // With all sizes at zero, SetupPartition writes no partition and Validate runs no size
            // checks, until a user or the load-from-master path sets values.
            GenPurposePartition1Size = 0;	              // eCSD[143] - GEN_PART_SIZE_1
            GenPurposePartition2Size = 0;	              // eCSD[146] - GEN_PART_SIZE_2
            GenPurposePartition3Size = 0;	              // eCSD[149] - GEN_PART_SIZE_3
            GenPurposePartition4Size = 0;	              // eCSD[152] - GEN_PART_SIZE_4

            // eCSD[221] is taken from HighCapWriteProtGroupeSize and eCSD[224] from
            // HighCapEraseUnitSize; these are the same two factors Validate multiplies into page
            // counts.
            EcsdDeviceInfo = string.Format("eCSD[221] = {0} , eCSD[224] = {1}", _parms.HighCapWriteProtGroupeSize, _parms.HighCapEraseUnitSize);
        }

        /// <summary>
        /// Dispatches on _parms.JobType. Programming changes the device and may throw
        /// ViperException for missing partition support, an already completed setup, a CMD6 or CMD8
        /// timeout, a switch error or a verify mismatch. VerifyOnly only compares and may throw on
        /// a mismatch. DefaultReadLfmSelection only updates the properties and Enabled, and any
        /// other job type does nothing.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobType)
            {
                // Only logs; there is no device access and no property change.
                case EcsdJobOperation.IgnoreAllEcsd: { Logger.Info("   DUT{0} - IGNORE all Partition Setup - operation is NOT enabled" , _parms.DutId); break; }
                case EcsdJobOperation.Programming:
                { 
                    // A device without partitioning support is rejected rather than partitioned.
                    if (0x01 != (_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask))
                    {
                        string errorMsg = string.Format("eCSD[160] Partiton features are not supported - Expected: 0x{0:X} - from device: 0x{1:X} ", 
                                                        0x01, _emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask);
                        throw new ViperExceptions.ViperException(ErrorCodes.DriverException, errorMsg);
                    }

                    // When the device sizes and completed bit already equal the job settings, the
                    // whole programming block is skipped and Run returns without touching the
                    // device. A device that matches the sizes but not the completed bit still goes
                    // on to programming.
                    if (!IsChipAlreadyConfigured())
                    {
                        // Reaching here means the device differs from the job. If its completed
                        // bit is already set, the job stops with CardBusyGen before any CMD6
                        // write.
                        if (ECsd155PartitionSettingCompletedMask == (_emmcEcsd.EcsdData[(int)EcsdField.eCSD155_Partitions_Setting_Completed] & ECsd155PartitionSettingCompletedMask))  // bit 0 = 0x01
                        {
                            string errorMsg = string.Format("eCSD[155] Partition Setting Completed flag is already set - Expected: 0x{0:X} - from device: 0x{1:X} ",
                                                            0, _emmcEcsd.EcsdData[(int)EcsdField.eCSD155_Partitions_Setting_Completed] & ECsd155PartitionSettingCompletedMask);
                            throw new ViperExceptions.ViperException(ErrorCodes.CardBusyGen, errorMsg);
                        }

                        // Order matters here. The high-density erase group definition (eCSD[175])
                        // is set first, then the size bytes are written, then the eCSD is read
                        // back into EcsdTempData and compared with the job sizes. The completion
                        // bit is not checked on this readback because it is only set afterwards.
                        SetHighErasegroupDef();
                        SetupPartition();
                        ReadExtCsd();
                        VerifyPartitionSettings(_emmcEcsd.EcsdTempData, false);

                        // eCSD[155] is set before the power cycle because the eMMC standard puts
                        // partition settings into effect only after the device has been
                        // power-cycled with that bit set.
                        SetPartCompleted();
                        Console.WriteLine("DUT{0}   Partition Setup - Cycle Power " , _parms.DutId);
                        // Power down, power up and card initialisation run in this order to
                        // restart the device before the final check.
                        _powerDown.Run();
                        _powerUp.Run();
                        _initCard.Run();
                        // Final check against EcsdData as it stands after _initCard has run, this
                        // time including the completed bit, which must equal PartSettingCompleted.
                        VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    }
                    break;
                }

                // Sends no command itself. It compares EcsdData as already loaded with the
                // configured sizes and the completed bit, and throws DriverVerifyFailed on the
                // first mismatch.
                case EcsdJobOperation.VerifyOnly: 
                {
                    VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    break;
                }

                // Acts only when loading from a master; with any other load type the properties
                // and Enabled stay as they are.
                case EcsdJobOperation.DefaultReadLfmSelection:
                {
                    if (_parms.LoadType == LoadOperationFlag.LoadFromMaster)
                    {
                        bool parameterSet = false;

                        // The master's completed bit becomes the job setting: bit value 0 maps to
                        // Default and 1 maps to NotifyDevice0x1.
                        PartSettingCompleted = ((_emmcEcsd.EcsdData[(int)EcsdField.eCSD155_Partitions_Setting_Completed] & ECsd155PartitionSettingCompletedMask) == 0 ? SfValuePartCompleted.Default : SfValuePartCompleted.NotifyDevice0x1);
                        // The non-short-circuit | makes all four Store calls run, so every size
                        // property is copied from the master even after an earlier one was
                        // nonzero. Enabled becomes true if any size is nonzero or the completed
                        // bit is set. For example, sizes 0, 0x10, 0, 0 with bit 0 clear still give
                        // true.
                        if ((parameterSet |= StoreGen1UserParameter()) |
                            (parameterSet |= StoreGen2UserParameter()) |
                            (parameterSet |= StoreGen3UserParameter()) |
                            (parameterSet |= StoreGen4UserParameter()) |
                             PartSettingCompleted == SfValuePartCompleted.NotifyDevice0x1)       
                        {
                            Logger.Info("   DUT{0} - Partition Setup operation is ENABLED " ,_parms.DutId);
                            Enabled = true;
                        }
                        else
                        {
                            Logger.Info("   DUT{0} - Partition Setup operation is DISABLED " , _parms.DutId);
                            Enabled = false;
                        }
                    }

                    break;
                }

                default: break;
            }
        }

        /// <summary>
        /// Checks the configured sizes, adds entries to errors, and returns true when at least one
        /// entry is a real error; note and FYI entries are added without changing the result. Each
        /// size becomes pages as size * 1024 * HighCapEraseUnitSize * HighCapWriteProtGroupeSize,
        /// so size 2 with both factors 1 gives 2048 pages. When all four sizes fit the user area,
        /// the remainder is stored in UsableUserPartitionSize.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool err = false;
 
            // Parameters eCSD[145:143]
            long numOfGenPurpose1Pages = GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
            // A zero page count (size 0, or a zero factor) sends the check to the else branch,
            // which only looks at whether image data was assigned to partition 1.
            if (numOfGenPurpose1Pages != 0)
            {
                // A single partition larger than the whole user area is an error on its own. The
                // combined check after all four partitions catches sizes that only overflow
                // together.
                if (numOfGenPurpose1Pages > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError((int)EcsdField.eCSD143_GenPartSize1,
                        string.Format("eCSD[145:143]: The General Purpose User Partition 1 size does exceed the device limit - Size:{0} - Device Size:{1}"
                                      , numOfGenPurpose1Pages, _parms.NumUserPages)));
                    err = true;
                }

                // Image data assigned to partition 1 must fit in it, using the same page product
                // as above. For example, 0x900 pages of data in a partition of 2048 (0x800) pages
                // is rejected.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0)     // had data added to the General Purpose Partiton 1
                {
                    long partitionPages = GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 > partitionPages)
                    {
                        errors.Add(new DriverValidationError((int)EcsdField.eCSD143_GenPartSize1,
                            string.Format("Data in General Purpose Partition 1 of 0x{0:X} pages exceeds the General Purpose Partition 1 size of 0x{1:X} pages",
                                        _parms.BaseAlgoRef.ActualImageSizesGeneralUser1, partitionPages)));
                        err = true;
                    }
                }
            }
            else
            {
                // Data in an unsized partition is an error only while Enabled is true; otherwise a
                // note is added and err stays unchanged.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0)     // had data added to the General Purpose Partiton 1
                {
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError((int)EcsdField.eCSD143_GenPartSize1,
                        string.Format("eCSD[145:143]]: General Purpose Partition 1 - No partition size has been set but data has been added to it.")));
                   
                        err = true;
                    }
                    else                      
                    {
                        // Note entry: it goes into the collection but does not change the return
                        // value.
                        errors.Add(new DriverValidationError((int)EcsdField.eCSD143_GenPartSize1,
                            string.Format("Note: General Purpose Partition 1 will not be configured, but data has been added to it. Data operation will pass if partition is already configured.")));

                    }                    
                }
            }

            // Parameters eCSD[148:146]
            long numOfGenPurpose2Pages = GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
            // Partitions 2, 3 and 4 repeat the partition 1 checks, each with its own size
            // property, image size and eCSD field id for the error entries.
            if (numOfGenPurpose2Pages != 0)
            {
                if (numOfGenPurpose2Pages > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError((int)EcsdField.eCSD146_GenPartSize2,
                        string.Format("eCSD[148:146]: The General Purpose User Partition 2 size does exceed the device limit - Size:{0} - Device Size:{1}"
                                      , numOfGenPurpose2Pages, _parms.NumUserPages)));
                    err = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)     // had data added to the General Purpose Partiton 2
                {
                    long partitionPages = GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 > partitionPages)
                    {
                        errors.Add(new DriverValidationError((int)EcsdField.eCSD146_GenPartSize2,
                            string.Format("Data in General Purpose Partition 2 of 0x{0:X} pages exceeds the General Purpose Partition 2 size of 0x{1:X} pages",
                                        _parms.BaseAlgoRef.ActualImageSizesGeneralUser2, partitionPages)));
                        err = true;
                    }
                }
            }
            else
            {
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)     // had data added to the General Purpose Partiton 2
                {
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError((int)EcsdField.eCSD146_GenPartSize2,
                        string.Format("eCSD[148:146]]: General Purpose Partition 2 - No partition size has been set but data has been added to it.")));
                          err = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError((int)EcsdField.eCSD146_GenPartSize2,
                            string.Format("Note: General Purpose Partition 2 will not be configured, but data has been added to it. Data operation will pass if partition is already configured.")));

                    }
                }
            }

            // Parameters eCSD[151:149]
            long numOfGenPurpose3Pages = GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
            if (numOfGenPurpose3Pages != 0)
            {
                if (numOfGenPurpose3Pages > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError((int)EcsdField.eCSD149_GenPartSize3,
                        string.Format("eCSD[151:149]: The General Purpose User Partition 3 size does exceed the device limit - Size:{0} - Device Size:{1}"
                                      , numOfGenPurpose3Pages, _parms.NumUserPages)));
                    err = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)     // had data added to the General Purpose Partiton 3
                {
                    long partitionPages = GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 > partitionPages)
                    {
                        errors.Add(new DriverValidationError((int)EcsdField.eCSD149_GenPartSize3,
                            string.Format("Data in General Purpose Partition 3 of 0x{0:X} pages exceeds the General Purpose Partition 3 size of 0x{1:X} pages",
                                        _parms.BaseAlgoRef.ActualImageSizesGeneralUser3, partitionPages)));
                        err = true;
                    }
                }
            }
            else
            {
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)     // had data added to the General Purpose Partiton 3
                {
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError((int)EcsdField.eCSD149_GenPartSize3,
                        string.Format("eCSD[151:149]: General Purpose Partition 3 - No partition size has been set but data has been added to it.")));
                        err = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError((int)EcsdField.eCSD149_GenPartSize3,
                            string.Format("Note: General Purpose Partition 3 will not be configured, but data has been added to it. Data operation will pass if partition is already configured.")));

                    }
                }
            }

            // Parameters eCSD[154:152]
            long numOfGenPurpose4Pages = GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
            if (numOfGenPurpose4Pages != 0)
            {
                if (numOfGenPurpose4Pages > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError((int)EcsdField.eCSD152_GenPartSize4,
                        string.Format("eCSD[154:152]: The General Purpose User Partition 4 size does exceed the device limit - Size:{0} - Device Size:{1}"
                                      , numOfGenPurpose4Pages, _parms.NumUserPages)));
                    err = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)     // had data added to the General Purpose Partiton 4
                {
                    long partitionPages = GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 > partitionPages)
                    {
                        errors.Add(new DriverValidationError((int)EcsdField.eCSD152_GenPartSize4,
                            string.Format("Data in General Purpose Partition 4 of 0x{0:X} pages exceeds the General Purpose Partition 4 size of 0x{1:X} pages",
                                        _parms.BaseAlgoRef.ActualImageSizesGeneralUser4, partitionPages)));
                        err = true;
                    }
                }
            }
            else
            {
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)     // had data added to the General Purpose Partiton 4
                {
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError((int)EcsdField.eCSD152_GenPartSize4,
                        string.Format("eCSD[154:152]: General Purpose Partition 4 - No partition size has been set but data has been added to it.")));
                        err = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError((int)EcsdField.eCSD152_GenPartSize4,
                            string.Format("Note: General Purpose Partition 4 will not be configured, but data has been added to it. Data operation will pass if partition is already configured.")));

                    }
                }
            }

            // Sum of all four page counts, where a skipped partition contributes 0. For example,
            // 2048 + 1024 + 0 + 0 = 3072 pages, checked against a NumUserPages of 10000.
            long lGenPurposePartSize = numOfGenPurpose1Pages + numOfGenPurpose2Pages + numOfGenPurpose3Pages + numOfGenPurpose4Pages;
            // An overflow of the combined size is reported under the fixed id 513 rather than
            // under a single partition field.
            if (lGenPurposePartSize > _parms.NumUserPages)
            {
                errors.Add(new DriverValidationError(513,
                    string.Format("Enhanced User Data Area Size and General Purpose User Partition 1 to 4 Size will exceed the device limit - Over All Size:{0} - Device Size:{1}"
                                  , lGenPurposePartSize, _parms.NumUserPages)));
                err = true;
            }
            else
            {
                // Written only when the partitions fit; continuing the example, 10000 - 3072 =
                // 6928 pages stay usable. On an error, the previous value is left in place.
                _parms.UsableUserPartitionSize = _parms.NumUserPages - lGenPurposePartSize;
            }

            // add some information
            if (GenPurposePartition1Size != 0 || GenPurposePartition2Size != 0 || GenPurposePartition3Size != 0 || GenPurposePartition4Size != 0)
            {
                // Sizes configured while the step is disabled get an FYI entry only; err is not
                // set.
                if (!Enabled)
                {
                   errors.Add(new DriverValidationError((int)EcsdField.eCSD52_Background_Operation_Status,
                        string.Format("FYI: eCSD[52:32, 136:156] one or more features are set, but partition setup operation is not enabled. This configuration will not be touched.")));
                }

                // Run's programming path always sets eCSD[155] bit 0 and then verifies it against
                // PartSettingCompleted after the power cycle. Any nonzero size combined with
                // Default here is therefore a real error.
                if (PartSettingCompleted == SfValuePartCompleted.Default)
                {
                    errors.Add(new DriverValidationError((int)EcsdField.eCSD155_Partitions_Setting_Completed,
                        string.Format("eCSD[155] - Bit 0: Partition Settings Completed notification bit is not enabled - Please select 'Notify device that the partition setup has been completed' ")));
                    err = true;
                }
            }

            return err;
        }

        /// <summary>
        /// Always returns false without adding entries; because it is virtual, derived classes can
        /// override it.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Data exchange is not used by this step: GetData, PutData and Get all return null,
        /// whatever the input.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(String msg)
        {
            return null;
        }

        /// <summary>
        /// Either of the two load commands enables the step and answers "ok". Any other command,
        /// including null, leaves Enabled unchanged and answers "unknown command".
        /// </summary>
        public String Put(String cmd)
        {
            string res = "unknown command";
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                Enabled = true;
                res = "ok";
            }
           
            return res;
        }

        // Set eCSD[175] 0x01; // -bit0: High-density erase group definition
        private void SetHighErasegroupDef()
        {
            // CMD6 argument layout: the top byte is the access mode (0x01 sets the bits given in
            // the value, 0x03 writes the whole byte), the next byte is the eCSD index (0xAF =
            // 175), and bits 15:8 hold the value (0x01).
            const uint cCmd6ErasegroupDef = 0x01AF0100; // eCSD[175] = Erase_Group_Def = 0x01 - set the bits to 1

            // R1b means the device may signal busy after the response, so the busy wait comes
            // before the status is read.
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cCmd6ErasegroupDef, SdResponseType.R1b);
            // A true result from WaitForCardNotBusy is handled as a timeout and throws
            // DriverTimeout.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverTimeout, string.Format("DUT{0}: CMD6 - Set High-density earse group definition - Time out error.", _parms.DutId));
            }

            // check the error bit in the status 
            SdResponse resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            // Bit 7 of the lowest status byte is SWITCH_ERROR in the R1 card status. When it is
            // set, the four status bytes are logged from high to low and the step fails.
            if ((resp.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2]
                    , resp.ResponseData[1], resp.ResponseData[0]);

                throw new ViperExceptions.ViperException(ErrorCodes.DriverException, string.Format("DUT{0}: CMD6 - Switch error - Setting High-density earse group definition bit ", _parms.DutId));
            }
        }

        /// <summary>
        /// Returns true only when all four size fields in EcsdData and its completed bit equal the
        /// job properties; any single difference gives false. Each size is assembled little-endian
        /// from three bytes, so 0x00, 0x08, 0x00 at eCSD[143..145] gives 0x0800.
        /// </summary>
        private bool IsChipAlreadyConfigured()
        {
            long genPurposePartition1Size = _emmcEcsd.EcsdData[(int)EcsdField.eCSD143_GenPartSize1]
                                          + (_emmcEcsd.EcsdData[(int)EcsdField.eCSD144_GenPartSize1] << 8)
                                          + (_emmcEcsd.EcsdData[(int)EcsdField.eCSD145_GenPartSize1] << 16);
            long genPurposePartition2Size = _emmcEcsd.EcsdData[(int)EcsdField.eCSD146_GenPartSize2]
                                          + (_emmcEcsd.EcsdData[(int)EcsdField.eCSD147_GenPartSize2] << 8)
                                          + (_emmcEcsd.EcsdData[(int)EcsdField.eCSD148_GenPartSize2] << 16);
            long genPurposePartition3Size = _emmcEcsd.EcsdData[(int)EcsdField.eCSD149_GenPartSize3]
                                          + (_emmcEcsd.EcsdData[(int)EcsdField.eCSD150_GenPartSize3] << 8)
                                          + (_emmcEcsd.EcsdData[(int)EcsdField.eCSD151_GenPartSize3] << 16);
            long genPurposePartition4Size = _emmcEcsd.EcsdData[(int)EcsdField.eCSD152_GenPartSize4]
                                          + (_emmcEcsd.EcsdData[(int)EcsdField.eCSD153_GenPartSize4] << 8)
                                          + (_emmcEcsd.EcsdData[(int)EcsdField.eCSD154_GenPartSize4] << 16);
            // Only bit 0 is kept, so other bits in eCSD[155] cannot cause a mismatch with the 0 or
            // 1 value of PartSettingCompleted.
            byte ePartitionSettingsCompleted = (byte)(_emmcEcsd.EcsdData[(int)EcsdField.eCSD155_Partitions_Setting_Completed] & ECsd155PartitionSettingCompletedMask); // bit 0 only

            // Console output only, showing job values next to device values; it does not affect
            // the result.
            Console.WriteLine("DUT{0}  - Job settings - GPP1-Size:{1:X} - GPP1-Size:{2:X} - GPP1-Size:{3:X} - GPP1-Size:{4:X}"
                            , _parms.DutId, GenPurposePartition1Size, GenPurposePartition2Size, GenPurposePartition3Size, GenPurposePartition4Size);
            Console.WriteLine("DUT{0}  - From device  - GPP1-Size:{1:X} - GPP1-Size:{2:X} - GPP1-Size:{3:X} - GPP1-Size:{4:X}"
                            , _parms.DutId, genPurposePartition1Size, genPurposePartition2Size, genPurposePartition3Size, genPurposePartition4Size);
            Console.WriteLine("DUT{0}  - From device  - Complete Bit:{1}"
                            , _parms.DutId, ePartitionSettingsCompleted);

            // Comparing the uint properties with the long device values widens both to long, so
            // the 24-bit device values are compared exactly.
            if (GenPurposePartition1Size != genPurposePartition1Size ||
                GenPurposePartition2Size != genPurposePartition2Size ||
                GenPurposePartition3Size != genPurposePartition3Size ||
                GenPurposePartition4Size != genPurposePartition4Size ||
                (byte)PartSettingCompleted != ePartitionSettingsCompleted)
            {
                return false;
            }

            Logger.Info("DUT{0}  - Partitions configuration does match job settigns " , _parms.DutId);
            return true;
        }
                 
        // get the ecsd and update to a temp location
        private void ReadExtCsd()
        {
            // CMD8 returns the 512-byte eCSD as one data block. ReadDataEcsd reads 1 block of 512
            // bytes into EcsdTempData and leaves EcsdData untouched. Any Fail result is reported
            // as a timeout.
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None);
            if (_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverTimeout, string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }
        }

        /// <summary>
        /// Writes only the nonzero sizes, using three CMD6 byte writes per partition from the low
        /// byte to the high byte, each followed by a busy wait and a CMD13 switch-error check.
        /// Partitions left at 0 are not written, so their device bytes keep what they already hold
        /// while the readback in Run compares them with 0. The first failure throws, and bytes
        /// written before it stay written.
        /// </summary>
        private void SetupPartition()
        {
            // Reused for every partition; each block overwrites all three entries before sending
            // them.
            uint[] param = new uint[4];

            // Size -- general user 1 --  eCSD[145:143]
            if (GenPurposePartition1Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 1 - Size: {1}", _parms.DutId, GenPurposePartition1Size);

                // Access 0x03 writes the byte at index 0x8F (143), 0x90 or 0x91, with one size
                // byte in bits 15:8. For a size of 0x012345 the three arguments are 0x038F4500,
                // 0x03902300 and 0x03910100.
                param[0] = 0x038F0000 + ((GenPurposePartition1Size & 0xFF) << 8);           // eCSD[143] = GEN_PART_SIZE_1
                param[1] = 0x03900000 + ((GenPurposePartition1Size >> 8 & 0xFF) << 8);      // eCSD[144] = GEN_PART_SIZE_1
                param[2] = 0x03910000 + ((GenPurposePartition1Size >> 16 & 0xFF) << 8);     // eCSD[145] = GEN_PART_SIZE_1

                // Bytes are sent from low to high. A failure message carries the loop index i as
                // Cnt, so Cnt 2 means the write of the high byte at eCSD[145] failed.
                for(uint i=0; i<3; i++)
                { 
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, param[i], SdResponseType.R1b);
                    // Each byte write must finish before the next one is sent; a true result from
                    // the busy wait throws DriverTimeout for partition 1.
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.DriverTimeout, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 1 - Time out error.", _parms.DutId));
                    }

                    // check the error bit in the status 
                    SdResponse resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
                    // Same SWITCH_ERROR check as in SetHighErasegroupDef, repeated after every
                    // single byte write.
                    if ((resp.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2]
                            , resp.ResponseData[1], resp.ResponseData[0]);

                        throw new ViperExceptions.ViperException(ErrorCodes.DriverException, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 1 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition1Size, i));
                    }
                }
            }

            // Size -- general user 2 --  eCSD[148:146]
            if (GenPurposePartition2Size != 0)
            {
                // Same sequence as partition 1, at indexes 0x92 to 0x94 (146 to 148).
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition2Size);

                param[0] = 0x03920000 + ((GenPurposePartition2Size & 0xFF) << 8);           // eCSD[146] = GEN_PART_SIZE_2
                param[1] = 0x03930000 + ((GenPurposePartition2Size >> 8 & 0xFF) << 8);      // eCSD[147] = GEN_PART_SIZE_2
                param[2] = 0x03940000 + ((GenPurposePartition2Size >> 16 & 0xFF) << 8);     // eCSD[148] = GEN_PART_SIZE_2

                for (uint i = 0; i < 3; i++)
                {

                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, param[i], SdResponseType.R1b);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.DriverTimeout, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 2 - Time out error.", _parms.DutId));
                    }

                    // check the error bit in the status 
                    SdResponse resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
                    if ((resp.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2]
                            , resp.ResponseData[1], resp.ResponseData[0]);

                        throw new ViperExceptions.ViperException(ErrorCodes.DriverException, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 2 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition2Size, i));
                    }
                }
            }

            // Size -- general user 3 --  eCSD[151:149]
            if (GenPurposePartition3Size != 0)
            {
                // Same sequence, at indexes 0x95 to 0x97 (149 to 151).
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 3 - Size: {1}", _parms.DutId, GenPurposePartition3Size);

                param[0] = 0x03950000 + ((GenPurposePartition3Size & 0xFF) << 8);           // eCSD[149] = GEN_PART_SIZE_3
                param[1] = 0x03960000 + ((GenPurposePartition3Size >> 8 & 0xFF) << 8);      // eCSD[150] = GEN_PART_SIZE_3
                param[2] = 0x03970000 + ((GenPurposePartition3Size >> 16 & 0xFF) << 8);     // eCSD[151] = GEN_PART_SIZE_3

                for (uint i = 0; i < 3; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, param[i], SdResponseType.R1b);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.DriverTimeout, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 3 - Time out error.", _parms.DutId));
                    }

                    // check the error bit in the status 
                    SdResponse resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
                    if ((resp.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2]
                            , resp.ResponseData[1], resp.ResponseData[0]);

                        throw new ViperExceptions.ViperException(ErrorCodes.DriverException, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 3 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition3Size, i));
                    }
                }
            }

            // Size -- general user 4 --  eCSD[154:152]
            if (GenPurposePartition4Size != 0)
            {
                // Same sequence, at indexes 0x98 to 0x9A (152 to 154).
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 4 - Size: {1}", _parms.DutId, GenPurposePartition4Size);
                param[0] = 0x03980000 + ((GenPurposePartition4Size & 0xFF) << 8);           // eCSD[152] = GEN_PART_SIZE_4
                param[1] = 0x03990000 + ((GenPurposePartition4Size >> 8 & 0xFF) << 8);      // eCSD[153] = GEN_PART_SIZE_4
                param[2] = 0x039A0000 + ((GenPurposePartition4Size >> 16 & 0xFF) << 8);     // eCSD[154] = GEN_PART_SIZE_4

                for (uint i = 0; i < 3; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, param[i], SdResponseType.R1b);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.DriverTimeout, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 4 - Time out error.", _parms.DutId));
                    }

                    // check the error bit in the status 
                    SdResponse resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
                    if ((resp.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp.ResponseData[3], resp.ResponseData[2]
                            , resp.ResponseData[1], resp.ResponseData[0]);

                        throw new ViperExceptions.ViperException(ErrorCodes.DriverException, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 4 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition4Size, i));
                    }
                }

            }

           
        }

        // Set eCSD[155] 0x01; // PARTITION_SETTING_COMPLETED 
        private void SetPartCompleted()
        {
            // Access 0x01 sets bit 0 at index 0x9B (155). Run calls this only after the sizes have
            // been written and read back, because the power cycle that follows makes the settings
            // take effect.
            const uint cCmd6Complete = 0x019B0100; // eCSD[155] = Partition Setting Completed = 0x01 - Set the bits

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cCmd6Complete, SdResponseType.R1b);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverTimeout, string.Format("DUT{0}: CMD6 - Set Partition Settings Completed - Time out error.", _parms.DutId));
            }

            // check the error bit in the status 
            SdResponse resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            // Unlike the other CMD13 checks, a switch error here is thrown without logging the
            // status bytes.
            if ((resp.ResponseData[0] & 0x80) == 0x80)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverException, string.Format("DUT{0}: CMD6 - Switch error - Setting Partition Settings Completed bit ", _parms.DutId));
            }
        }

        /// <summary>
        /// Rebuilds the four sizes from the given eCSD buffer and throws DriverVerifyFailed on the
        /// first one that differs from its property, checking them in order 1 to 4. The completed
        /// bit is compared last, and only when checkCompletionBit is true; Run passes false for the
        /// readback taken before the bit is set.
        /// </summary>
        private void VerifyPartitionSettings(byte[] ecsdData, bool checkCompletionBit = true)
        {
            // Three bytes per size, least significant first: eCSD[143..145] = 0x00, 0x00, 0x01
            // gives 0x010000 for partition 1.
            long genPurposePartition1Size = ecsdData[(int)EcsdField.eCSD143_GenPartSize1]
                                          + (ecsdData[(int)EcsdField.eCSD144_GenPartSize1] << 8)
                                          + (ecsdData[(int)EcsdField.eCSD145_GenPartSize1] << 16);
            long genPurposePartition2Size = ecsdData[(int)EcsdField.eCSD146_GenPartSize2]
                                               + (ecsdData[(int)EcsdField.eCSD147_GenPartSize2] << 8)
                                               + (ecsdData[(int)EcsdField.eCSD148_GenPartSize2] << 16);
            long genPurposePartition3Size = ecsdData[(int)EcsdField.eCSD149_GenPartSize3]
                                               + (ecsdData[(int)EcsdField.eCSD150_GenPartSize3] << 8)
                                               + (ecsdData[(int)EcsdField.eCSD151_GenPartSize3] << 16);
            long genPurposePartition4Size = ecsdData[(int)EcsdField.eCSD152_GenPartSize4]
                                               + (ecsdData[(int)EcsdField.eCSD153_GenPartSize4] << 8)
                                               + (ecsdData[(int)EcsdField.eCSD154_GenPartSize4] << 16);
            byte ePartitionSettingsCompleted = (byte)(ecsdData[(int)EcsdField.eCSD155_Partitions_Setting_Completed] & ECsd155PartitionSettingCompletedMask); // bit 0 only

            Logger.Info("DUT{0}  - From device  - GPP1-Size:0x{1:X} - GPP2-Size:0x{2:X} - GPP3-Size:0x{3:X} - GPP4-Size:0x{4:X}"
                            , _parms.DutId, genPurposePartition1Size, genPurposePartition2Size, genPurposePartition3Size, genPurposePartition4Size);
            Logger.Info("DUT{0}  - From device  - Complete:0x{1:X} "
                           , _parms.DutId, ecsdData[(int)EcsdField.eCSD155_Partitions_Setting_Completed]);


            if (GenPurposePartition1Size != genPurposePartition1Size)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverVerifyFailed,
                  string.Format("eCSD[145:143] General Purpose Partition 1 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition1Size, genPurposePartition1Size));
            }

            if (GenPurposePartition2Size != genPurposePartition2Size)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverVerifyFailed,
                string.Format("eCSD[148:146] General Purpose Partition 2 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition2Size, genPurposePartition2Size));
            }

            if (GenPurposePartition3Size != genPurposePartition3Size)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverVerifyFailed,
                string.Format("eCSD[151:149] General Purpose Partition 3 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition3Size, genPurposePartition3Size));
            }

            if (GenPurposePartition4Size != genPurposePartition4Size)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DriverVerifyFailed,
                string.Format("eCSD[154:152] General Purpose Partition 4 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition4Size, genPurposePartition4Size));
            }

            // The raw eCSD[155] byte is logged above, but only its bit 0 is compared here.
            if (checkCompletionBit && (byte)PartSettingCompleted != ePartitionSettingsCompleted)
               throw new ViperExceptions.ViperException(ErrorCodes.DriverVerifyFailed,
                   string.Format("eCSD[155] - Bit0:  Partition Settings Completed does not match- Expected: {0} - from eMMC {1}", (byte)PartSettingCompleted, ePartitionSettingsCompleted));
        
        }

        // Store General Parameters from Master to Job -  General Purpose Partition 1 Size eCSD[145:143]

        private bool StoreGen1UserParameter()
        {
            // Copies the master's three size bytes into the job property, least significant first,
            // and returns whether the result is nonzero. The property is overwritten even when the
            // result is 0, and the value lies between 0 and 0xFFFFFF.
            GenPurposePartition1Size = _emmcEcsd.EcsdData[(int)EcsdField.eCSD143_GenPartSize1];
            GenPurposePartition1Size += (UInt32)(_emmcEcsd.EcsdData[(int)EcsdField.eCSD144_GenPartSize1] << 8);
            GenPurposePartition1Size += (UInt32)(_emmcEcsd.EcsdData[(int)EcsdField.eCSD145_GenPartSize1] << 16);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Size = 0x{1:X}", _parms.DutId, GenPurposePartition1Size);

            if (GenPurposePartition1Size != 0)
                return true;
            return false;
        }

        // Store General Parameters from Master to Job - General Purpose Partition 2 Size eCSD[148:146]
        private bool StoreGen2UserParameter()
        {
            // Same as StoreGen1UserParameter, for eCSD[146..148] and partition 2.
            GenPurposePartition2Size = _emmcEcsd.EcsdData[(int)EcsdField.eCSD146_GenPartSize2];
            GenPurposePartition2Size += (UInt32)(_emmcEcsd.EcsdData[(int)EcsdField.eCSD147_GenPartSize2] << 8);
            GenPurposePartition2Size += (UInt32)(_emmcEcsd.EcsdData[(int)EcsdField.eCSD148_GenPartSize2] << 16);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Size = 0x{1:X}", _parms.DutId, GenPurposePartition2Size);
            if (GenPurposePartition2Size != 0)
                return true;
            return false;
        }

        // Store General Parameters from Master to Job - General Purpose Partition 3 Size eCSD[151:149]
        private bool StoreGen3UserParameter()
        {
            // Same as StoreGen1UserParameter, for eCSD[149..151] and partition 3.
            GenPurposePartition3Size = _emmcEcsd.EcsdData[(int)EcsdField.eCSD149_GenPartSize3];
            GenPurposePartition3Size += (UInt32)(_emmcEcsd.EcsdData[(int)EcsdField.eCSD150_GenPartSize3] << 8);
            GenPurposePartition3Size += (UInt32)(_emmcEcsd.EcsdData[(int)EcsdField.eCSD151_GenPartSize3] << 16);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Size = 0x{1:X}", _parms.DutId, GenPurposePartition3Size);
            if (GenPurposePartition3Size != 0)
                return true;
            return false;
        }

        // Store General Parameters from Master to Job - General Purpose Partition 4 Size eCSD[154:152]
        private bool StoreGen4UserParameter()
        {
            // Same as StoreGen1UserParameter, for eCSD[152..154] and partition 4.
            GenPurposePartition4Size = _emmcEcsd.EcsdData[(int)EcsdField.eCSD152_GenPartSize4];
            GenPurposePartition4Size += (UInt32)(_emmcEcsd.EcsdData[(int)EcsdField.eCSD153_GenPartSize4] << 8);
            GenPurposePartition4Size += (UInt32)(_emmcEcsd.EcsdData[(int)EcsdField.eCSD154_GenPartSize4] << 16);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Size = 0x{1:X}", _parms.DutId, GenPurposePartition4Size);
            if (GenPurposePartition4Size != 0)
                return true;
            return false;
        }
    }
}
