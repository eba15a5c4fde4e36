// Stand-in for the host software's driver interface: the types a driver is built against and the host
// calls. The host itself is not here; example/EmmcHost does its part.
using System;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        bool Optional { get; }
        bool Enabled { get; set; }
        string Name { get; }
        bool ModifiesDevice { get; }
        bool Validate(Collection<DriverValidationError> errors);
        bool Test(Collection<DriverValidationError> errors);
        string Get(string msg);
        string Put(string cmd);
    }

    public interface IRun : IOperation
    {
        bool RunSerial { get; }
        void Run();
    }

    public interface IMemoryRegion
    {
        long SliceSizeBytes { get; }
    }

    public interface IMultiSlice
    {
        long SliceOffset { get; }
        long NumberOfSlices { get; }
        byte[] Data { get; }
    }

    public interface ISliceOperation : IOperation
    {
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
    }

    public interface ISliceOperationV3 : ISliceOperation
    {
        void EndRange(int[] rangeCrc);
    }

    public interface IConsumeData : ISliceOperation
    {
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange();
    }

    public interface IProduceData : ISliceOperation
    {
        void Read(IMultiSlice slice);
        void EndRange();
    }

    public interface IConsumeDataV3 : ISliceOperationV3
    {
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
    }

    public interface IProduceDataV3 : ISliceOperationV3
    {
        void Read(IMultiSlice slice);
    }

    /// <summary>A check of the device against a pattern: the host repeats RepeatData over each slice.</summary>
    public interface IRepeatDataV3 : ISliceOperationV3
    {
        long RepeatLength { get; }
        byte[] RepeatData { get; }
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
    }

    public interface IDriverPerformance
    {
        double EraseTime { get; }
        double BlankCheckTime { get; }
        double ProgrammingTime { get; }
        double VerifyTime { get; }
        double OverheadTime { get; }
    }

    public enum Severity { Fail }

    public class DriverValidationError
    {
        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public DriverValidationError(Severity severity, string message) : this(0, message)
        {
        }

        public int Code { get; }
        public string Message { get; }

        public override string ToString() => $"{Code}: {Message}";
    }

    public enum ConfigurationAccess
    {
        Optional, LocalConfigurable, ConfigurationOperator, Expert, Static, ReadWrite, ReadOnly, NormalUser,
        AdvancedModeOnly, Hidden, ReadWriteLocal, SystemConfigurable, SpecialOperator, Constant, ReadWriteRemote,
        DriverTest, BoardWriteOnlyHidden, BoardWriteOnly, Settable, Sequence, DisplayOnly, TestPlan,
        TestEngineEditAccess, PPSetupRead, PPSetupWrite
    }

    public enum ConfigurationPresentation
    {
        Units_Kilo128, Hex, Hexadecimal = Hex, HexValue = Hex, IntegerValue
    }

    public enum Condition { Equal }

    /// <summary>Marks a setting that the host's job settings may set.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(ConfigurationAccess access)
        {
            Access = access;
        }

        public ConfigurableAttribute(string title, ConfigurationAccess access, string description = null) : this(access)
        {
        }

        public ConfigurableAttribute(string title, ConfigurationAccess access, string description, ConfigurationPresentation presentation) : this(access)
        {
        }

        public ConfigurableAttribute(string title, ConfigurationAccess access, string description, string group, ConfigurationPresentation presentation) : this(access)
        {
        }

        public ConfigurationAccess Access { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string title, Condition condition, object value)
        {
        }
    }

    /// <summary>Marks the job process setting of a driver.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ProcessAttributesAttribute : Attribute
    {
        public ProcessAttributesAttribute(string title, string description, Type enumType)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultDeviceAttribute : Attribute
    {
        public DefaultDeviceAttribute(string device)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultManufacturerAttribute : Attribute
    {
        public DefaultManufacturerAttribute(string name, string alias, uint id)
        {
        }
    }

    public enum DriverReleaseStatus { Production }

    public enum JobProgVerifyProcess { Default, VerifyOnly }

    public enum JobBceProcess { Default, Blank }

    public enum JobSecureProcess { Default }

    [Serializable]
    public class Manufacturer
    {
        public Manufacturer(string manufacturerIdentifier)
        {
            ManufacturerIdentifier = manufacturerIdentifier;
        }

        public string ManufacturerIdentifier { get; }
    }

    public static class ManufacturerList
    {
        public static readonly Manufacturer DataIo = new Manufacturer("DataIO");
    }

    [Serializable]
    public class AlgoVersioning
    {
        public AlgoVersioning(string version)
        {
        }
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    using System.Collections.Generic;
    using DataIO.Viper.DriverInterface.Driver;

    /// <summary>A memory region of the device: its slices and the operations the host runs on it.</summary>
    [Serializable]
    public class MemoryRegionV3 : IMemoryRegion
    {
        public MemoryRegionV3(string name, long numSlices, long sliceSize, long startAddress, byte blankState,
            long minSubRangeSize, bool singleImagePerRegion, long memoryMapOffset)
        {
            Name = name;
            NumSlices = numSlices;
            SliceSizeBytes = sliceSize;
            BlankState = blankState;
        }

        public string Name { get; }
        public long NumSlices { get; }
        public long SliceSizeBytes { get; }
        public byte BlankState { get; }
        public List<IOperation> Operations { get; } = new List<IOperation>();
        public List<IOperation> BlankCheckOperation { get; } = new List<IOperation>();
        public List<IOperation> SecureVerifyOperation { get; } = new List<IOperation>();
    }

    [Serializable]
    public class MemoryRegionV4
    {
    }

    /// <summary>One image of the job: where it lies in which region.</summary>
    [Serializable]
    public class MemoryRange
    {
        public int MemoryRegionIndex { get; set; }
        public long StartByteOffset { get; set; }
        public long ByteLength { get; set; }
    }
}
