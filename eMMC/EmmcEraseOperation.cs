/*
 * Erases the user area of an eMMC device as one device-modifying run step, with the variant chosen
 * by EraseMethod. Run first works out the number of user pages and stores it in _usableUserPages.
 * Non-SDHC parts take it from CSD bit fields and SDHC parts from four EXT_CSD bytes. Run rejects
 * zero or a count above NumUserPages, then calls one private routine. That routine covers the page
 * range with CMD35 start, CMD36 end and CMD38 erase, in fixed windows or, for TrimSanitize and
 * DiscardSanitize, one range, waiting for busy to clear after each CMD38 or CMD6. The routines
 * read _usableUserPages, so they are only valid after Run has set it.
 */
using System;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    [Serializable]
    public class EmmcEraseOperation : IRun
    {
        /// <summary>
        /// Supplies SdHc, PageSize, NumUserPages, EraseTimeoutMs, DutId and JobType; every erase
        /// routine reads its timeout and DUT id from here.
        /// </summary>
        private EmmcParameters parms;
        private ISdApi _api;
        /// <summary>
        /// Source of the raw CSD bytes (CsdData) and EXT_CSD bytes (EcsdData) from which Run
        /// derives the page count.
        /// </summary>
        private EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// Number of user pages to erase, written by Run before dispatch and used as the loop bound
        /// or range end by every erase routine; it stays 0 until Run reaches the size step.
        /// </summary>
        private uint _usableUserPages = 0;

        /// <summary>
        /// IRun metadata: the step is optional, is marked as modifying the device and is not
        /// required to run serially.
        /// </summary>
        public bool Optional => true;
        /// <summary>
        /// Defaults to false, but the only constructor sets it to true, so every constructed
        /// instance starts enabled.
        /// </summary>
        public bool Enabled { get; set; } = false;
        public string Name => "Device Erase";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        /// <summary>
        /// Picks the private routine Run calls; it can be changed after construction and is read
        /// only when Run executes.
        /// </summary>
        public EmmcEraseMethod EraseMethod { get; set; }

        /// <summary>
        /// Only stores the collaborators and the method; nothing is sent to the device until Run.
        /// </summary>
        public EmmcEraseOperation(ISdApi api, EmmcParameters parameters, EmmcEcsdAndCo emmcEcsd, EmmcEraseMethod eraseMethod)
        {
            parms = parameters;
            _api = api;
            _emmcEcsd = emmcEcsd;
            EraseMethod = eraseMethod;
            this.Enabled = true;
        }

        public void Run()
        {
            // A default LFM-read job leaves the device untouched and skips even the size
            // calculation.
            if (parms.JobType == EcsdJobOperation.DefaultReadLfmSelection)
            {
                return;
            }
            Console.WriteLine("E R A S E  the full chip ");
            // Check if for random reason the _UsableUserPages is calculated correctly at Pre Init
            if (!parms.SdHc)
            {
                long c_size = GetCsdValue(startBit: 62, length: 12);  //CSD[73:62][11:0] specifies the memory size.
                // The shift turns the READ_BL_LEN exponent into a byte count, so 9 becomes 512.
                long block_len = 1 << (int)GetCsdValue(startBit: 80, length: 4);  //CSD[83:80] 'READ_BL_LEN'
                long mult = (4 << (int)GetCsdValue(startBit: 47, length: 3));  //CSD[49:47] 'C_SIZE_MULT'
                // Mem card user data size = BLOCKNR * BLOCK_LEN = (C_SIZE+1) * MULT * BLOCK_LEN 
                _usableUserPages = (uint)(((c_size + 1) * mult * block_len) / parms.PageSize);
            }
            else
            {
                // SDHC parts take the count from EXT_CSD bytes 212 to 215, least significant
                // first: bytes 00 00 40 00 give 0x40 * 65536 = 4,194,304 pages.
                _usableUserPages = _emmcEcsd.EcsdData[212] + (_emmcEcsd.EcsdData[213] * 256u) + (_emmcEcsd.EcsdData[214] * 65536u) + (_emmcEcsd.EcsdData[215] * 16777216u);
            }
            // The device-reported count must fit the configured NumUserPages; a larger value
            // aborts before any erase command is sent.
            if (_usableUserPages > parms.NumUserPages)
            {
                throw new ViperException(ErrorCodes.ApplicationError, $"User Size from device:'{_usableUserPages}' is larger than device size:'{parms.NumUserPages}'.");
            }
            // Rejecting zero here also keeps the _usableUserPages - 1 end bounds in the erase
            // routines from wrapping around to the top of the uint range.
            if (_usableUserPages == 0)
            {
                throw new ViperException(ErrorCodes.ApplicationError, $"User Size from device:'{_usableUserPages}' is zero.");
            }

            // Erase and Discard stop with an ApplicationError before any command reaches the
            // device.
            switch(EraseMethod)
            {
                case EmmcEraseMethod.Erase:
                case EmmcEraseMethod.Discard:
                    throw new ViperException(ErrorCodes.ApplicationError, $"Selected Method: {EraseMethod} not implemented.");
                case EmmcEraseMethod.Trim:
                    Trim();
                    break;
                case EmmcEraseMethod.SecureErase:
                    SecureErase();
                    break;
                case EmmcEraseMethod.SecureTrim:
                    SecureTrim();
                    break;
                case EmmcEraseMethod.TrimSanitize:
                    TrimSanitize();
                    break;
                case EmmcEraseMethod.EraseSanitize:
                    EraseSanitize();
                    break;
                case EmmcEraseMethod.DiscardSanitize:
                    DiscardSanitize();
                    break;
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
        /// <summary>
        /// The IRun data and message members do nothing for this step and return null for every
        /// input.
        /// </summary>
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }


        /// <summary>
        /// Trims the user area in windows of 1,048,576 pages with CMD38 argument 1, the bit the
        /// Full variant names TRIM. Example with 2,500,000 pages: the windows are 0 to 1,048,575,
        /// then 1,048,576 to 2,097,151, then 2,097,152 to 2,499,999 after clamping. erase_start
        /// then reaches 3,145,728 and the loop stops.
        /// </summary>
        private void Trim()
        {
            Console.WriteLine("   --- >> Erase Method: Trim  << --- ");
            uint erase_start = 0;
            uint erase_end = 1024 * 1024 - 1;
            while (erase_start < _usableUserPages)
            {
                // Clamps the last window to the final page so CMD36 never names an address past
                // the area.
                if (erase_end > (_usableUserPages - 1))
                {
                    erase_end = _usableUserPages - 1;
                }

                uint startAddress = erase_start;
                uint endAddress = erase_end;
                // Cmd35 needs to use bytes when talking to non-sdhc cards
                if (!parms.SdHc)
                {
                    // Byte addressing takes the first byte of the start page and the last byte of
                    // the end page; with PageSize 512, pages 0 to 1,048,575 become 0x0 to
                    // 0x1FFFFFFF.
                    startAddress = (uint)(erase_start * parms.PageSize);
                    endAddress = (uint)((erase_end + 1) * parms.PageSize) - 1;
                }

                Console.WriteLine("Trim: Start:0x{0:X} - End: 0x{1:X} - SIZE:0x{2:X}", startAddress, endAddress, _usableUserPages);
                // CMD35 and CMD36 only set the range and CMD38 starts the operation, so the three
                // go out in this order for every window.
                _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, startAddress);
                _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, endAddress);
                _api.SendCommand(EmmcCommand.Cmd38Erase, 1, SdPhy.SdResponseType.R1b, true);

                // A true result from WaitForCardNotBusy is handled as a timeout and aborts the
                // whole erase with ReadTimedOut, leaving later windows untouched.
                if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Trim Erase Time out error.");
                }

                // Start and end advance by the same step, so each window keeps its size until the
                // final clamp.
                erase_start += (1024 * 1024);
                erase_end += (1024 * 1024);
            }
        }

        /// <summary>
        /// Each window of 4M pages gets a secure erase and then a second CMD38 with bit 15 set.
        /// </summary>
        private void SecureErase()
        {
            Console.WriteLine("   --- >> Erase Method: Secure Erase << --- ");
            uint erase_start = 0;
            // 4,194,304 pages per window, which is the 2 GByte the log line prints only when
            // PageSize is 512.
            uint erase_end = (1024 * 1024) * 4 - 1;
            while (erase_start < _usableUserPages)
            {
                if (erase_end > (_usableUserPages - 1))
                {
                    erase_end = _usableUserPages - 1;
                }
                Console.WriteLine($"   ERASE 2GByte start at 0x{erase_start:X} - 0x{erase_end:X} ");

                _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, EraseAddress(erase_start, false));
                _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, EraseAddress(erase_end, true));
                // Only bit 31 is set, the bit the Full variant names SECURE; CMD35 and CMD36 are
                // sent again for the same range before the second CMD38.
                uint argument = (1u << 31);
                _api.SendCommand(EmmcCommand.Cmd38Erase, argument, SdPhy.SdResponseType.R1b, true);
                if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Secure Erase Time out error.");
                }

                argument = (1u << 31) + (1u << 15);  //ERASE and INEXT_STATE
                _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, EraseAddress(erase_start, false));
                _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, EraseAddress(erase_end, true));
                _api.SendCommand(EmmcCommand.Cmd38Erase, argument, SdPhy.SdResponseType.R1b, true);
                if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Secure Erase Time out error.");
                }

                erase_start += (1024 * 1024 * 4);
                erase_end += (1024 * 1024 * 4);
            }
        }

        /// <summary>
        /// Same two-step secure sequence as SecureErase, but the windows are 1M pages.
        /// </summary>
        private void SecureTrim()
        {
            Console.WriteLine("   --- >> Erase Method: Secure Trim  << --- ");
            uint erase_start = 0;
            uint erase_end = 1024 * 1024 - 1;
            while (erase_start < _usableUserPages)
            {
                if (erase_end > (_usableUserPages - 1))
                {
                    erase_end = _usableUserPages - 1;
                }
                // Progress shows as one dot per 1,048,576-page window instead of an address line.
                Console.Write(".");
                _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, EraseAddress(erase_start, false));
                _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, EraseAddress(erase_end, true));
                uint argument = (1u << 31) + (1u << 0);  //ERASE and TRIM
                _api.SendCommand(EmmcCommand.Cmd38Erase, argument, SdPhy.SdResponseType.R1b, true);
                if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Secure Trim Time out error.");
                }

                argument = (1u << 31) + (1u << 15);  //ERASE and INEXT_STATE
                _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, EraseAddress(erase_start, false));
                _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, EraseAddress(erase_end, true));
                _api.SendCommand(EmmcCommand.Cmd38Erase, argument, SdPhy.SdResponseType.R1b, true);
                if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Secure Trim Time out error.");
                }

                erase_start += (1024 * 1024);
                erase_end += (1024 * 1024);
            }
        }

        /// <summary>
        /// Trims the whole user area as one range, then issues the CMD6 sanitize step once. Each
        /// command's four response bytes are printed from ResponseData[3] down to ResponseData[0],
        /// that is status bits 31 to 0.
        /// </summary>
        private void TrimSanitize()
        {
            Console.WriteLine("   --- >> Erase Method: Trim & Sanitize << --- ");
            uint erase_start = 0;
            uint erase_end = _usableUserPages - 1;
            Console.WriteLine(" TRIM start at 0x{0:X} - 0x{1:X} ", erase_start, erase_end);

            var resp = _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, EraseAddress(erase_start, false));
            Console.WriteLine($"   CMD35  Stat (31-0): {resp.ResponseData[3]:X} {resp.ResponseData[2]:X} {resp.ResponseData[1]:X} {resp.ResponseData[0]:X}");

            resp = _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, EraseAddress(erase_end, true));
            Console.WriteLine($"   CMD36  Stat (31-0): {resp.ResponseData[3]:X} {resp.ResponseData[2]:X} {resp.ResponseData[1]:X} {resp.ResponseData[0]:X}");

            resp = _api.SendCommand(EmmcCommand.Cmd38Erase, (0 << 31) + (1 << 0), SdPhy.SdResponseType.R1b, true);  //ERASE and TRIM
            Console.WriteLine($"   CMD38  Stat (31-0): {resp.ResponseData[3]:X} {resp.ResponseData[2]:X} {resp.ResponseData[1]:X} {resp.ResponseData[0]:X}");

            if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
            {
                throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Trim & Sanitize Step1 Time out error.");
            }

            // The sanitize CMD6 goes out only after the trim has left busy, and both waits use
            // EraseTimeoutMs.
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x03A5FF00, SdPhy.SdResponseType.R1b, true);
            if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
            {
                throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Trim & Sanitize Step2 Time out error.");
            }

        }
        /// <summary>
        /// Windows of 8M pages. A sanitize follows every window, not only the last one.
        /// </summary>
        private void EraseSanitize()
        {
            Console.WriteLine("   --- >> Erase Method: Erase & Sanitize << --- ");
            uint erase_start = 0;
            // 8,388,608 pages per window, twice the SecureErase window.
            uint erase_end = (1024 * 1024 * 8) - 1;
            while (erase_start < _usableUserPages)
            {
                if (erase_end > (_usableUserPages - 1))
                {
                    erase_end = _usableUserPages - 1;
                }
                Console.Write(".");
                _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, EraseAddress(erase_start, false));
                _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, EraseAddress(erase_end, true));
                // With bits 0, 1 and 31 all clear, this CMD38 applies none of the trim, discard or
                // secure variants.
                _api.SendCommand(EmmcCommand.Cmd38Erase, (0 << 31), SdPhy.SdResponseType.R1b, true);  //ERASE only
                if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Erase & Sanitize Step2 Time out error.");
                }

                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x03A5FF00, SdPhy.SdResponseType.R1b, true);
                if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Erase & Sanitize Step2 Time out error.");
                }

                erase_start += (1024 * 1024 * 8);
                erase_end += (1024 * 1024 * 8);
            }
        }
        
        /// <summary>
        /// Discards the whole user area as one range with CMD38 argument 3, bits 0 and 1 together,
        /// the value the Full variant names DISCARD, then runs the CMD6 sanitize step once after
        /// the discard leaves busy.
        /// </summary>
        private void DiscardSanitize()
        {

            Console.WriteLine("   --- >> Erase Method: Discard & Sanitize << --- ");
            uint erase_start = 0;
            uint erase_end = _usableUserPages - 1;

            var resp = _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, EraseAddress(erase_start, false));
            Console.WriteLine($"   CMD35  Stat (31-0): {resp.ResponseData[3]:X} {resp.ResponseData[2]:X} {resp.ResponseData[1]:X} {resp.ResponseData[0]:X}");

            resp = _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, EraseAddress(erase_end, true));
            Console.WriteLine($"   CMD36  Stat (31-0): {resp.ResponseData[3]:X} {resp.ResponseData[2]:X} {resp.ResponseData[1]:X} {resp.ResponseData[0]:X}");

            resp = _api.SendCommand(EmmcCommand.Cmd38Erase, (0 << 31) + (1 << 1) + (1 << 0), SdPhy.SdResponseType.R1b, true);  //ERASE and DISCARD
            Console.WriteLine($"   CMD38  Stat (31-0): {resp.ResponseData[3]:X} {resp.ResponseData[2]:X} {resp.ResponseData[1]:X} {resp.ResponseData[0]:X}");

            if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
            {
                throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Discard & Sanitize Step1 Time out error.");
            }

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x03A5FF00, SdPhy.SdResponseType.R1b, true);
            if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
            {
                throw new ViperException(ErrorCodes.ReadTimedOut, $"DUT{parms.DutId}: Discard & Sanitize Step2 Time out error.");
            }

        }

        /// <summary>
        /// CMD35/CMD36 address of a page: the page itself on SDHC cards, else the byte address of its
        /// first byte (start) or last byte (end), as Trim computes it.
        /// </summary>
        private uint EraseAddress(uint page, bool end) =>
            parms.SdHc ? page : end ? (uint)((page + 1) * parms.PageSize) - 1 : (uint)(page * parms.PageSize);

        /// <summary>
        /// Reads a bit field from CsdData least significant bit first, where CSD bit n sits in byte
        /// n / 8 at position n % 8, and result bit i comes from bit startBit + i. Example: startBit
        /// 80 and length 4 read bits 0 to 3 of byte 10.
        /// </summary>
        private long GetCsdValue(long startBit, long length)
        {
            long retVal = 0;
            for (long i = 0; i < length; i++)
            {
                long csdByteValue = _emmcEcsd.CsdData[(startBit + i) / 8];
                csdByteValue = (csdByteValue >> ((int)(startBit + i) % 8)) & 1;
                retVal += (int)(csdByteValue << (int)(i));
            }
            return retVal;
        }
    }
}
