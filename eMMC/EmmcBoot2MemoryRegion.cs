/*
 * Memory region type for the Boot2 partition; every constructor argument goes unchanged to
 * MemoryRegionV3, and the class adds no members of its own.
 */
using System;
using DataIO.Viper.DriverBase.Driver;

namespace eMMC
{
    public class EmmcBoot2MemoryRegion : MemoryRegionV3
    {
        public EmmcBoot2MemoryRegion(String name, long numSlices, long sliceSize, long startAddress, byte blankState, long minSubRangeSize, bool singleImagePerRegion, long memoryMapOffset)
            :
                base(name, numSlices, sliceSize, startAddress, blankState, minSubRangeSize, singleImagePerRegion, memoryMapOffset)
        {

        }
    }
}
