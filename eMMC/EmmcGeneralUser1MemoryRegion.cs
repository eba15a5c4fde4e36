/*
 * Memory region type that adds no members of its own and forwards every constructor argument
 * unchanged to MemoryRegionV3.
 */
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;

namespace eMMC
{
    public class EmmcGeneralUser1MemoryRegion : MemoryRegionV3
    {
        public EmmcGeneralUser1MemoryRegion(string name, long numSlices, long sliceSize, long startAddress, byte blankState, long minSubRangeSize, bool singleImagePerRegion, long memoryMapOffset) 
            :base( name, numSlices, sliceSize, startAddress, blankState, minSubRangeSize, singleImagePerRegion, memoryMapOffset)
        { }

    }
}
