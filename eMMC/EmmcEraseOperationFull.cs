/*
 * Erases every eMMC hardware partition that the EXT_CSD reports as present, using the variant and
 * window size packed into EraseMethod. Run fills _partitionsSize from EXT_CSD, splits EraseMethod
 * into a method code in the low byte and a window size above it, and calls DoErase or SecureTrim.
 * Both set the high-density erase group definition with CMD6 first. Then, for each nonzero
 * partition, they select it, send CMD35, CMD36 and CMD38 per range, wait for busy to clear, and
 * switch back to the user area. Any busy timeout or CMD13 switch error ends the run with an
 * exception.
 */
using System;
using SdPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using ViperExceptions;
using DataIO.Logger;

namespace eMMC
{
    [Serializable]
    public class EmmcEraseOperationFull : IRun
    {
        /// <summary>
        /// Shared by all instances and used only to log the CMD13 status just before a switch error
        /// is thrown.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private EmmcParameters parms;
        private ISdApi _api;
        private EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// CMD38 argument bits: ERASE is 0, TRIM sets bit 0, DISCARD sets bits 0 and 1 (value 3)
        /// and SECURE sets bit 31.
        /// </summary>
        private const uint ERASE = (0 << 0);
        private const uint TRIM = (1 << 0);
        private const uint DISCARD = (1 << 1) + (1 << 0);
        private const uint SECURE = (1u << 31);
        private const bool SANITIZE = true;
        /// <summary>
        /// Partition sizes in the order SelectPartition uses: 0 user area, 1 and 2 boot, 3 to 6
        /// general purpose. A size of 0 means the partition is skipped; Run refills the array on
        /// every call.
        /// </summary>
        private uint[] _partitionsSize = new uint[7];

        /// <summary>
        /// Only stores the collaborators and the method; partition sizes are read later, in Run.
        /// </summary>
        public EmmcEraseOperationFull(ISdApi api, EmmcParameters parameters, EmmcEcsdAndCo emmcEcsd,
            EmmcEraseMethod eraseMethod)
        {
            parms = parameters;
            _api = api;
            _emmcEcsd = emmcEcsd;
            EraseMethod = eraseMethod;
            this.Enabled = true;
            _partitionsSize = new uint[7];
        }

