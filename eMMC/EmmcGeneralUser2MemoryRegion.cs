using DataIO.Viper.DriverBase.Driver;


namespace eMMC
{
    // region encompasses all General User 2 partition
    // these base class(s) are not meant to be instantiated explicitly
    public class EmmcGeneralUser2MemoryRegion : MemoryRegionV3
    {
        /// <summary>
        /// Every argument is passed to the base constructor unchanged, so the region's layout and
        /// blank state come from the caller.
        /// </summary>
        public EmmcGeneralUser2MemoryRegion(string name, long numSlices, long sliceSize, long startAddress,
             byte blankState, long minSubRangeSize, bool singleImagePerRegion, long memoryMapOffset) :
            base(name, numSlices, sliceSize, startAddress, blankState, minSubRangeSize,
                 singleImagePerRegion, memoryMapOffset)
        { }
    }
}
