/*
 * Configures an eMMC programming driver: the constructor sets device defaults, and Init turns them
 * into one shared EmmcParameters object, the memory regions and the ordered lists of operations
 * that run before, during and after region processing. Validate checks the job settings and
 * records how many pages of each region the current image fills. Put and HandDownStringCommand
 * forward the text commands "algo_read" and "algo_lfm" to every pre- and post-region operation and
 * combine their replies into one status. CollectDeviceInfo turns the CID and final eCSD bytes into
 * JSON. Init must run before Put or CollectDeviceInfo, because only Init creates Parameters.
 */
using System.Collections;
using System.Collections.Generic;
using Sd;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using AlgoFoundation;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Linq;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using SdPhy;
using System.Collections.ObjectModel;

namespace eMMC
{
  /// <summary>
  /// Driver whose Configurable properties are settings; Init copies most of them into Parameters,
  /// which every operation object reads, so changes made after Init reach the operations only
  /// through Parameters.
  /// </summary>
  [DefaultDevice("DummyDev")]
  [DefaultManufacturer("AlneZo", "EVROLIA", 112U)]
  [Serializable]
  public class EmmcAlgo : BasicSdDriver
  {
    /// <summary>
    /// Starts as DefaultReadLfmSelection, which OverallValidate rejects with error 112, so a job
    /// must choose another value before it validates.
    /// </summary>
    [ProcessAttributes("eCSD operation setting:", "Select operation type for eCSD workflow", typeof (EcsdJobOperation))]
    public EcsdJobOperation EcsdJobOperation { get; set; }

    /// <summary>
    /// Null until Init builds it; the same instance goes to every operation, and Put later changes
    /// its JobType and LoadType.
    /// </summary>
    public EmmcParameters Parameters { get; set; }
    
    // Algo Requirements
    [Configurable("eMMC Version:", ConfigurationAccess.Optional, "eCSD[192]")]
    public eMMCVersionType EmmcVersion { get; set; }

    [Configurable(ConfigurationAccess.Optional)]
    public EmmcEraseMethod EraseMethod { get; set; }

    [Configurable(ConfigurationAccess.Optional)]
    public long EraseTimeoutMs { get; set; }

    // Memory Control Regions
    [Configurable("Size of Boot Partition 1", ConfigurationAccess.ReadOnly, "eCSD[226] * 128kB = NumBoot1Pages * page size", ConfigurationPresentation.Units_Kilo128)]
    public long NumBoot1Pages { get; set; }

    /// <summary>
    /// Shares the page scale of boot partition 1: the default 8192 pages × 512 bytes is 4,194,304
    /// bytes, which is 32 units of 128 kB. A value of zero makes Init create no Boot2 region and no
    /// Boot2 operations.
    /// </summary>
    [Configurable("Size of Boot Partition 2", ConfigurationAccess.ReadOnly, "eCSD[226] * 128kB = NumBoot2Pages * page size", ConfigurationPresentation.Units_Kilo128)]
    public long NumBoot2Pages { get; set; }
    
    /// <summary>
    /// Defaults to zero, and Init builds no region from this value.
    /// </summary>
    [Configurable("Size of RPMB", ConfigurationAccess.ReadOnly, "eCSD[168] * 128kB = NumRpmbPages * page size", ConfigurationPresentation.Units_Kilo128)]
    public long NumRpmbPages { get; set; }
    
    /// <summary>
    /// When true, Init creates the first general-purpose region and its write, read, verify and
    /// secure-verify operations; the other three flags act the same way for their regions.
    /// </summary>
    [Configurable("Enable Flag for General User Partition 1", ConfigurationAccess.Optional)]
    public bool GeneralUserPartition1Enabled { get; set; }
    
    [Configurable("Enable Flag for General User Partition 2", ConfigurationAccess.Optional)]
    public bool GeneralUserPartition2Enabled { get; set; }

    [Configurable("Enable Flag for General User Partition 3", ConfigurationAccess.Optional)]
    public bool GeneralUserPartition3Enabled { get; set; }

    [Configurable("Enable Flag for General User Partition 4", ConfigurationAccess.Optional)] 
    public bool GeneralUserPartition4Enabled { get; set; }

    [Configurable("Enhanced User Area Max Size", ConfigurationAccess.ReadOnly, "eCSD [159:157]", ConfigurationPresentation.Units_Kilo128)]
    public long EnhanceUserAreaMaxSize { get; set; }
    
    [Configurable("High Capacity Write Protect Groupe Size", ConfigurationAccess.ReadOnly, "eCSD[221]", ConfigurationPresentation.Units_Kilo128)]
    public long HighCapWriteProtGroupeSize { get; set; }

    [Configurable("High Capacity Erase Unit Size", ConfigurationAccess.ReadOnly, "eCSD[224]", ConfigurationPresentation.Units_Kilo128)]
    public long HighCapEraseUnitSize { get; set; }
  
