/*
 * Bundles one card's page counts, area and unit sizes and its identity bytes into a single object;
 * every value is a public settable property, so any holder can change it later and nothing keeps
 * the values consistent with one another.
 */
using System;
using System.Runtime.CompilerServices;
using DataIO.Logger;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using SdPhy;

namespace eMMC
{
    /// <summary>
    /// Card geometry and identity record. The constructor only copies its arguments and applies no
    /// unit conversion or checks.
    /// </summary>
    public class EMmcParameter
    {
        /// <summary>
        /// Argument names do not match the properties one to one: numBootPages1 fills
        /// NumBoot1Pages, hiCapWrite fills HighCapWriteProtGroupeSize and hiCapErase fills
        /// HighCapEraseUnitSize.
        /// </summary>
        public EMmcParameter(Int64 maxPreLoadSize, Int64 numUserPages, Int64 numBootPages1, Int64 numBootPages2, Int64 enhUserMaxSize, Int64 hiCapWrite, Int64 hiCapErase, Byte[] chipId)
        {
            MaxPreLoadSize = maxPreLoadSize;
            NumUserPages = numUserPages;
            NumBoot1Pages = numBootPages1;
            NumBoot2Pages = numBootPages2;
            EnhUserDataAreaMaxSize = enhUserMaxSize;
            HighCapWriteProtGroupeSize = hiCapWrite;
            HighCapEraseUnitSize = hiCapErase;
            // The array reference is stored as given, so later changes to the caller's array show
            // through ChipId.
            ChipId = chipId;
        }

        public Int64 MaxPreLoadSize { get; set; }
        public Int64 NumUserPages { get; set; }
        public Int64 NumBoot1Pages { get; set; }
        public Int64 NumBoot2Pages { get; set; }
        public Int64 EnhUserDataAreaMaxSize { get; set; }
        public Int64 HighCapWriteProtGroupeSize { get; set; }
        public Int64 HighCapEraseUnitSize { get; set; }
        public Byte[] ChipId { get; set; }
    }
}
