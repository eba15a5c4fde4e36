/*
 * Checks the eCSD operations end to end through HostRun. Programming writes every configured
 * field, and a second run leaves them alone. Verify-only and programming fail with a message
 * naming the mismatched field, and IgnoreAllEcsd leaves every byte untouched. The algo_lfm and
 * algo_read jobs report on a configured chip, and validation rejects bad partition settings.
 * Settings holds one complete configuration, With overrides single entries and picks the job
 * operation, and Programmed gives each test a chip already configured with Settings.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace eMMC.Tests
{
    public class EcsdSettingsTests
    {
        /// <summary>
        /// Prefix shared by all settings of the general purpose partition operation.
        /// </summary>
        private const string Partition = "EmmcEcsd136_156PartitionConfigNoEnhancement.";

        /// <summary>Every eCSD operation enabled with a value, and the device's group sizes.</summary>
        private static readonly string[] Settings =
        {
            "HighCapWriteProtGroupeSize=16", "HighCapEraseUnitSize=1",
            "EmmcEcsd167WriteRelSetting.Enabled=true", "EmmcEcsd167WriteRelSetting.WrDataRelUser=DataWillBeProtected",
            Partition + "Enabled=true", Partition + "GenPurposePartition1Size=1", Partition + "GenPurposePartition2Size=2",
            Partition + "GenPurposePartition3Size=1", Partition + "GenPurposePartition4Size=3", Partition + "PartSettingCompleted=NotifyDevice0x1",
            "EmmcEcsd162ResetPinConfig.Enabled=true", "EmmcEcsd162ResetPinConfig.ResetN=RstNPermanentlyEnabled_0X1",
            "EmmcEcsd163BkopsEnable.Enabled=true", "EmmcEcsd163BkopsEnable.BkopsEn=BkopsEnableOn",
            "EmmcEcsd169FwConfig.Enabled=true", "EmmcEcsd169FwConfig.FwConfig=FwUpdateDisabledPermanently",
            "EmmcEcsd173174WpConfig.Enabled=true", "EmmcEcsd173174WpConfig.BootWp=0x10", "EmmcEcsd173174WpConfig.CheckBootWpStatus=true"
        };

        /// <summary>
        /// Drops every base setting whose key, the text before '=', matches a change, then adds the
        /// changes and puts the job operation last. For example, a BkopsEn=BkopsEnableOff change
        /// replaces the BkopsEnableOn entry.
        /// </summary>
        private static string[] With(string job, params string[] changes) =>
            Settings.Where(s => !changes.Any(c => c.Split('=')[0] == s.Split('=')[0])).Concat(changes)
                .Append("EcsdJobOperation=" + job).ToArray();

        /// <summary>
        /// The caller owns the returned HostRun and must dispose it, which deletes its chip folder.
        /// </summary>
        private static HostRun Programmed()
        {
            var run = new HostRun();
            Assert.True(run.Run("program", With("Programming")), run.Output);
            return run;
        }

        [Fact]
        public void Programming_WritesAndVerifiesEachSetting_AndASecondRunFindsThemSet()
        {
            using var run = Programmed();
            var ecsd = run.Api.Ecsd;
            // Bytes 143 to 155. Each partition size sits in the first byte of its three-byte field
            // at 143, 146, 149 and 152, giving 1, 2, 1 and 3 as set, and byte 155 holds 1 for the
            // completed flag.
            Assert.Equal(new byte[] { 1, 0, 0, 2, 0, 0, 1, 0, 0, 3, 0, 0, 1 }, ecsd.Skip(143).Take(13).ToArray());
            Assert.Equal(new byte[] { 1, 1, 1, 1, 0x10 }, new[] { 162, 163, 167, 169, 173 }.Select(i => ecsd[i]));
            Assert.Contains("Partition Setup - Cycle Power", run.Output);

            // With every field already set, the second run must find nothing to write and so logs
            // no configuration commands.
            Assert.True(run.Run("program", With("Programming")), run.Output);
            Assert.DoesNotContain("CMD6: Config", run.Output);
            Assert.DoesNotContain("Set BOOT_WP", run.Output);
            Assert.True(run.Run("verify", With("VerifyOnly")), run.Output);
        }

        [Theory]
        [InlineData("EmmcEcsd163BkopsEnable.BkopsEn=BkopsEnableOff", "eCSD[163] BKOPS_EN (R/W) Expected: BkopsEnableOff - from eMMC 1")]
        [InlineData(Partition + "GenPurposePartition4Size=4", "eCSD[154:152] General Purpose Partition 4 size does not match - Expected: 4 - from eMMC 3")]
        [InlineData("EmmcEcsd173174WpConfig.BootWpStatus=1", "eCSD[174] BOOT_WP Expected: 0x01 - from eMMC 0x00")]
        public void VerifyOnly_FailsNamingTheField_WhenTheChipHoldsAnotherValue(string change, string error)
        {
            using var run = Programmed();
            // Only the changed field differs from the chip, so the error must name that field with
            // both the expected value and the value read back.
            Assert.False(run.Run("verify", With("VerifyOnly", change)));
            Assert.Contains(error, run.Output);
        }

        [Theory]
        [InlineData("EmmcEcsd162ResetPinConfig.ResetN=RstNPermanentlyDisabled_0X2", "eCSD[162] RST_n_FUNCTION (R/W) Expected: RstNPermanentlyDisabled_0X2 - from eMMC 1")]
        [InlineData(Partition + "GenPurposePartition1Size=2", "eCSD[155] Partition Setting Completed flag is already set")]
        [InlineData("EmmcEcsd167WriteRelSetting.WrDataRelPart1=DataWillBeProtected", "eCSD[167] WR_REL_SET (R/W) Expected: 0x0 - from eMMC 0x1")]
        public void Programming_FailsOnAValueTheChipCanNoLongerTake(string change, string error)
        {
            using var run = Programmed();
            // The chip is already configured with the completed flag set, so each of these changes
            // must make programming fail with a message naming the field.
            Assert.False(run.Run("program", With("Programming", change)));
            Assert.Contains(error, run.Output);
        }

        [Fact]
        public void IgnoreAllEcsd_ChangesNoEcsdByte()
        {
            using var run = new HostRun();
            Assert.True(run.Run("program", HostRun.Ignore), run.Output);
            // A copy is taken because run.Api is replaced by a new VhdlSdApi on every run.
            var before = (byte[])run.Api.Ecsd.Clone();
            Assert.True(run.Run("program", With("IgnoreAllEcsd")), run.Output);
            Assert.Equal(before, run.Api.Ecsd);
        }

        [Fact]
        public void AlgoLfm_LoadsTheSettingsOfAConfiguredChipIntoTheOperations()
        {
            using var run = Programmed();
            // An empty image set is passed, so the job carries no region data. Each expected line
            // shows a value the chip holds after Programmed; BootWp is printed in decimal, as 16
            // for 0x10.
            Assert.True(run.Run("algo_lfm", new Dictionary<int, byte[]>(), HostRun.Ignore), run.Output);
            Assert.Contains("Put(\"algo_lfm\") -> ok", run.Output);
            foreach (string value in new[] { Partition + "GenPurposePartition4Size = 3", "EmmcEcsd162ResetPinConfig.ResetN = RstNPermanentlyEnabled_0X1",
                "EmmcEcsd163BkopsEnable.BkopsEn = BkopsEnableOn", "EmmcEcsd167WriteRelSetting.WrDataRelUser = DataWillBeProtected",
                "EmmcEcsd169FwConfig.FwConfig = FwUpdateDisabledPermanently", "EmmcEcsd173174WpConfig.BootWp = 16" })
                Assert.Contains(value, run.Output);
        }

        [Fact]
        public void AlgoRead_LogsTheEcsdFields()
        {
            using var run = Programmed();
            Assert.True(run.Run("algo_read", new Dictionary<int, byte[]>(), HostRun.Ignore), run.Output);
            Assert.Contains("Put(\"algo_read\") -> ok", run.Output);
            Assert.Contains("[155] Partition Complete:              0x01", run.Output);
            // Bytes 162, 163, 167, 169 and 173 in this dump are the ones Programmed wrote: 01, 01,
            // 01, 01 and 10.
            Assert.Contains("[160-175]: 07-00-01-01-00-00-05-01-20-01-00-00-00-10-00-00", run.Output);
        }

        [Theory]
        [InlineData(2, 146)]
        [InlineData(4, 152)]
        public void Validation_ReportsAnOversizedPartitionUnderItsOwnField(int partition, int field)
        {
            // Partition n's size field starts at 143 + 3 × (n − 1), so partition 2 is reported at
            // 146 and partition 4 at 152.
            using var run = new HostRun();
            Assert.False(run.Run("program", With("Programming", $"{Partition}GenPurposePartition{partition}Size=0x100000")));
            Assert.Contains($"Validation: {field} eCSD[", run.Output);
        }

        [Fact]
        public void Validation_RequiresTheCompletedNotificationWithPartitionSizes()
        {
            using var run = new HostRun();
            // The partition sizes stay set but the completed notification is switched off, which
            // validation must reject before the job runs.
            Assert.False(run.Run("program", With("Programming", Partition + "PartSettingCompleted=Default")));
            Assert.Contains("Validation: 155 eCSD[155] - Bit 0: Partition Settings Completed notification bit is not enabled", run.Output);
        }
    }
}
