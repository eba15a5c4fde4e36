/*
 * Declares a distinct region type that adds no behaviour: the constructor forwards all eight
 * arguments unchanged to MemoryRegionV3.
 */
namespace eMMC
{
    using DataIO.Viper.DriverBase.Driver;

    /// <summary>
    /// General User Partition 4 memory map implementation.
    /// </summary>
    public class EmmcGeneralUser4MemoryRegion : MemoryRegionV3
    {
        public EmmcGeneralUser4MemoryRegion(string name, long numSlices, long sliceSize, long startAddress, byte blankState, long minSubRangeSize, bool singleImagePerRegion, long memoryMapOffset)
            : base(name, numSlices, sliceSize, startAddress, blankState, minSubRangeSize, singleImagePerRegion, memoryMapOffset)
        {
        }
    }
}