    [Configurable(ConfigurationAccess.Constant)]
    public bool IsHsType { get; set; }

    [Configurable(ConfigurationAccess.Constant)]
    public uint AlgoTypeVersion { get; set; }
    
    [Configurable("Algo Version - Flavor Version", ConfigurationAccess.Settable, "Use this version for custom configuration of an existing generic support")]
    public uint AlgoFlavor { get; set; }
    
    /// <summary>
    /// Passed to every region that Init creates as its erased byte value.
    /// </summary>
    [Configurable("Device Blank State - Erased memory content", ConfigurationAccess.Optional, "eCSD[181]")]
    public byte BlankState { get; set; }
  
    [Configurable("Sector Count", ConfigurationAccess.Optional, "eCSD[215:212]")]
    public long PageSize { get; set; }
  
    /// <summary>
    /// Set to zero by the constructor; Init sizes every region with the static
    /// MinimumProgrammingPageSize4K instead.
    /// </summary>
    public long MinimumProgrammingPageSize { get; set; }

    public long BootMinimumProgrammingPageSizeDivider { get; set; }
  
    /// <summary>
    /// Filled in pages by StoreCurrentImageSizes each time Validate runs; zero means the current
    /// ranges hold no data for this region.
    /// </summary>
    [Configurable("Actual Image Sizes User", ConfigurationAccess.Static)]
    public long ActualImageSizesUser { get; set; }
    
    [Configurable("Actual Image Sizes Boot 1", ConfigurationAccess.Static)]
    public long ActualImageSizesBoot1 { get; set; }
    
    [Configurable("Actual Image Sizes Boot 2", ConfigurationAccess.Static)]
    public long ActualImageSizesBoot2 { get; set; }
    
    [Configurable("Actual Image Sizes General User 1", ConfigurationAccess.Static)]
    public long ActualImageSizesGeneralUser1 { get; set; }
    
    [Configurable("Actual Image Sizes General User 2", ConfigurationAccess.Static)]
    public long ActualImageSizesGeneralUser2 { get; set; }
    
    [Configurable("Actual Image Sizes General User 3", ConfigurationAccess.Static)]
    public long ActualImageSizesGeneralUser3 { get; set; }
    
    [Configurable("Actual Image Sizes General User 4", ConfigurationAccess.Static)] 
    public long ActualImageSizesGeneralUser4 { get; set; }
    
    /// <summary>
    /// OverallValidate accepts only 0x00, 0x10, 0x20, 0x30 and 0x40.
    /// </summary>
    [Configurable("Interface Drive Strength Configuration", ConfigurationAccess.Optional, "eCSD[185]")]
    public byte InterfaceDriveStrength { get; set; }
 
    [Configurable("BK Ops Default Value", ConfigurationAccess.Optional, "eCSD[163]")]
    public byte BkOpsDefaultValue { get; set; }
    
    [Configurable(ConfigurationAccess.Hidden)]
    public double BlankCheckTimeTurboBoost { get; set; }
    
    [Configurable(ConfigurationAccess.Hidden)]
    public double ProgrammingTimeTurboBoost { get; set; }
    
    [Configurable(ConfigurationAccess.Hidden)]
    public double VerifyTimeTurboBoost { get; set; }
    
    [Configurable(ConfigurationAccess.Hidden)]
    public double OverheadTimeTurboBoost { get; set; }

    /// <summary>
    /// The constructor sets this to eight zero bytes.
    /// </summary>
    [Configurable("FFU FW Version", ConfigurationAccess.Optional, "Holds the FFU Verison from file - needs to match after the update")]
    public byte[] FfuFileVersion { get; set; }
    public bool ForceHighSpeedMode { get; set; }

    [XmlIgnore]
    public Dictionary<string, IMechanism> EmmcMechanisms;

    [XmlIgnore]
    public Dictionary<string, List<IObjectAttribute>> EmmcAttributes;
    
    /// <summary>
    /// Stay null until Init assigns them; Boot1, Boot2 and the general-purpose regions stay null
    /// whenever their page count is zero or their enable flag is false.
    /// </summary>
    public MemoryRegionV3 User;
    public MemoryRegionV3 Boot1;
    public MemoryRegionV3 Boot2;
    public MemoryRegionV3 GeneralUser1;
    public MemoryRegionV3 GeneralUser2;
    public MemoryRegionV3 GeneralUser3;
    public MemoryRegionV3 GeneralUser4;
    public MemoryRegionV3 Rpmb;
    public MemoryRegionV4 FirmwareUpdate;

    public EmmcEcsdAndCo EmmcEcsd;
    
    /// <summary>
    /// A static field, so every instance shares it; Init passes it as the minimum programming size
    /// of every region it builds.
    /// </summary>
    public static long MinimumProgrammingPageSize4K = 4096;