        public bool Optional => true;
        public bool Enabled { get; set; } = false;
        public string Name => "Device Erase";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        /// <summary>
        /// The enum value carries the method code in its low byte and, in the bits above it, the
        /// window size Run passes to DoErase.
        /// </summary>
        [Configurable("Erase Methods", (ConfigurationAccess)105, "Select the Type of Erase you would like to use.")]
        public EmmcEraseMethod EraseMethod { get; set; }
        public void Run()
        {
            // Leaves the device untouched for the default LFM-read job, before the partition sizes
            // are even read.
            if (parms.JobType == EcsdJobOperation.DefaultReadLfmSelection)
            {
                return;
            }
            Console.WriteLine("E R A S E  all existing partitions - V3 Setup");
            SetupPartitionSiteArray();

            // Example: a value such as 0x00100003 gives method 3 and eraseSize 0x100000, 1,048,576
            // pages. Any value below 0x100 gives eraseSize 0, which DoErase treats as one range
            // per partition.
            uint method = (uint)EraseMethod & 0xFF;
            uint eraseSize = (uint)EraseMethod & 0xFFFFFF00;
            switch (method)
            {
                case (uint)EmmcEraseMethod.Erase:  //ERASE
                    DoErase(ERASE, eraseSize);
                    break;
                case (uint)EmmcEraseMethod.Trim:  //TRIM
                    DoErase(TRIM, eraseSize);
                    break;
                case (uint)EmmcEraseMethod.Discard: //DISCARD
                    DoErase(DISCARD, eraseSize);
                    break;
                case (uint)EmmcEraseMethod.SecureErase: //Secure Erase
                    DoErase(SECURE, eraseSize);
                    break;
                // SecureTrim ignores eraseSize and always covers each partition as one range.
                case (uint)EmmcEraseMethod.SecureTrim:
                    SecureTrim();
                    break;
                case (uint)EmmcEraseMethod.EraseSanitize: { DoErase(ERASE, eraseSize, true); } break;
                case (uint)EmmcEraseMethod.TrimSanitize: { DoErase(TRIM, eraseSize, true); } break;
                case (uint)EmmcEraseMethod.DiscardSanitize: { DoErase(DISCARD, eraseSize, true); } break;
            }
            Console.WriteLine("E R A S E   D O N E");
        }

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            //Return false to indicate no errors were added to the list
            return false;
        }
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            //Return false to indicate no errors were added to the list
            return false;
        }
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }

        /// <summary>
        /// Window sizes in pages; each value leaves the low byte clear, the byte Run reads as the
        /// method code.
        /// </summary>
        private enum EraseSize
        {
            //  Erase Size (K)  = hc_erase_grp_siz * hc_wp_grp_size * 512
            //  eMMC4.51 spec has a range for these values 1 - 4096

            EraseAllAtOnce = 0x0,   //Note: "0" not supported by all vendors.  
            EraseBy512M = 1024 * 1024,  //Erase by 512M - not optimum but slower for all.
            EraseBy1G = 1024 * 1024 * 2,
            EraseBy2G = 1024 * 1024 * 4,
        }

        /// <summary>
        /// Erases each present partition with the given CMD38 argument, in windows of incEraseSize
        /// pages or in one range when that is 0, with an optional sanitize after every window.
        /// Example with incEraseSize 0 and an 8,192-page partition: erase_end is 8,191 and incStep
        /// 8,192. The loop runs once, then erase_start 8,192 ends it.
        /// </summary>
        private void DoErase(uint argument, uint incEraseSize, bool doSanitize = false)
        {
            Console.WriteLine($"   --- >> Erase Method with Erase argument: 0x{argument:X8} - {doSanitize} << --- ");
            // The erase group definition is set once, before any partition is selected, so it
            // holds for every range sent below.
            SetHighErasegroupDef();
            for (uint partitionSite = 0; partitionSite < 7; partitionSite++)
            {
                // Partitions with size 0 are neither selected nor erased.
                if (_partitionsSize[partitionSite] != 0)
                {
                    //Switch to selected Partition - V3 table ordering
                    SelectPartition(partitionSite);
                    uint erase_start = 0;
                    uint erase_end = incEraseSize;
                    uint incStep = incEraseSize;
                    if (incEraseSize == 0)
                    {
                        erase_end = _partitionsSize[partitionSite] - 1;
                        incStep = _partitionsSize[partitionSite];
                    }
                    while (erase_start < (_partitionsSize[partitionSite] - 1))
                    {
                        // Clamps the last window to the partition's final page.
                        if (erase_end > (_partitionsSize[partitionSite] - 1))
                        {
                            erase_end = _partitionsSize[partitionSite] - 1;
                        }
                        // Progress dot from the second window on.
                        if (erase_start != 0) { Console.Write("."); }
                        parms.WriteCmd35StartEraseGroup(_api, erase_start, true);
                        parms.WriteCmd36EndEraseGroup(_api, erase_end, true);

                        parms.WriteCmd38Erase(_api, argument);

                        if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                        {
                            throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Trim Erase Time out error.");
                        }

                        // With doSanitize set, the CMD6 sanitize runs after every window, not once
                        // per partition.
                        if (doSanitize)
                        {
                            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x03A5FF00, SdResponseType.R1b, true);
                            if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                            {
                                throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Sanitize - Time out error.");
                            }
                        }

                        erase_start += incStep;
                        erase_end += incStep;

                    }
                    //Return to User for next partition.
                    ReturnToUserAreaFromSelectedPartition(partitionSite);

                }
            }
        }

        /// <summary>
        /// Two-pass secure trim over each present partition's whole range: first CMD38 with bits 31
        /// and 0, then, after busy clears, the same range again with bits 31 and 15.
        /// </summary>
        private void SecureTrim()
        {
            Console.WriteLine("   --- >> Erase Method: Secure Trim  << --- ");
            SetHighErasegroupDef();
            for (uint partitionSite = 0; partitionSite < 7; partitionSite++)
            {
                if (_partitionsSize[partitionSite] != 0)
                {
                    //Switch to selected Partition - V3 table ordering
                    SelectPartition(partitionSite);

                    parms.WriteCmd35StartEraseGroup(_api, 0, true);
                    parms.WriteCmd36EndEraseGroup(_api, (_partitionsSize[partitionSite] - 1), true);

                    uint argument = (1u << 31) + (1u << 0);  //ERASE and TRIM
                    parms.WriteCmd38Erase(_api, argument);

                    if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Secure Trim Time out error.");
                    }

                    argument = (1u << 31) + (1u << 15);  //ERASE and INEXT_STATE
                    parms.WriteCmd35StartEraseGroup(_api, 0, true);
                    parms.WriteCmd36EndEraseGroup(_api, (_partitionsSize[partitionSite] - 1), true);

                    parms.WriteCmd38Erase(_api, argument);

                    if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Secure Trim Time out error.");
                    }

                    //Return to User for next partition.
                    ReturnToUserAreaFromSelectedPartition(partitionSite);

                }
            }
        }

        /// <summary>
        /// Sets the erase group definition bit through CMD6 and waits with BusyTimeoutMs rather
        /// than EraseTimeoutMs. It then reads the CMD13 status for Rca; bit 7 of ResponseData[0],
        /// which holds status bits 7 to 0, is treated as a switch error and raises DeviceFailed.
        /// </summary>
        private void SetHighErasegroupDef()
        {
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x01AF0100, SdResponseType.R1b); //Set ERASE_GROUP_DEF bit to 1  - Ref: eMMC4.51 Table 199
            if (_api.WaitForCardNotBusy(parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.DeviceBusyTimedOut, $"DUT{parms.DutId}: CMD6 - Set High-density earse group definition - Time out error.");
            }
            var cmd13 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, parms.Rca);
            if ((cmd13.ResponseData[0] & (1 << 7)) == (1 << 7))
            {
                Logger.Info($"   DUT{parms.DutId} - CMD13 Stat (31-0): {cmd13.ResponseData[3]:X} {cmd13.ResponseData[2]:X} {cmd13.ResponseData[1]:X} {cmd13.ResponseData[0]:X} ");
                throw new ViperException(ErrorCodes.DeviceFailed, $"DUT{parms.DutId}: CMD6 - Switch error - Setting High-density earse group definition bit ");
            }
        }

        /// <summary>
        /// Sizes come from little-endian EXT_CSD byte groups. The user area uses bytes 212 to 215.
        /// Both boot entries use byte 226 times 256, so 32 gives 8,192. Each general purpose entry
        /// is a three-byte count times eraseGrpSize.
        /// </summary>
        private void SetupPartitionSiteArray()
        {
            // Example: with bytes 221 and 224 both 1 this is 1,024, so a general purpose count of
            // 4 gives 4,096.
            var eraseGrpSize = (uint)_emmcEcsd.EcsdData[221] * (uint)_emmcEcsd.EcsdData[224] * 1024u;  // in 512 byte sectors

            _partitionsSize[0] = _emmcEcsd.EcsdData[212] + (_emmcEcsd.EcsdData[213] * 256u) + (_emmcEcsd.EcsdData[214] * 65536u) + (_emmcEcsd.EcsdData[215] * 16777216u);
            _partitionsSize[1] = _emmcEcsd.EcsdData[226] * 256u;
            _partitionsSize[2] = _emmcEcsd.EcsdData[226] * 256u;
            _partitionsSize[3] = (_emmcEcsd.EcsdData[143] + (_emmcEcsd.EcsdData[144] * 256u) + (_emmcEcsd.EcsdData[145] * 65536u)) * eraseGrpSize;
            _partitionsSize[4] = (_emmcEcsd.EcsdData[146] + (_emmcEcsd.EcsdData[147] * 256u) + (_emmcEcsd.EcsdData[148] * 65536u)) * eraseGrpSize;
            _partitionsSize[5] = (_emmcEcsd.EcsdData[149] + (_emmcEcsd.EcsdData[150] * 256u) + (_emmcEcsd.EcsdData[151] * 65536u)) * eraseGrpSize;
            _partitionsSize[6] = (_emmcEcsd.EcsdData[152] + (_emmcEcsd.EcsdData[153] * 256u) + (_emmcEcsd.EcsdData[154] * 65536u)) * eraseGrpSize;
        }

        /// <summary>
        /// Index 0, the user area, maps to no argument, so no CMD6 is sent for it. Indices 1 to 6
        /// map to the values below, and a CMD13 switch error aborts with DeviceFailed.
        /// </summary>
        private void SelectPartition(uint partNumber)
        {
            Console.WriteLine($"   ******* Selecting Partiton: {partNumber} *****  ");
            uint argument = 0x0;
            switch (partNumber)
            {
                case 1:
                    argument = 0x01B30100;   //Write to Cmd6 Arg to 0x01B30100 to switch to use of boot 1 partition
                    break;
                case 2:
                    argument = 0x01B30200;   //Write to Cmd6 Arg to 0x01B30200 to switch to use of boot 2 partition
                    break;
                case 3:
                    argument = 0x01B30400;   //Write to Cmd6 Arg to 0x01B30400 to switch to use of gen_purp_1 partition
                    break;
                case 4:
                    argument = 0x01B30500;   //Write to Cmd6 Arg to 0x01B30500 to switch to use of gen_purp_2 partition
                    break;
                case 5:
                    argument = 0x01B30600;   //Write to Cmd6 Arg to 0x01B30600 to switch to use of gen_purp_3 partition
                    break;
                case 6:
                    argument = 0x01B30700;   //Write to Cmd6 Arg to 0x01B30700 to switch to use of gen_purp_4 partition
                    break;

            }
            if (argument != 0x0)
            {
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, argument, SdResponseType.R1b);
                var cmd13 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, parms.Rca);
                if ((cmd13.ResponseData[0] & (1 << 7)) == (1 << 7))
                {
                    Logger.Info($"   DUT{parms.DutId} - CMD13 Stat (31-0): {cmd13.ResponseData[3]:X} {cmd13.ResponseData[2]:X} {cmd13.ResponseData[1]:X} {cmd13.ResponseData[0]:X} ");
                    throw new ViperException(ErrorCodes.DeviceFailed, $"DUT{parms.DutId}: CMD6 - Switch error - Selection Partiton:'{partNumber}' - This partition might not be setup ");
                }
            }

        }

        /// <summary>
        /// Mirrors SelectPartition: each argument matches its counterpart except for the top byte,
        /// 0x02 instead of 0x01, and index 0 again sends nothing.
        /// </summary>
        private void ReturnToUserAreaFromSelectedPartition(uint partNumber)
        {
            uint argument = 0x0;
            switch (partNumber)
            {
                case 1:
                    argument = 0x02B30100;   //Write to Cmd6 Arg to 0x02B30100 to switch to user partition
                    break;
                case 2:
                    argument = 0x02B30200;   //Write to Cmd6 Arg to 0x02B30200 to switch to user partition
                    break;
                case 3:
                    argument = 0x02B30400;   //Write to Cmd6 Arg to 0x02B30400 to switch to user partition
                    break;
                case 4:
                    argument = 0x02B30500;   //Write to Cmd6 Arg to 0x02B30500 to switch to user partition
                    break;
                case 5:
                    argument = 0x02B30600;   //Write to Cmd6 Arg to 0x02B30600 to switch to user partition
                    break;
                case 6:
                    argument = 0x02B30700;   //Write to Cmd6 Arg to 0x02B30700 to switch to user partition
                    break;
            }
            if (argument != 0x0)
            {
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, argument, SdResponseType.R1b);
                var cmd13 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, parms.Rca);
                if ((cmd13.ResponseData[0] & (1 << 7)) == (1 << 7))
                {
                    Logger.Info($"   DUT{parms.DutId} - CMD13 Stat (31-0): {cmd13.ResponseData[3]:X} {cmd13.ResponseData[2]:X} {cmd13.ResponseData[1]:X} {cmd13.ResponseData[0]:X} ");
                    throw new ViperException(ErrorCodes.DeviceFailed, $"DUT{parms.DutId}: CMD6 - Switch error - Un-Select Partiton:'{partNumber}' - This partition might not be setup ");
                }
            }
        }
    }
}
