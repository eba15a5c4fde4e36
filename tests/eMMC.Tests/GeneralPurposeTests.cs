/*
 * Gives a chip four general purpose partitions by writing eCSD directly. It then checks that the
 * GeneralUserPartition flags let the host program, read and verify a separate image for each
 * partition, and that an unset flag makes the host refuse that partition's image. Regions 3 to 6
 * carry the images for gp1 to gp4.
 */
using System.Linq;
using SdPhy;
using Xunit;

namespace eMMC.Tests
{
    public class GeneralPurposeTests
    {
        private static readonly string[] Flags = { HostRun.Ignore, "GeneralUserPartition1Enabled=true",
            "GeneralUserPartition2Enabled=true", "GeneralUserPartition3Enabled=true", "GeneralUserPartition4Enabled=true" };

        /// <summary>A chip with four 8 MB general purpose partitions, completed and powered down, and an image for each.</summary>
        private static HostRun Partitioned()
        {
            var run = new HostRun();
            var api = new VhdlSdApi(run.Card);
            api.VccPowerUp(3.3f);
            foreach (uint index in new uint[] { 143, 146, 149, 152, 155 })    // GP_SIZE_MULT 1..4 = 1, PARTITION_SETTING_COMPLETED
                api.SendCommand(6, 0x03000100u | (index << 16));    // CMD6 write byte 1
            api.VccPowerDown();
            // Save stores the configured chip, so each job's new VhdlSdApi starts from it.
            api.Save();
            for (int region = 3; region <= 6; region++)
                run.Images[region] = HostRun.Bytes(9000 + 1000 * region, region + 10);
            return run;
        }

        [Fact]
        public void Program_WritesEachImageToItsOwnPartition_AndLeavesTheUserAreaAsItIs()
        {
            using var run = Partitioned();
            Assert.True(run.Run("program", Flags), run.Output);
            Assert.True(run.Run("read", Flags), run.Output);
            for (int region = 3; region <= 6; region++)
                Assert.Equal(run.Images[region], run.ReadBack("gp" + (region - 2)));
            Assert.Equal(run.Images[0], run.ReadBack("user"));
        }

        [Fact]
        public void Verify_Passes_AndFailsWhenOnePartitionDiffersInOneByte()
        {
            using var run = Partitioned();
            Assert.True(run.Run("program", Flags), run.Output);
            Assert.True(run.Run("verify", Flags), run.Output);
            // Region 5 is gp3, and byte 3000 lies in page 5, since 5 × 512 = 2560 and 6 × 512 =
            // 3072.
            run.Images[5][3000] ^= 0xFF;
            Assert.False(run.Run("verify", Flags));
            Assert.Contains("General User 3 - Verify failed at page 5", run.Output);
        }

        [Fact]
        public void WithAFlagUnset_TheHostRefusesThatPartitionsImage()
        {
            using var run = Partitioned();
            Assert.False(run.Run("program", Flags.Where(s => !s.StartsWith("GeneralUserPartition2")).ToArray()));
            Assert.Contains("FAIL: the driver has no region for the gp2 image", run.Output);
        }
    }
}
