/*
 * Runs one job at a time through the host's Job class on a chip kept in a temporary folder, and
 * captures what the job prints. Each Run opens a new VhdlSdApi from that folder and saves it
 * afterwards, so state carries over from one job to the next. Console.Out is swapped during a run,
 * which is why the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SdPhy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eMMC.Tests
{
    /// <summary>A chip in a temporary folder, and jobs run on it through the example host.</summary>
    public sealed class HostRun : IDisposable
    {
        public const string Ignore = "EcsdJobOperation=IgnoreAllEcsd";

        /// <summary>
        /// A fresh folder per instance, so tests never share a chip.
        /// </summary>
        public readonly string Card = Path.Combine(Path.GetTempPath(), "emmc-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Keys 0, 1 and 2 hold the user, boot1 and boot2 images. Tests change or add entries to
        /// steer what the next job writes or compares.
        /// </summary>
        public readonly Dictionary<int, byte[]> Images = new Dictionary<int, byte[]>
        {
            [0] = Bytes(100000, 1), [1] = Bytes(40000, 2), [2] = Bytes(5000, 3)
        };

        public string Output { get; private set; }
        public VhdlSdApi Api { get; private set; }

        /// <summary>
        /// A fixed seed gives the same bytes on every call, so an image can be rebuilt for
        /// comparison.
        /// </summary>
        public static byte[] Bytes(int length, int seed)
        {
            var data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>Runs a job as the host does and keeps what it printed; true when it passed.</summary>
        public bool Run(string job, params string[] settings) => Run(job, Images, settings);

        public bool Run(string job, Dictionary<int, byte[]> images, params string[] settings)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            Api = new VhdlSdApi(Card);
            try
            {
                return new Job(Api, job, images, settings.ToList(), Path.Combine(Card, "out")).Run();
            }
            finally
            {
                // These steps run in finally, so the chip state is saved, the console restored and
                // the output kept even when the job fails or throws.
                Api.Save();
                Console.SetOut(console);
                Output = output.ToString();
            }
        }

        public byte[] ReadBack(string region) => File.ReadAllBytes(Path.Combine(Card, "out", region + ".bin"));

        public void Dispose()
        {
            if (Directory.Exists(Card))
                Directory.Delete(Card, true);
        }
    }
}
