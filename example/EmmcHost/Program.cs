// The host's part: loads the eMMC driver, hands it the programmer's SD bus with a chip kept in a folder,
// applies the job settings and runs one job through the operations the driver's Init built.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Reflection;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;

internal static class Program
{
    /// <summary>
    /// Position in this array is the region index used everywhere else: it keys the image
    /// dictionary and picks the matching entry in Job's RegionFiles and region array, e.g. --gp2 is
    /// index 4, which maps to GeneralUser2 and gp2.bin.
    /// </summary>
    private static readonly string[] RegionArgs = { "--user", "--boot1", "--boot2", "--gp1", "--gp2", "--gp3", "--gp4" };

    /// <summary>
    /// Exit code 2 for missing arguments, 0 when the job passes, 1 when it fails; an unknown option
    /// or a missing --card throws instead of returning.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("usage: EmmcHost <program|verify|blankcheck|erase|read|algo_read|algo_lfm|info> --card DIR " +
                "[--user FILE] [--boot1 FILE] [--boot2 FILE] [--gp1..--gp4 FILE] [--out DIR] [--set Name=Value]...");
            return 2;
        }
        string job = args[0], card = null, outDir = ".";
        var images = new Dictionary<int, byte[]>();
        var settings = new List<string>();
        // Options are taken as name/value pairs from the second argument on; a last option left
        // without a value is never read, and a repeated region option replaces the earlier image
        // while each --set adds another setting.
        for (int i = 1; i + 1 < args.Length; i += 2)
        {
            int region = Array.IndexOf(RegionArgs, args[i]);
            if (region >= 0)
                images[region] = File.ReadAllBytes(args[i + 1]);
            else if (args[i] == "--card")
                card = args[i + 1];
            else if (args[i] == "--out")
                outDir = args[i + 1];
            else if (args[i] == "--set")
                settings.Add(args[i + 1]);
            else
                throw new ArgumentException($"unknown option {args[i]}");
        }
        var api = new VhdlSdApi(card ?? throw new ArgumentException("--card DIR is needed"));
        try
        {
            // Save runs in finally, so the chip's pages and registers go back to the folder even
            // when the job fails or throws, and the next run starts from them.
            return new Job(api, job, images, settings, outDir).Run() ? 0 : 1;
        }
        finally
        {
            api.Save();
        }
    }
}

/// <summary>One job on one chip, run as the host software runs it.</summary>
public class Job
{
    /// <summary>
    /// Largest number of slices handed to an operation in one call; with 512-byte slices that is 1
    /// MiB per chunk.
    /// </summary>
    private const long ChunkPages = 2048;
    private static readonly string[] RegionFiles = { "user", "boot1", "boot2", "gp1", "gp2", "gp3", "gp4" };
    private readonly VhdlSdApi _api;
    private readonly string _job, _outDir;
    private readonly Dictionary<int, byte[]> _images;
    private readonly List<string> _settings;

    public Job(VhdlSdApi api, string job, Dictionary<int, byte[]> images, List<string> settings, string outDir)
    {
        _api = api;
        _job = job;
        _images = images;
        _settings = settings;
        _outDir = outDir;
        // The driver and Range share this one bus object: Range loads each chunk into it and the
        // driver reaches the chip through SdApi.
        Algo = new EmmcAlgo { SdApi = api };
    }

    public EmmcAlgo Algo { get; }

