using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace Sd
{
    /// <summary>
    /// Base of the SD and eMMC drivers: the description of the device and the driver that the host reads,
    /// the SD bus the host hands in, the job settings the host sets, and the operations and memory regions
    /// that Init builds and the host then runs.
    /// </summary>
    [Serializable]
    public abstract class BasicSdDriver
    {
        // Device and driver description.
        public string Name { get; set; }
        public uint Version { get; set; }
        public uint DeviceId { get; set; }
        public ulong DriverId { get; set; }
        public string DriverFeature { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public Manufacturer Manufacturer { get; set; }
        public string MemorySize { get; set; }
        public string Keywords { get; set; }
        public string DeviceMenuName { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public List<uint> AdapterIds { get; set; }
        public string PartNamesString { get; set; }
        public List<string> PartNames { get; set; }
        public string FootNotes { get; set; }
        public string[] PinResourceFilter { get; set; }
        public bool IsEmmc { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public IDriverPerformance AlgoPerformance { get; set; }

        // Device geometry and bus settings.
        public long NumUserPages { get; set; }
        public byte[] ChipId { get; set; }
        public bool SdHc { get; set; }
        public int DataWidth { get; set; }
        public SdDataMode DataMode { get; set; }
        public SdVoltage IoVoltage { get; set; }
        public SdClock ClockSpeed { get; set; }
        public long InitTimeoutMs { get; set; }
        public long BusyTimeoutMs { get; set; }

        /// <summary>The TurboBoost (double speed) licence of the programmer; only the licence grants it.</summary>
        public bool DoubleSpeedLicense { get; internal set; }

        // Set by the host.
        public VhdlSdApi SdApi { get; set; }
        public int DutId { get; set; }
        public bool SimulateDevice { get; set; }
        public Enum JobProcessEnum { get; set; }
        public Enum JobBceProcessEnum { get; set; }
        public Enum JobSecureProcessEnum { get; set; }
        public IList<MemoryRange> MemoryRanges { get; set; } = new List<MemoryRange>();

        // Built by Init and run by the host.
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public IList<IRun> PreRegionOperations { get; set; }
        public IList<IRun> PreRegionOperationsSet2 { get; set; }
        public IList<IRun> PostRegionOperations { get; set; }
        public IList<IRun> PostRegionOperationsSet2 { get; set; }
        public IList<IMemoryRegion> MemoryRegions { get; set; }

        public abstract void Init();

        /// <summary>Adds the errors of the job settings to errors; true when any was found.</summary>
        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        public abstract string Put(string cmd);

        public abstract string CollectDeviceInfo();
    }

    /// <summary>
    /// The operations that can be performed on the card's CSD register.
    /// </summary>
    public enum CsdJobOperation
    {
        /// <summary>
        /// No selection has been made.
        /// </summary>
        DefaultReadLfmSelection = 0xFF
    }
}
