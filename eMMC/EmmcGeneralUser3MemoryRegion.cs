/*
 * Defines the memory region type for General User partition 3. Its constructor forwards every
 * argument unchanged to MemoryRegionV3 and adds no state or behaviour of its own.
 */
#region Using

using DataIO.Viper.DriverBase.Driver;

#endregion

namespace eMMC
{
    public class EmmcGeneralUser3MemoryRegion : MemoryRegionV3
    {
        #region Constructors

        public EmmcGeneralUser3MemoryRegion(string name, long numSlices, long sliceSize, long startAddress, byte blankState, long minSubRangeSize, bool singleImagePerRegion, long memoryMapOffset)
            : base(name, numSlices, sliceSize, startAddress, blankState, minSubRangeSize, singleImagePerRegion, memoryMapOffset)
        {
        }

        #endregion
    }
}