    /// <summary>
    /// Sets defaults for a generic device and creates the empty operation and region lists that
    /// Init fills.
    /// </summary>
    public EmmcAlgo()
    {
      this.ReleaseStatus = DriverReleaseStatus.Production;
      this.PreRegionOperations = new List<IRun>();
      this.PreRegionOperationsSet2 = new List<IRun>();
      this.PostRegionOperations = new List<IRun>();
      this.PostRegionOperationsSet2 = new List<IRun>();
      this.MemoryRegions = new List<IMemoryRegion>();
      this.Name = "Standard eMMC support";
      EmmcVersion = eMMCVersionType.V500;
      AlgoTypeVersion = 10;
      Version = 32;
      AlgoFlavor = 0;      
      DeviceId = 0x7B7F;
      MemorySize = "64GByte";
      Manufacturer = ManufacturerList.DataIo;
      Keywords = "Dummy Algo - Algo Version 3";
      DeviceMenuName = "DummyAlgo";
      DevicePackage = "BGA153";
      AdapterListString = "110008,310008";
      this.NumUserPages = 0x747C000;
      this.ChipId = new byte[8]
      {
        0x11,
        0x22,
        0x33,
        0x44,
        0x55,
        0x66,
        0x77,
        0x88
      };
      EraseMethod = EmmcEraseMethod.Trim;
      this.IoVoltage = SdVoltage.Low;
      PartNamesString = "DummyAlgo";
      // Computed once, from the values set just above; a later change to AlgoFlavor or Version
      // does not change DriverId unless it is recomputed.
      DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
      DriverFeature = "User Data Area, Boot Partition 1 & 2; No ID check";
      IsEmmc = true;
      IsHsType = true;
      FootNotes = "Dummy Algo - No ID check";
      SdHc = true;
      this.InitTimeoutMs = 2000L;
      this.BusyTimeoutMs = 2000L;
      EraseTimeoutMs = 90000;
      MinimumProgrammingPageSize = 0L;
      this.PageSize = 512L;
      this.DataWidth = 8;
      this.DataMode = SdDataMode.StrobeOff;
      InterfaceDriveStrength = 0;
      this.NumBoot1Pages = 8192L;
      this.NumBoot2Pages = 8192L;
      this.NumRpmbPages = 0L;
      this.BootMinimumProgrammingPageSizeDivider = 1;
      GeneralUserPartition1Enabled = false;
      GeneralUserPartition2Enabled = false;
      GeneralUserPartition3Enabled = false;
      GeneralUserPartition4Enabled = false;
      EnhanceUserAreaMaxSize = 0;
      // This default makes OverallValidate fail until a real eCSD operation is selected.
      EcsdJobOperation = EcsdJobOperation.DefaultReadLfmSelection;
      BlankState = 0;
      this.JobProcessEnum = JobProgVerifyProcess.Default;
      this.JobBceProcessEnum = JobBceProcess.Blank;
      this.JobSecureProcessEnum =  JobSecureProcess.Default;
      BlankCheckTimeTurboBoost = 0.11;
      ProgrammingTimeTurboBoost = 0.11;
      VerifyTimeTurboBoost = 0.11;
      OverheadTimeTurboBoost = 0.11;
      FfuFileVersion = new byte[8];
      // Lists the ten bus pins that an 8-bit data width uses: clock, command and DATA0 to DATA7.
      PinResourceFilter = new string[10]
      {
        "CLK",
        "CMD",
        "DATA0",
        "DATA1",
        "DATA2",
        "DATA3",
        "DATA4",
        "DATA5",
        "DATA6",
        "DATA7"
      };
      // EmmcEcsd is shared by the eCSD-related operations; Init calls its Init before any of them
      // is created.
      this.EmmcEcsd = new EmmcEcsdAndCo();
      this.AlgoVersioning = new AlgoVersioning("null");
      this.AlgoPerformance = new AlgoPerformance();
    }