    /// <summary>Runs the job; false when validation or an operation failed.</summary>
    public bool Run()
    {
        // Set before the job settings are applied, so a --set of the same property can still
        // override it.
        if (_job == "verify")
        {
            Algo.JobProcessEnum = JobProgVerifyProcess.VerifyOnly;
            Algo.JobBceProcessEnum = JobBceProcess.Default;
        }
        // Settings whose name has no dot go to the driver itself before Init; dotted ones
        // (Type.Property=Value) address operation objects and are applied after Init from the
        // lists gathered below. A dot only in the value, as in Name=1.5, still makes a driver
        // setting.
        foreach (string setting in _settings.Where(s => !s.Split('=')[0].Contains('.')))
            Set(Algo, setting);
        Algo.Init();
        // Every operation a dotted setting can address: all four pre/post lists, each region's
        // operations and blank checks, and the erase operation.
        var operations = Algo.PreRegionOperations.Concat(Algo.PreRegionOperationsSet2).Concat(Algo.PostRegionOperations)
            .Concat(Algo.PostRegionOperationsSet2).Cast<IOperation>()
            .Concat(Algo.MemoryRegions.Cast<MemoryRegionV3>().SelectMany(r => r.Operations.Concat(r.BlankCheckOperation)))
            .Append(Algo.EraseOperation).ToList();
        foreach (string setting in _settings.Where(s => s.Split('=')[0].Contains('.')))
        {
            // The part before the first dot is matched against the class name, not the operation's
            // Name, and every operation of that class gets the rest, e.g. X.Enabled=false sets
            // Enabled=false on each X.
            string type = setting.Split('.')[0];
            var targets = operations.Where(o => o.GetType().Name == type).ToList();
            if (targets.Count == 0)
                throw new ArgumentException($"no operation {type}");
            targets.ForEach(o => Set(o, setting.Substring(type.Length + 1)));
        }

        var regions = new Dictionary<int, MemoryRegionV3>();
        var all = new[] { Algo.User, Algo.Boot1, Algo.Boot2, Algo.GeneralUser1, Algo.GeneralUser2, Algo.GeneralUser3, Algo.GeneralUser4 };
        // Each image must map to a region the driver both created and lists in MemoryRegions; its
        // range always starts at byte 0 and covers the image length, not rounded to slices.
        foreach (var image in _images)
        {
            var region = all[image.Key];
            if (region == null || !Algo.MemoryRegions.Contains(region))
            {
                Console.WriteLine($"FAIL: the driver has no region for the {RegionFiles[image.Key]} image");
                return false;
            }
            regions[image.Key] = region;
            Algo.MemoryRanges.Add(new MemoryRange { MemoryRegionIndex = image.Key, StartByteOffset = 0, ByteLength = image.Value.Length });
        }

        var errors = new Collection<DriverValidationError>();
        // Both checks run so every error is printed, and either one returning true fails the job;
        // the ranges are added first so Validate sees them.
        bool invalid = Algo.Validate(ref errors);
        invalid |= Algo.ValidateOperations(ref errors, Algo.PreRegionOperations, Algo.PreRegionOperationsSet2,
            Algo.PostRegionOperations, Algo.PostRegionOperationsSet2);
        foreach (var error in errors)
            Console.WriteLine($"Validation: {error.Code} {error.Message}");
        if (invalid)
        {
            Console.WriteLine("FAIL: the job settings are not valid");
            return false;
        }
        // Only these two jobs send the job name through Put, and the reply is printed before the
        // session starts.
        if (_job == "algo_read" || _job == "algo_lfm")
            Console.WriteLine($"Put(\"{_job}\") -> {Algo.Put(_job)}");

        // Only ViperException becomes a failed result; any other exception leaves Run and Main,
        // after Main's Save.
        try
        {
            RunSession(regions);
        }
        catch (ViperExceptions.ViperException e)
        {
            Console.WriteLine($"FAIL: error {e.Code}: {e.Message}");
            return false;
        }
        if (_job == "algo_lfm" || _job == "algo_read")
        {
            // Lists the configurable properties of these operations as they stand after the
            // session.
            foreach (var op in Algo.PreRegionOperations.Concat(Algo.PreRegionOperationsSet2).Concat(Algo.PostRegionOperations))
                foreach (var property in Configurable(op))
                    Console.WriteLine($"{op.GetType().Name}.{property.Name} = {property.GetValue(op)}");
        }
        if (_job == "info")
            Console.WriteLine(Algo.CollectDeviceInfo());
        Console.WriteLine("PASS");
        return true;
    }

    /// <summary>
    /// Fixed order: power up, pre-region operations, erase for program and erase jobs, then per
    /// region blank check, program, verify or read, then post-region operations and power down. An
    /// exception from any step ends the session there, so PowerDown runs only when every step
    /// returns.
    /// </summary>
    private void RunSession(Dictionary<int, MemoryRegionV3> regions)
    {
        Run(Algo.PowerUp);
        foreach (var op in Algo.PreRegionOperations.Concat(Algo.PreRegionOperationsSet2))
            Run(op);
        if (_job == "program" || _job == "erase")
            Run(Algo.EraseOperation);
        foreach (var entry in regions)
        {
            var region = entry.Value;
            if (_job == "program" || _job == "blankcheck")
                foreach (var op in region.BlankCheckOperation.OfType<IRepeatDataV3>().Where(o => o.Enabled))
                    Range(op, region, entry.Key);
            if (_job == "program")
                Range(region.Operations.OfType<IConsumeDataV3>().First(), region, entry.Key);
            if (_job == "program" || _job == "verify")
                Range(region.Operations.OfType<IConsumeDataV3>().First(o => o.Name == "Verify"), region, entry.Key);
            if (_job == "read")
                Range(region.Operations.OfType<IProduceDataV3>().First(), region, entry.Key);
        }
        foreach (var op in Algo.PostRegionOperations.Concat(Algo.PostRegionOperationsSet2))
            Run(op);
        Run(Algo.PowerDown);
    }

    /// <summary>
    /// Disabled operations are skipped without output, so turning one off with a dotted setting
    /// removes it from the session.
    /// </summary>
    private static void Run(IRun op)
    {
        if (!op.Enabled)
            return;
        Console.WriteLine($"== {op.Name}");
        op.Run();
    }

