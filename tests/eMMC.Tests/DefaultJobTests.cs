/*
 * Drives the example host through HostRun against a simulated chip stored in a temporary folder.
 * The tests cover programming, verification, read-back, blank check, each erase method, settings
 * validation, CRC checks, HS200 tuning and the info job. Most tests chain several jobs on one
 * HostRun, so the chip keeps its state between them. A few tests build EmmcAlgo directly on a
 * VhdlSdApi and call Init, PowerUp and the first pre-region operation in that order before
 * reaching an operation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json.Linq;
using SdPhy;
using ViperExceptions;
using Xunit;

namespace eMMC.Tests
{
    public class DefaultJobTests
    {
        [Fact]
        public void Program_WritesEachRegion_AndVerifyAndReadAgreeWithTheImages()
        {
            using var run = new HostRun();
            Assert.True(run.Run("program", HostRun.Ignore), run.Output);
            Assert.Contains("Emmc Initialize and read eCSD", run.Output);
            Assert.Contains("Device Erase", run.Output);
            Assert.Contains("Power Down Notification", run.Output);
            Assert.Equal((byte)2, run.Api.Ecsd[185]);    // HS200 timing was switched on

            Assert.True(run.Run("verify", HostRun.Ignore), run.Output);
            Assert.True(run.Run("read", HostRun.Ignore), run.Output);
            // The read job wrote each region to its own file under the out folder, and each file
            // must match the image that programming wrote to that region.
            Assert.Equal(run.Images[0], run.ReadBack("user"));
            Assert.Equal(run.Images[1], run.ReadBack("boot1"));
            Assert.Equal(run.Images[2], run.ReadBack("boot2"));
        }

        [Fact]
        public void Verify_FailsNamingThePage_WhenTheChipDiffersInOneByte()
        {
            using var run = new HostRun();
            Assert.True(run.Run("program", HostRun.Ignore), run.Output);
            // Only the expected image changes, not the chip. Byte 70000 lies in 512-byte page 136,
            // because 136 × 512 = 69632 and 137 × 512 = 70144.
            run.Images[0][70000] ^= 0xFF;
            Assert.False(run.Run("verify", HostRun.Ignore));
            Assert.Contains("Verify failed at page 136", run.Output);
        }

        [Fact]
        public void BlankCheck_FailsOnAProgrammedChip_AndPassesAfterErase()
        {
            using var run = new HostRun();
            // A fresh chip starts blank, so this check passes before any programming; after
            // programming, the first page already holds data.
            Assert.True(run.Run("blankcheck", HostRun.Ignore), run.Output);
            Assert.True(run.Run("program", HostRun.Ignore), run.Output);
            Assert.False(run.Run("blankcheck", HostRun.Ignore));
            Assert.Contains("BlankCheck failed at page 0", run.Output);
            Assert.True(run.Run("erase", HostRun.Ignore), run.Output);
            Assert.True(run.Run("blankcheck", HostRun.Ignore), run.Output);
        }

        [Theory]
        [InlineData(EmmcEraseMethod.Erase)]
        [InlineData(EmmcEraseMethod.Trim512M)]
        [InlineData(EmmcEraseMethod.SecureTrim)]
        [InlineData(EmmcEraseMethod.DiscardSanitize)]
        public void Erase_EachMethodLeavesEveryRegionBlank(EmmcEraseMethod method)
        {
            using var run = new HostRun();
            Assert.True(run.Run("program", HostRun.Ignore), run.Output);
            // The method setting follows Ignore, so each case erases with one method, and the
            // blank check that follows covers all three default regions.
            Assert.True(run.Run("erase", HostRun.Ignore, "EraseMethod=" + method), run.Output);
            Assert.True(run.Run("blankcheck", HostRun.Ignore), run.Output);
        }

        [Fact]
        public void Erase_Disabled_LeavesTheChipAsItIs()
        {
            using var run = new HostRun();
            Assert.True(run.Run("program", HostRun.Ignore), run.Output);
            Assert.True(run.Run("erase", HostRun.Ignore, "EraseMethod=Disabled"), run.Output);
            // With erasing disabled the programmed data stays on the chip, so the blank check must
            // fail.
            Assert.False(run.Run("blankcheck", HostRun.Ignore));
        }

        /// <summary>
        /// The first case passes no settings, so no EcsdJobOperation is chosen and validation names
        /// the missing processing type. The CRC case fails because 0x200 is not a multiple of
        /// 0x1000. The last case sets an expected CRC without enabling the feature.
        /// </summary>
        [Theory]
        [InlineData("Process - eCSD operation setting: Please select a valid Processing type for this job.")]
        [InlineData("InterfaceDriveStrength = 0x05 - Invalid Value - must be 0, 0x10, 0x20, 0x30 or 0x40.", HostRun.Ignore, "InterfaceDriveStrength=5")]
        [InlineData("'Start Address for CRC32 Verify' needs to be on 4kByte boundary.", HostRun.Ignore,
            "EmmcStandAloneCrc.Enabled=true", "EmmcStandAloneCrc.Crc32VerifyStartByteAddress=0x200", "EmmcStandAloneCrc.Crc32VerifyByteLength=0x1000")]
        [InlineData("Settings changes detected but the feature is not enabled.", HostRun.Ignore, "EmmcStandAloneCrc.Crc32ExpectedValue=7")]
        public void Validation_StopsTheJobWithTheError(string error, params string[] settings)
        {
            using var run = new HostRun();
            Assert.False(run.Run("program", settings));
            Assert.Contains(error, run.Output);
            // Validation must stop the job before the chip is powered, so the power-up step never
            // appears in the log.
            Assert.DoesNotContain("== Power Up", run.Output);
        }

        [Fact]
        public void Validation_RefusesAnEraseInAVerifyOnlyJob()
        {
            // Built without a host. The test expects OverallValidate to return true while
            // reporting exactly one error, with code 110; Single throws if there are none or
            // several.
            var algo = new EmmcAlgo { EcsdJobOperation = EcsdJobOperation.IgnoreAllEcsd, JobProcessEnum = JobProgVerifyProcess.VerifyOnly };
            var errors = new Collection<DriverValidationError>();
            Assert.True(algo.OverallValidate(ref errors));
            Assert.Equal(110, errors.Single().Code);
        }

        [Fact]
        public void SecondaryCrcCheck_PassesOnTheRightValue_AndFailsOnAWrongOne()
        {
            using var run = new HostRun();
            Assert.True(run.Run("program", HostRun.Ignore), run.Output);
            // The expected value is the CRC32 of the first 0x4000 bytes of the user image, the
            // same length the settings pass. XOR with 1 flips its lowest bit, so the second run is
            // sure to mismatch.
            uint crc = System.IO.Hashing.Crc32.HashToUInt32(run.Images[0].AsSpan(0, 0x4000));
            string[] settings = { HostRun.Ignore, "EmmcStandAloneCrc.Enabled=true", "EmmcStandAloneCrc.Crc32VerifyByteLength=0x4000" };
            Assert.True(run.Run("verify", settings.Append($"EmmcStandAloneCrc.Crc32ExpectedValue={crc}").ToArray()), run.Output);
            Assert.False(run.Run("verify", settings.Append($"EmmcStandAloneCrc.Crc32ExpectedValue={crc ^ 1}").ToArray()));
            Assert.Contains("CRC - Verify Error", run.Output);
        }

        [Fact]
        public void Program_FailsWhenTheChipsCrcDiffersFromTheRangeCrc()
        {
            // Steps through the program operation by hand. The data buffer is loaded before
            // BeginWrite, and the value passed to EndRange is checked against the CRC of the whole
            // range: here one 4096-byte slice, which is eight 512-byte pages.
            var api = new VhdlSdApi();
            var algo = new EmmcAlgo { SdApi = api, EcsdJobOperation = EcsdJobOperation.IgnoreAllEcsd };
            algo.Init();
            algo.PowerUp.Run();
            algo.PreRegionOperations[0].Run();
            var program = (IConsumeDataV3)algo.User.Operations[0];
            var slice = new Slice(HostRun.Bytes(4096, 5));
            program.BeginRange(algo.User, 0);
            api.LoadDataBuffer(slice.Data);
            program.BeginWrite(slice);
            program.EndWrite(slice);
            int crc = (int)System.IO.Hashing.Crc32.HashToUInt32(slice.Data);
            // crc + 1 can never equal the CRC of the written data, so EndRange must throw.
            var error = Assert.Throws<ViperException>(() => program.EndRange(new[] { crc + 1 }));
            Assert.Contains("CRC32 ERROR", error.Message);
            Assert.Throws<ViperException>(() => program.EndRange(new[] { crc }));    // the range has ended
        }

        [Fact]
        public void BlankCheck_FailsWhenTheChipRefusesTheBootPartitionSwitch()
        {
            using var run = new HostRun();
            // A second VhdlSdApi on the same folder edits the stored chip, and Save writes the
            // change so the fresh VhdlSdApi that Run creates starts with no boot partitions.
            var chip = new VhdlSdApi(run.Card);
            chip.Ecsd[226] = 0;    // BOOT_SIZE_MULT: no boot partitions
            chip.Save();
            // Only the boot2 image is passed, and the failure must name the switch to boot
            // partition 2.
            Assert.False(run.Run("blankcheck", new Dictionary<int, byte[]> { [2] = run.Images[2] }, HostRun.Ignore));
            Assert.Contains("CMD6 - Switch error - Select Boot 2 partition", run.Output);
        }

        [Fact]
        public void Program_FailsWhenTheChipRefusesTheHs200DriveStrength()
        {
            using var run = new HostRun();
            // 0x40 is one of the values validation accepts, so the job gets past validation and
            // fails later, when switching to HS200.
            Assert.False(run.Run("program", HostRun.Ignore, "InterfaceDriveStrength=0x40"));
            Assert.Contains("Failed to transition to HS200 mode", run.Output);
        }

        [Fact]
        public void Hs200Tuning_SetsTheTapFarthestFromTheNearestBadTap()
        {
            var api = new VhdlSdApi();
            // Taps 0-3 and 32-35 fail tuning. Tap 17 is 14 taps above 3 and 15 below 32, so its
            // nearest bad tap is 14 away.
            api.BadTuningTaps.UnionWith(new[] { 0, 1, 2, 3, 32, 33, 34, 35 });
            var algo = new EmmcAlgo { SdApi = api, EcsdJobOperation = EcsdJobOperation.IgnoreAllEcsd };
            algo.Init();
            algo.PowerUp.Run();
            algo.PreRegionOperations[0].Run();
            uint tuning = api.GetTuningValues();
            // The chosen tap is rebuilt from the tuning value: bits 10-14 hold its low five bits,
            // and bit 17 adds 32.
            Assert.Equal(17u, (tuning >> 10 & 31) + (tuning >> 17 & 1) * 32);
        }

        [Fact]
        public void Info_PrintsTheCidAndTheEcsdReadAtTheEndOfTheSession()
        {
            using var run = new HostRun();
            Assert.True(run.Run("info", HostRun.Ignore), run.Output);
            // The info job prints its result as one JSON line, the only output line that starts
            // with a brace; Single fails if there are none or several.
            var info = JObject.Parse(run.Output.Split('\n').Single(l => l.StartsWith("{")));
            Assert.StartsWith("CID(127-0):15-", (string)info["Cid"]);
            // The eCSD string is a fixed prefix followed by 512 hyphen-separated hex bytes, so
            // array positions match eCSD byte numbers.
            var ecsd = ((string)info["Ecsd"]).Substring("eCSD(0-511):".Length).Split('-');
            Assert.Equal(512, ecsd.Length);
            Assert.Equal("08", ecsd[192]);
            Assert.Equal("01", ecsd[34]);    // powered on: the final read comes before the power-off notification
        }

        [Fact]
        public void WithoutTurboBoostLicence_TheLogSaysSo_AndTheNormalClockIsUsed()
        {
            using var run = new HostRun();
            Assert.True(run.Run("info", HostRun.Ignore), run.Output);
            Assert.Contains("No TurboBoost license available.", run.Output);
            // Without the licence the run must stay at SdClock.Normal, which is the clock left on
            // the API after the job.
            Assert.Equal(SdClock.Normal, run.Api.ClockSpeed);
        }

        /// <summary>
        /// Minimal slice for the hand-driven program test. It always starts at offset 0 and counts
        /// whole 512-byte slices, so 4096 bytes make 8.
        /// </summary>
        private class Slice : IMultiSlice
        {
            public Slice(byte[] data) => Data = data;

            public long SliceOffset => 0;
            public long NumberOfSlices => Data.Length / 512;
            public byte[] Data { get; }
        }
    }
}