    /// <summary>
    /// Builds Parameters, the regions and the operation lists. Every call appends to the lists that
    /// the constructor created, so a second call leaves duplicate regions and operations in them.
    /// </summary>
    public override void Init()
    {
      EmmcEcsd.Init();
            
      AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
      PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
      if (DoubleSpeedLicense)
        SdFpgaDesign.Logger.Info("TurboBoost license available");
      else 
        SdFpgaDesign.Logger.Info("No TurboBoost license available.");
      // Set before Parameters is built so that the snapshot below carries the chosen clock.
      ClockSpeed = DoubleSpeedLicense ? SdClock.TurboBoost : SdClock.Normal;
      // Value-type settings are copied here, so later changes to properties such as PageSize do
      // not reach Parameters; ChipId is an array, so the array itself is shared. BaseAlgoRef gives
      // the operations a path back to this driver.
      this.Parameters = new EmmcParameters()
      {
        SdHc = this.SdHc,
        PageSize = this.PageSize,
        DataWidth = (SdDataWidth) this.DataWidth,
        DataMode = this.DataMode,
        ClockSpeed = this.ClockSpeed,
        InitTimeoutMs = this.InitTimeoutMs,
        BusyTimeoutMs = this.BusyTimeoutMs,
        Simulate = this.SimulateDevice,
        IoVoltage = this.IoVoltage,
        IsHsType = this.IsHsType,
        ChipId = this.ChipId,
        BlankState = this.BlankState,
        NumUserPages = this.NumUserPages,
        NumBoot1Pages = this.NumBoot1Pages,
        NumBoot2Pages = this.NumBoot2Pages,
        EraseTimeoutMs = this.EraseTimeoutMs,
        DutId = this.DutId,
        JobType = this.EcsdJobOperation,
        EmmcVersion = this.EmmcVersion,
        EnhUserDataAreaMaxSize = this.EnhanceUserAreaMaxSize,
        HighCapWriteProtGroupeSize = this.HighCapWriteProtGroupeSize,
        HighCapEraseUnitSize = this.HighCapEraseUnitSize,
        InterfaceDriveStrength = this.InterfaceDriveStrength,
        BaseAlgoRef = this
      };

      // The user area always exists and is added first, so it is region index 0 in MemoryRegions.
      User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize4K, false, 0L);
      // A boot region exists only when its page count is nonzero; the matching operation blocks
      // further down use the same test, so they never touch a null region.
      if (NumBoot1Pages != 0L)
        Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState,
          MinimumProgrammingPageSize4K, false, 0L);
      if (NumBoot2Pages != 0L)
        Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState,
          MinimumProgrammingPageSize4K, false, 0L);

      // The order of adding is User, Boot1, Boot2, then the enabled general-purpose regions.
      MemoryRegions.Add(User);
      if (NumBoot1Pages != 0L) MemoryRegions.Add(Boot1);
      if (NumBoot2Pages != 0L) MemoryRegions.Add(Boot2);

      // PowerUp and PowerDown must exist before the partition-config step below, which receives
      // both of them.
      this.PowerUp = new EmmcPowerUpOperation(this.SdApi, this.Parameters);
      this.PowerDown = new EmmcPowerDownOperation(this.SdApi, this.Parameters);
      IRun initCard = new EmmcInitCardOperation(this.SdApi, this.Parameters, this.EmmcEcsd);
      this.PreRegionOperations.Add(initCard);
      // Write reliability has to be set before the partition setting is completed.
      this.PreRegionOperations.Add(new EmmcEcsd167WriteRelSetting(this.SdApi, this.Parameters, this.EmmcEcsd));
      // Receives the power-down and power-up operations and the same initCard instance that was
      // queued first, so it can reuse them instead of building its own.
      this.PreRegionOperations.Add(new EmmcEcsd136_156PartitionConfigNoEnhancement(this.SdApi, this.Parameters, this.EmmcEcsd, this.PowerDown, this.PowerUp, initCard));
      this.PreRegionOperations.Add(new EmmcEcsd162ResetPinConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PreRegionOperations.Add(new EmmcEcsd163BkopsEnable(this.SdApi, this.Parameters, this.EmmcEcsd));

      // The erase method is taken from EraseMethod as it stands at this point in Init.
      this.EraseOperation = new EmmcEraseOperationFull(this.SdApi, this.Parameters, this.EmmcEcsd, this.EraseMethod);
      
      // Only the user area and the boot regions get a blank-check operation; the general-purpose
      // regions get none here.
      User.BlankCheckOperation.Add(new EmmcBlankCheckOperation(SdApi, Parameters));
      this.PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PreRegionOperationsSet2.Add(new EmmcDummyOperation(this.SdApi, this.Parameters, this.EmmcEcsd));

      //Operations with Read/Write/Verify
      User.Operations.Add(new EmmcWriteOperation(this.SdApi, this.Parameters, 0));
      User.Operations.Add(new EmmcReadOperation(this.SdApi, this.Parameters));
      User.Operations.Add(new EmmcVerifyOperation(this.SdApi, this.Parameters));

      // Each boot region gets its own write, read, verify and blank-check operations, plus a
      // second verify instance as its secure-verify step.
      if (NumBoot1Pages != 0L)
      {
        Boot1.Operations.Add(new EmmcBoot1WriteOperation(this.SdApi, this.Parameters));
        Boot1.Operations.Add(new EmmcBoot1ReadOperation(this.SdApi, this.Parameters));
        Boot1.Operations.Add(new EmmcBoot1VerifyOperation(this.SdApi, this.Parameters));
        Boot1.BlankCheckOperation.Add(new EmmcBoot1BlankCheckOperation(this.SdApi, this.Parameters));
        Boot1.SecureVerifyOperation.Add(new EmmcBoot1VerifyOperation(this.SdApi, this.Parameters));
      }

      if (NumBoot2Pages != 0L)
      {
        Boot2.Operations.Add(new EmmcBoot2WriteOperation(this.SdApi, this.Parameters));
        Boot2.Operations.Add(new EmmcBoot2ReadOperation(this.SdApi, this.Parameters));
        Boot2.Operations.Add(new EmmcBoot2VerifyOperation(this.SdApi, this.Parameters));
        Boot2.BlankCheckOperation.Add(new EmmcBoot2BlankCheckOperation(this.SdApi, this.Parameters));
        Boot2.SecureVerifyOperation.Add(new EmmcBoot2VerifyOperation(this.SdApi, this.Parameters));
      }

      // The general-purpose regions are built from NumUserPages and are added after the boot
      // regions in MemoryRegions.
      if (GeneralUserPartition1Enabled)
      {
        GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General Purpose Partition 1", NumUserPages, PageSize, 0, BlankState,
          MinimumProgrammingPageSize4K, false, 0L);
        MemoryRegions.Add(GeneralUser1);
        GeneralUser1.Operations.Add(new EmmcGeneralUser1WriteOperation(this.SdApi, this.Parameters));
        GeneralUser1.Operations.Add(new EmmcGeneralUser1ReadOperation(this.SdApi, this.Parameters));
        GeneralUser1.Operations.Add(new EmmcGeneralUser1VerifyOperation(this.SdApi, this.Parameters));
        GeneralUser1.SecureVerifyOperation.Add(new EmmcGeneralUser1VerifyOperation(this.SdApi, this.Parameters));
      }

      if (GeneralUserPartition2Enabled)
      {
        GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General Purpose Partition 2", NumUserPages, PageSize, 0, BlankState,
          MinimumProgrammingPageSize4K, false, 0L);
        MemoryRegions.Add(GeneralUser2);
        GeneralUser2.Operations.Add(new EmmcGeneralUser2WriteOperation(this.SdApi, this.Parameters));
        GeneralUser2.Operations.Add(new EmmcGeneralUser2ReadOperation(this.SdApi, this.Parameters));
        GeneralUser2.Operations.Add(new EmmcGeneralUser2VerifyOperation(this.SdApi, this.Parameters));
        GeneralUser2.SecureVerifyOperation.Add(new EmmcGeneralUser2VerifyOperation(this.SdApi, this.Parameters));
      }

      if (GeneralUserPartition3Enabled)
      {
        GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General Purpose Partition 3", NumUserPages, PageSize, 0, BlankState,
          MinimumProgrammingPageSize4K, false, 0L);
        MemoryRegions.Add(GeneralUser3);
        GeneralUser3.Operations.Add(new EmmcGeneralUser3WriteOperation(this.SdApi, this.Parameters));
        GeneralUser3.Operations.Add(new EmmcGeneralUser3ReadOperation(this.SdApi, this.Parameters));
        GeneralUser3.Operations.Add(new EmmcGeneralUser3VerifyOperation(this.SdApi, this.Parameters));
        GeneralUser3.SecureVerifyOperation.Add(new EmmcGeneralUser3VerifyOperation(this.SdApi, this.Parameters));
      }

      if (GeneralUserPartition4Enabled)
      {
        GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General Purpose Partition 4", NumUserPages, PageSize, 0, BlankState,
          MinimumProgrammingPageSize4K, false, 0L);
        MemoryRegions.Add(GeneralUser4);
        GeneralUser4.Operations.Add(new EmmcGeneralUser4WriteOperation(this.SdApi, this.Parameters));
        GeneralUser4.Operations.Add(new EmmcGeneralUser4ReadOperation(this.SdApi, this.Parameters));
        GeneralUser4.Operations.Add(new EmmcGeneralUser4VerifyOperation(this.SdApi, this.Parameters));
        GeneralUser4.SecureVerifyOperation.Add(new EmmcGeneralUser4VerifyOperation(this.SdApi, this.Parameters));
      }

      // The post-region steps are added in this order: firmware config, write-protect config,
      // reading the final eCSD, power-down notification, then the CRC step.
      this.PostRegionOperations.Add(new EmmcEcsd169FwConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PostRegionOperations.Add(new EmmcEcsd173174WpConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PostRegionOperations.Add(new EmmcReadFinalEcsd(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PostRegionOperations.Add(new EmmcPowerDownNotification(this.SdApi, this.Parameters, this.EmmcEcsd));
      this.PostRegionOperations.Add(new EmmcStandAloneCrc(this.SdApi, this.Parameters, this.EmmcEcsd));
      // Uses a separate EmmcVerifyOperation instance from the one in User.Operations.
      User.SecureVerifyOperation.Add(new EmmcVerifyOperation(this.SdApi, this.Parameters));
      this.PostRegionOperationsSet2.Add(new EmmcDummyOperation(this.SdApi, this.Parameters, this.EmmcEcsd));
    }

    /// <summary>
    /// Returns true when OverallValidate found problems. The image sizes are stored whatever the
    /// result.
    /// </summary>
    public override bool Validate(ref Collection<DriverValidationError> errors)
    {
      bool result = OverallValidate(ref errors);

      // Store Current Parameters (by Operation Set)
      StoreCurrentImageSizes(this.MemoryRanges, this.PageSize);
      return result;
    }

    /// <summary>
    /// For each region index, keeps the highest end page among the ranges, using integer division,
    /// so a range that ends partway through a page is rounded down. For example, a range at offset
    /// 0 with length 1,049,088 and pageSize 512 gives 2049; one that ends at byte 1000 gives 1.
    /// When currentRange is not empty, a pageSize of zero throws DivideByZeroException.
    /// </summary>
    public void StoreCurrentImageSizes(IList<MemoryRange> currentRange, long pageSize)
    {
      // Reset first, so a region with no range in the current set reports zero instead of a value
      // left from an earlier call.
      this.ActualImageSizesUser = 0;
      this.ActualImageSizesBoot1 = 0;
      this.ActualImageSizesBoot2 = 0;
      this.ActualImageSizesGeneralUser1 = 0;
      this.ActualImageSizesGeneralUser2 = 0;
      this.ActualImageSizesGeneralUser3 = 0;
      this.ActualImageSizesGeneralUser4 = 0;
      foreach (MemoryRange range in currentRange)
      {
        // Region indexes 0 to 6 map to User, Boot1, Boot2 and general-purpose partitions 1 to 4;
        // ranges with any other index are ignored.
        if (range.MemoryRegionIndex == 0 && (this.ActualImageSizesUser < (range.StartByteOffset + range.ByteLength) / pageSize))
        {
          this.ActualImageSizesUser = (range.StartByteOffset + range.ByteLength) / pageSize;
        }
        if (range.MemoryRegionIndex == 1 && (this.ActualImageSizesBoot1 < (range.StartByteOffset + range.ByteLength) / pageSize))
        {
          this.ActualImageSizesBoot1 = (range.StartByteOffset + range.ByteLength) / pageSize;
        }
        if (range.MemoryRegionIndex == 2 && (this.ActualImageSizesBoot2 < (range.StartByteOffset + range.ByteLength) / pageSize))
        {
          this.ActualImageSizesBoot2 = (range.StartByteOffset + range.ByteLength) / pageSize;
        }
        if (range.MemoryRegionIndex == 3 && (this.ActualImageSizesGeneralUser1 < (range.StartByteOffset + range.ByteLength) / pageSize))
        {
          this.ActualImageSizesGeneralUser1 = (range.StartByteOffset + range.ByteLength) / pageSize;
        }
        if (range.MemoryRegionIndex == 4 && (this.ActualImageSizesGeneralUser2 < (range.StartByteOffset + range.ByteLength) / pageSize))
        {
          this.ActualImageSizesGeneralUser2 = (range.StartByteOffset + range.ByteLength) / pageSize;
        }
        if (range.MemoryRegionIndex == 5 && (this.ActualImageSizesGeneralUser3 < (range.StartByteOffset + range.ByteLength) / pageSize))
        {
          this.ActualImageSizesGeneralUser3 = (range.StartByteOffset + range.ByteLength) / pageSize;
        }
        if (range.MemoryRegionIndex == 6 && (this.ActualImageSizesGeneralUser4 < (range.StartByteOffset + range.ByteLength) / pageSize))
        {
          this.ActualImageSizesGeneralUser4 = (range.StartByteOffset + range.ByteLength) / pageSize;
        }
      }
    }

    /// <summary>
    /// Returns true when at least one check failed. Every check runs and adds its own error, so a
    /// caller sees all the problems at once, with codes 112, 110 and 185.
    /// </summary>
    public bool OverallValidate(ref Collection<DriverValidationError> errors)
    {
      bool result = false;

      if (this.EcsdJobOperation == EcsdJobOperation.DefaultReadLfmSelection)
      {
        errors.Add(new DriverValidationError(112, "Process - eCSD operation setting: Please select a valid Processing type for this job."));
        result = true;
      }
      // Both enums are compared by their numeric values. A verify-only job that also keeps the
      // Blank erase choice, which is the constructor default, is rejected.
      if (Convert.ToInt32(this.JobProcessEnum) == (int)JobProgVerifyProcess.VerifyOnly && Convert.ToInt32(this.JobBceProcessEnum) == (int)JobBceProcess.Blank)
      {
        errors.Add(new DriverValidationError(110, "Process - Erase Selection: Verify Only job, but Erase has been selected as well."));
        result = true;
      }
      // For example, 0x15 fails and the message shows it as "0x15".
      if (this.InterfaceDriveStrength != 0x00 && this.InterfaceDriveStrength != 0x10 &&
          this.InterfaceDriveStrength != 0x20 && this.InterfaceDriveStrength != 0x30 &&
          this.InterfaceDriveStrength != 0x40)
      {
        errors.Add(new DriverValidationError(185, $"InterfaceDriveStrength = 0x{this.InterfaceDriveStrength:X2} - Invalid Value - must be 0, 0x10, 0x20, 0x30 or 0x40."));
        result = true;
      }
      return result;
    }
        
    /// <summary>
    /// Calls Validate on every operation in all four lists without stopping early, so each one adds
    /// its errors; returns true if any of them reported a failure.
    /// </summary>
    public bool ValidateOperations(
      ref Collection<DriverValidationError> errors,
      IList<IRun> pre,
      IList<IRun> preSet2,
      IList<IRun> post,
      IList<IRun> postSet2)
    {
      bool failed = false;
      int count = pre.Count;
      for (int index = 0; index < count; ++index)
      {
        if (pre[index].Validate(errors))
          failed = true;
      }
      count = preSet2.Count;
      for (int index = 0; index < count; ++index)
      {
        if (preSet2[index].Validate(errors))
          failed = true;
      }
      count = post.Count;
      for (int index = 0; index < count; ++index)
      {
        if (post[index].Validate(errors))
          failed = true;
      }
      count = postSet2.Count;
      for (int index = 0; index < count; ++index)
      {
        if (postSet2[index].Validate(errors))
          failed = true;
      }
      return failed;
    }
    
    /// <summary>
    /// Version, AlgoTypeVersion and AlgoFlavor are joined with no separator: DeviceId 5,
    /// AlgoTypeVersion 10, Version 32 and flavor 0 give "L5_V10320_…". Every hyphen and space in
    /// the finished name, including those in the menu name and the package, becomes an underscore.
    /// </summary>
    public string GetMemoryRangeFileName()
    {
      return
        $"L{this.DeviceId}_V{this.AlgoTypeVersion}{this.Version}{this.AlgoFlavor}_{Manufacturer.ManufacturerIdentifier}_{DeviceMenuName}_{DevicePackage}.algpkg"
          .Replace("-", "_").Replace(" ", "_");
    }
    
    /// <summary>
    /// Keeps only the entries that are exactly six digits long. "110008,310008" gives [110008,
    /// 310008], while " 310008", which has a leading space and so seven characters, is skipped
    /// without any message. A null or empty string gives an empty list.
    /// </summary>
    public List<uint> CreateAdapterListFromAdapterString(string adapterListString)
    {
      string[] adapterStrings = new string[0];
      if (!string.IsNullOrEmpty(adapterListString))
        adapterStrings = adapterListString.Split(',');

      List<uint> adapterList = new List<uint>();
      int count = adapterStrings.Length;
      for (int index = 0; index < count; ++index)
      {
        if (adapterStrings[index].Length == 6 && adapterStrings[index].All(char.IsDigit))
        {
          adapterList.Add(Convert.ToUInt32(adapterStrings[index], 10));
        }
      }
      return adapterList;
    }

    /// <summary>
    /// Splits on commas with no trimming and no filtering, so "A,,B" gives "A", "" and "B"; a null
    /// or empty string gives an empty list.
    /// </summary>
    public List<string> CreatePartNamesListFromPartNamesString(string partNamesString)
    {
      string[] names = new string[0];
      if (!string.IsNullOrEmpty(partNamesString))
        names = partNamesString.Split(',');

      List<string> partNamesList = new List<string>();
      int count = names.Length;
      for (int index = 0; index < count; ++index)
      {
        partNamesList.Add(names[index]);
      }

      return partNamesList;
    }

    /// <summary>
    /// Makes the same clock choice as Init but from the argument. It sets only the driver's
    /// ClockSpeed; Parameters.ClockSpeed is not touched here.
    /// </summary>
    public void InitFpgaParameter(bool parameter)
    {
      if (parameter)
        SdFpgaDesign.Logger.Info("TurboBoost license available");
      else
        SdFpgaDesign.Logger.Info("No TurboBoost license available."); 
      ClockSpeed = parameter ? SdClock.TurboBoost : SdClock.Normal;
    }

    /// <summary>
    /// Only "algo_read" and "algo_lfm" are acted on; any other command returns "unknown command"
    /// without reaching the operations. Parameters must already exist, so Init has to run first.
    /// </summary>
    public override string Put(string cmd)
    {
      SdFpgaDesign.Logger.Info("Dut {0}: AlgoEmmc --> Put(string cmd) is called with: '{1}'", this.DutId, cmd);
      string status = "unknown command";
      // Sets JobType and LoadType in Parameters before forwarding, so the operations see the read
      // setup when they handle the command.
      if (cmd == "algo_read")
      {
        SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
        this.Parameters.JobType = EcsdJobOperation.DefaultReadLfmSelection;
        this.Parameters.LoadType = LoadOperationFlag.ReadFromDevice;
        status = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        // Resets the erase and secure selections to Default after forwarding, whatever status came
        // back.
        this.JobBceProcessEnum = JobBceProcess.Default;
        this.JobSecureProcessEnum = JobSecureProcess.Default;
      }
      if (cmd == "algo_lfm")
      {
        SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
        this.Parameters.JobType = EcsdJobOperation.DefaultReadLfmSelection;
        this.Parameters.LoadType = LoadOperationFlag.LoadFromMaster;
        status = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        this.JobBceProcessEnum = JobBceProcess.Default;
        this.JobSecureProcessEnum = JobSecureProcess.Default;
      }
      return status;
    }

    /// <summary>
    /// Access all Operations in all sets of operations to determine by 'cmd' which operation class processes
    /// this command. Status return "ok" if one operation class handels the command.
    /// </summary>
    /// <param name="cmd">A command string describing the master operation as a one liner text strings.</param>
    /// <returns>Status - "ok", "fail" or "unknown command".</returns>
    public string HandDownStringCommand(string cmd, IList<IRun> pre, IList<IRun> preSet2, IList<IRun> post, IList<IRun> postSet2)
    {
      // The status only moves forward: "ok" replaces "unknown command" but never replaces "fail",
      // and any other reply is ignored. For example, if the pre operations reply "unknown command"
      // and then "ok", and a post operation replies "fail", the result is "fail".
      string status = "unknown command";
      int count = pre.Count();
      // Every loop tests for "fail", so after the first failure no further operation in any of the
      // four lists receives the command.
      for (int index = 0; index < count && status != "fail"; ++index)
      {
        switch (pre[index].Put(cmd))
        {
          case "ok":
            if (status == "unknown command")
            {
              status = "ok";
              continue;
            }
            continue;
          case "fail":
            status = "fail";
            continue;
          default:
            continue;
        }
      }
      
      count = preSet2.Count();
      for (int index = 0; index < count && status != "fail"; ++index)
      {
        switch (preSet2[index].Put(cmd))
        {
          case "ok":
            if (status == "unknown command")
            {
              status = "ok";
              continue;
            }
            continue;
          case "fail":
            status = "fail";
            continue;
          default:
            continue;
        }
      }
      
      count = post.Count();
      for (int index = 0; index < count && status != "fail"; ++index)
      {
        switch (post[index].Put(cmd))
        {
          case "ok":
            if (status == "unknown command")
            {
              status = "ok";
              continue;
            }
            continue;
          case "fail":
            status = "fail";
            continue;
          default:
            continue;
        }
      }
      
      count = postSet2.Count();
      for (int index = 0; index < count && status != "fail"; ++index)
      {
        switch (postSet2[index].Put(cmd))
        {
          case "ok":
            if (status == "unknown command")
            {
              status = "ok";
              continue;
            }
            continue;
          case "fail":
            status = "fail";
            continue;
          default:
            continue;
        }
      }
      return status;
    }

    /// <summary>
    /// Places each part at a power-of-two weight: deviceId × 2^40, version × 2^32, algoTversion ×
    /// 2^20 and algoFlavour × 2^8. For example, 2, 3, 1 and 1 give 2·2^40 + 3·2^32 + 2^20 + 256.
    /// The parts stay apart only while algoFlavour is below 2^12, algoTversion below 2^12 and
    /// version below 2^8.
    /// </summary>
    public ulong CalculateDriverId(uint deviceId, uint version, uint algoTversion, uint algoFlavour)
    {
      return (ulong)deviceId * 1099511627776ul + (ulong)version * 4294967296ul + (ulong)algoTversion * 1048576ul +
             (ulong)algoFlavour * 256ul;
    }
    
    /// <summary>
    /// Needs at least 16 bytes in Parameters.Cid and 512 in EmmcEcsd.EcsdFinalData; fewer throws
    /// IndexOutOfRangeException. It also writes a line to the console.
    /// </summary>
    public override string CollectDeviceInfo()
    {
      Console.WriteLine("Collect Logs from Algo.");
      string cidString = "CID(127-0):";
      // The CID is written from byte 15 down to byte 0, joined by hyphens with none after the
      // last, so Cid[15] comes first in the text.
      for (int index = 0; index < 16; ++index)
      {
        cidString += (index != 15)
          ? $"{Parameters.Cid[15 - index]:X2}-" 
          : $"{Parameters.Cid[15 - index]:X2}";
      } 
      
      string ecsdString = "eCSD(0-511):";
      // The eCSD is written from byte 0 up to byte 511, in the same hyphen-joined two-digit hex
      // form.
      for (int index = 0; index < 512; ++index)
      {
        ecsdString += (index != 511) 
          ? $"{EmmcEcsd.EcsdFinalData[index]:X2}-" 
          : $"{EmmcEcsd.EcsdFinalData[index]:X2}";
      }
      // The JSON has three members: Version set to 2, and the two hex strings as Cid and Ecsd.
      return Newtonsoft.Json.JsonConvert.SerializeObject(new { Version = 2, Cid = cidString, Ecsd = ecsdString });
    }
  }
}