    /// <summary>Runs a data operation over the whole image of a region, chunk by chunk, then hands it the range's CRC-32.</summary>
    private void Range(ISliceOperationV3 op, MemoryRegionV3 region, int index)
    {
        byte[] image = _images[index];
        long pageSize = region.SliceSizeBytes;
        // The buffer is the image rounded up to whole slices and padded with the region's blank
        // value, e.g. a 1000-byte image with 512-byte slices gives (1000 + 511) / 512 * 512 = 1024
        // bytes, the last 24 blank.
        var data = new byte[(image.Length + pageSize - 1) / pageSize * pageSize];
        Array.Fill(data, region.BlankState);
        // A pattern check ignores the image contents: the whole padded buffer becomes RepeatData
        // repeated, so a pattern p0 p1 gives p0 p1 p0 p1 and so on; the image only sets how long
        // it runs.
        if (op is IRepeatDataV3 repeat)
            for (int i = 0; i < data.Length; i++)
                data[i] = repeat.RepeatData[i % repeat.RepeatData.Length];
        else
            image.CopyTo(data, 0);
        Console.WriteLine($"== {region.Name}: {op.Name} of {data.Length / pageSize} pages");
        op.BeginRange(region, 0);
        // Slice indexes count from the range start, matching BeginRange's start of 0; e.g. 5000
        // slices go out as 2048, 2048 and 904.
        for (long page = 0; page < data.Length / pageSize; page += ChunkPages)
        {
            long count = Math.Min(ChunkPages, data.Length / pageSize - page);
            // The chunk is copied out of the buffer, so a read fills the slice's own array and has
            // to be copied back below.
            var slice = new Slice(page, count, data.AsSpan((int)(page * pageSize), (int)(count * pageSize)).ToArray());
            if (op is IProduceDataV3 producer)
            {
                producer.Read(slice);
                slice.Data.CopyTo(data, page * pageSize);
                continue;
            }
            // Write and verify operations take their data from the bus's data buffer, so it must
            // hold this chunk before BeginWrite.
            _api.LoadDataBuffer(slice.Data);
            // IRepeatDataV3 and IConsumeDataV3 each declare their own BeginWrite and EndWrite, so
            // the call has to go through the matching interface.
            if (op is IRepeatDataV3 check)
            {
                check.BeginWrite(slice);
                check.EndWrite(slice);
            }
            else
            {
                ((IConsumeDataV3)op).BeginWrite(slice);
                ((IConsumeDataV3)op).EndWrite(slice);
            }
        }
        // The CRC-32 covers the whole padded buffer, so after a read it is the CRC of the data
        // read; the cast to int turns values above int.MaxValue negative in the default unchecked
        // context.
        op.EndRange(new[] { (int)Crc32.HashToUInt32(data) });
        if (op is IProduceDataV3)
        {
            Directory.CreateDirectory(_outDir);
            // The read data is written out trimmed to the image length, so for a read job the
            // given image file only sets how many bytes are read.
            File.WriteAllBytes(Path.Combine(_outDir, RegionFiles[index] + ".bin"), data.AsSpan(0, image.Length).ToArray());
        }
    }

    /// <summary>
    /// Only public properties carrying one of these two attributes can be set with --set or listed
    /// after the session.
    /// </summary>
    private static IEnumerable<PropertyInfo> Configurable(object target) => target.GetType().GetProperties()
        .Where(p => p.GetCustomAttribute<ConfigurableAttribute>() != null || p.GetCustomAttribute<ProcessAttributesAttribute>() != null);

    /// <summary>Sets a job setting (Name=Value) on the driver or an operation, as the host's job settings do.</summary>
    private static void Set(object target, string setting)
    {
        // The name ends at the first '=' and the value keeps any later '=' signs; a setting with
        // no '=' fails here on Substring.
        string name = setting.Split('=')[0], text = setting.Substring(name.Length + 1);
        var property = Configurable(target).FirstOrDefault(p => p.Name == name)
            ?? throw new ArgumentException($"{target.GetType().Name} has no setting {name}");
        Type type = property.PropertyType;
        // Enums parse by member name, bools as true or false, text starting with 0x as hex through
        // UInt64 and then converted to the property type (0x1F gives 31), and anything else
        // through Convert.ChangeType with the current culture.
        object value = type.IsEnum ? Enum.Parse(type, text)
            : type == typeof(bool) ? bool.Parse(text)
            : text.StartsWith("0x") ? Convert.ChangeType(Convert.ToUInt64(text.Substring(2), 16), type)
            : Convert.ChangeType(text, type);
        property.SetValue(target, value);
    }

    private class Slice : IMultiSlice
    {
        public Slice(long offset, long count, byte[] data)
        {
            SliceOffset = offset;
            NumberOfSlices = count;
            Data = data;
        }

        public long SliceOffset { get; }
        public long NumberOfSlices { get; }
        public byte[] Data { get; }
    }
}
