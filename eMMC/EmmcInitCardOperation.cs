/*
 * Brings an eMMC device from reset to a selected, configured card and then reads its 512-byte
 * ECSD. Run resets the host interface at 400 kHz and walks the identification steps (CMD1, CMD2,
 * CMD3, CMD9, CMD13, CMD10, CMD7 plus two CMD6 switches), retrying the whole sequence up to 15
 * times when any step reports failure. It then switches bus width and timing either through
 * WriteEcsdByte and a per-lane sampling-tap sweep, or through fixed CMD6 arguments, before raising
 * the clock. The register data it gathers goes into the caller's objects: RCA and CID into the
 * parameters, CSD and ECSD bytes into the ECSD holder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using DataIO.Logger;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using ViperExceptions;
using Sd;
using SdPhy;

namespace eMMC
{
    /// <summary>
    /// An operation with no configuration beyond Enabled; every step talks to the device through
    /// _api and reports progress on the console.
    /// </summary>
    [Serializable]
    public class EmmcInitCardOperation : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Expected contents of the first 128 bytes returned by the tuning-block command;
        /// TuneDataHs200 compares every bit of every byte with this table.
        /// </summary>
        private static readonly Byte[] TuningBlock =
        {
            0xFF, 0xFF, 0x00, 0xFF, 0xFF, 0xFF, 0x00, 0x00,
            0xFF, 0xFF, 0xCC, 0xCC, 0xCC, 0x33, 0xCC, 0xCC,
            0xCC, 0x33, 0x33, 0xCC, 0xCC, 0xCC, 0xFF, 0xFF,
            0xFF, 0xEE, 0xFF, 0xFF, 0xFF, 0xEE, 0xEE, 0xFF,
            0xFF, 0xFF, 0xDD, 0xFF, 0xFF, 0xFF, 0xDD, 0xDD,
            0xFF, 0xFF, 0xFF, 0xBB, 0xFF, 0xFF, 0xFF, 0xBB,
            0xBB, 0xFF, 0xFF, 0xFF, 0x77, 0xFF, 0xFF, 0xFF,
            0x77, 0x77, 0xFF, 0x77, 0xBB, 0xDD, 0xEE, 0xFF,
            0xFF, 0xFF, 0xFF, 0x00, 0xFF, 0xFF, 0xFF, 0x00,
            0x00, 0xFF, 0xFF, 0xCC, 0xCC, 0xCC, 0x33, 0xCC,
            0xCC, 0xCC, 0x33, 0x33, 0xCC, 0xCC, 0xCC, 0xFF,
            0xFF, 0xFF, 0xEE, 0xFF, 0xFF, 0xFF, 0xEE, 0xEE,
            0xFF, 0xFF, 0xFF, 0xDD, 0xFF, 0xFF, 0xFF, 0xDD,
            0xDD, 0xFF, 0xFF, 0xFF, 0xBB, 0xFF, 0xFF, 0xFF,
            0xBB, 0xBB, 0xFF, 0xFF, 0xFF, 0x77, 0xFF, 0xFF,
            0xFF, 0x77, 0x77, 0xFF, 0x77, 0xBB, 0xDD, 0xEE
        };

        private SdPhy.ISdApi _api;
        private EmmcParameters _parms;
        private EmmcEcsdAndCo _EmmcEcsd;

        /// <summary>
        /// Stores the objects the caller passes in; this class later writes Rca and Cid into parms
        /// and CsdData and EcsdData into emmcEcsd. Enabled starts true.
        /// </summary>
        public EmmcInitCardOperation(SdPhy.ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _EmmcEcsd = emmcEcsd;
            Enabled = true;
        }

        public Boolean Optional
        {
            get { return false; }
        }

        [Configurable("Emmc Initialize and read eCSD - Enable", ConfigurationAccess.DriverTest, "To enable or disable the init device operation")]
        public bool Enabled { get; set; }

        public string Name
        {
            get { return "Emmc Initialize and read eCSD"; }
        }

        public Boolean ModifiesDevice
        {
            get { return false; }
        }

        public Boolean RunSerial
        {
            get { return false; }
        }

        public void Run()
        {
            // In simulation no command is sent and nothing in the parameter or ECSD objects is
            // filled.
            if (_parms.Simulate)
            {
                return;
            }

            // Each pass of the loop below is one full identification attempt; cardReady marks the
            // start for the elapsed time printed afterwards.
            Int32 tryCount = 15;
            DateTime cardReady = DateTime.Now;
            do
            {
                // Every attempt restarts from the interface reset, 400 kHz clock and SDR mode, so
                // a retry after a partly finished pass starts from identification speed again.
                _api.ResetCommandInterface();    // Reset system CMD/DAT lines
                _api.ClockSpeed = SdPhy.SdClock.ClockRate400KHz;
                _api.DataMode = SdPhy.SdDataMode.Sdr;
                Thread.Sleep(20);

                _api.SendCommand(EmmcCommand.Cmd0GoIdle, 0xF0F0F0F0, SdResponseType.R1);   // R1 - Send Reset All
                _api.SendCommand(EmmcCommand.Cmd0GoIdle, 0x00000000, SdResponseType.R1);   // R1 - Send Reset All

                // Each step returns true on failure; continue jumps to the loop condition, which
                // uses up one of the 15 attempts and starts over with the reset above.
                if (InitCard())
                {
                    continue;
                }
                if (GetCid())
                {
                    continue;
                }
                if (SetRca())
                {
                    continue;
                }
                if (GetCsd())
                {
                    continue;
                }
                if (GetStatus(0x3))
                {
                    continue;
                }
                if (GetCidCmd10())
                {
                    continue;
                }
                if (SetupCard())
                {
                    continue;
                }
                // Reached only when every step succeeded; breaking before the decrement leaves
                // tryCount at 1 or more, which the check below relies on.
                break;

            } while (--tryCount > 0);

            // tryCount reaches 0 only after 15 passes that each hit a failing step.
            if (tryCount == 0)
            {
                throw new ViperException(ErrorCodes.MiscError, string.Format("DUT{0}: CMD1 - InitCardOperation - FAILED", _parms.DutId));
            }

            Console.WriteLine("DUT{0}:  Time: {1} ", _parms.DutId, (DateTime.Now - cardReady));
            // The CID shown here is the one GetCidCmd10 stored, printed most significant byte
            // first.
            Logger.Info("DUT{0} - CID (128-0): {1:X} {2:X} {3:X} {4:X} {5:X} {6:X} {7:X} {8:X} {9:X} {10:X} {11:X} {12:X} {13:X} {14:X} {15:X} {16:X}",
                _parms.DutId, _parms.Cid[15], _parms.Cid[14], _parms.Cid[13], _parms.Cid[12], _parms.Cid[11], _parms.Cid[10], _parms.Cid[9], _parms.Cid[8],
                _parms.Cid[7], _parms.Cid[6], _parms.Cid[5], _parms.Cid[4], _parms.Cid[3], _parms.Cid[2], _parms.Cid[1], _parms.Cid[0]);

            // InitCard has already thrown for any voltage other than these two, so only 1.8 V
            // continues; 3.0 V is rejected here after identification has completed.
            switch (_parms.IoVoltage)   // No support for automated SD Express (v4.X)
            {
                case SdVoltage.Volt180:
                    break;
                case SdVoltage.Volt300:
                    throw new ViperException(ErrorCodes.NotSupported, $"Unsupported IoVoltage: {_parms.IoVoltage}");
            }

            // The host width and mode must be set before the switch below, because
            // SetHighSpeedMode reads _api.DataWidth and _api.DataMode to pick its ECSD values.
            _api.DataWidth = _parms.DataWidth;
            _api.DataMode = _parms.DataMode;

            // Set high speed/ High speed DDR (52MHz), HS200 (200MHz) or HS400 (200MHz + DDR)
            if (_parms.IsHsType)
            {
                if (_parms.DataMode == SdDataMode.Hs400)
                {
                    throw new ViperException(ErrorCodes.NotSupported, $"HS400 mode is not supported.");
                }

                // The ECSD switches happen at the current low clock; the target clock is applied
                // only afterwards, and the tap sweep then runs at that clock.
                SetHighSpeedMode();
                _api.ClockSpeed = _parms.ClockSpeed;
                TuneDataHs200();
            }
            else
            {
                // Non-HS path: fixed CMD6 arguments for timing and bus width, a logged status
                // read, then the target clock.
                Console.WriteLine("S E T   H i g h   S p e e d   M o d e ");
                SetHsMode();
                SetBusMode();
                GetStatus();
                _api.ClockSpeed = _parms.ClockSpeed;
            }

            // Run returned early when Simulate was true, so this always sets SimulateData to
            // false.
            _api.SimulateData = _parms.Simulate;

            // Read the ECSD
            tryCount = 4;
            // Up to four attempts 10 ms apart; the loop leaves as soon as ReadExtCsd returns
            // false, which means the ECSD was copied.
            do
            {
                if (!ReadExtCsd())
                {
                    break;
                }
                Thread.Sleep(10);
            } while (--tryCount > 0);

            // tryCount is 0 only when all four reads failed.
            if (tryCount == 0)
            {
                throw new ViperException(ErrorCodes.MiscError, string.Format("DUT{0} - FAILED: Unable to read eCSD ", _parms.DutId));
            }
        }

        /// <summary>
        /// Sends a CMD6 switch, then CMD13, and throws when bit 7 of the lowest status byte, the
        /// bit this class treats as a switch error, is set.
        /// </summary>
        private void SetHsMode()
        {
            Console.WriteLine("   CMD6: Set High Speed Mode");
            // The result of this busy wait is not checked; the switch is sent either way.
            _api.WaitForCardNotBusy(_parms.BusyTimeoutMs);

            // Uses the same layout WriteEcsdByte builds: index 0xB9 (185) and value 0x01, the same
            // write SetHighSpeedMode makes first.
            UInt32 switchArg = 0x03B90100; // Clear ByteA & Set HS Mode
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, switchArg, SdResponseType.R1b);
            SdResponse rspStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            if ((rspStatus.ResponseData[0] & 0x80) == 0x80)
            {
                throw new ViperException(ErrorCodes.MiscError, string.Format("DUT{0}: CMD6 - Switch Error: SetHighSpeedMode - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X}",
                    _parms.DutId, rspStatus.ResponseData[3], rspStatus.ResponseData[2], rspStatus.ResponseData[1], rspStatus.ResponseData[0]));
            }
        }

        /// <summary>
        /// Builds a CMD6 write of ECSD byte 183 (0xB7) whose value sits in bits 15 to 8. For
        /// example, HS400 with an 8-bit bus gives 0x03B70000 | 0x0400 | 0x0200 = 0x03B70600, value
        /// 6.
        /// </summary>
        private void SetBusMode()
        {
            UInt32 switchArg = 0x03B70000; // Set 1 bit mode, ByteA, 2 indexed and ExtCSD reg 183: Bus Width mode
            if (_parms.DataMode == SdDataMode.Hs400)
            {
                switchArg |= 0x0400;    // Set Bus DDR
            }

            if (_parms.DataWidth == SdDataWidth.Width8Bit)
            {
                switchArg |= 0x0200;    // Set 8 bit
            }
            else
            {
                switchArg |= 0x0100;    // Set 4 bit
            }

            // WaitForCardNotBusy returns true on timeout, so a card still busy before the switch
            // aborts with DeviceError.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.DeviceError, string.Format("DUT{0} - SetBusMode: CMD12 - EndRange - Time out error.", _parms.DutId));
            }

            SdResponse rspStatus = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, switchArg, SdResponseType.R1b);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.DeviceError, string.Format("DUT{0} - SetBusMode: CMD6 - EndRange - Time out error.", _parms.DutId));
            }

            // Both waits passed; the status read after the switch decides whether the card
            // accepted it.
            rspStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            if ((rspStatus.ResponseData[0] & 0x80) == 0x80)
            {
                throw new ViperException(ErrorCodes.MiscError, string.Format("DUT{0}: CMD6 - Switch Error: SetBusMode - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X}",
                    _parms.DutId, rspStatus.ResponseData[3], rspStatus.ResponseData[2], rspStatus.ResponseData[1], rspStatus.ResponseData[0]));
            }
        }

        /// <summary>
        /// Polls CMD1 about once per millisecond until the top bit of the returned OCR is set.
        /// Returns false on success and true when the deadline has passed and more than 30 polls
        /// were made.
        /// </summary>
        private bool InitCard()
        {
            // Base
            UInt32 sdModeVal = 0x40FF8080;

            switch (_parms.IoVoltage)   // No support for automated SD Express (v4.X)
            {
                case SdVoltage.Volt180:
                    // 1.8 V ORs 0x80 into the argument; 3.0 V keeps the base value; any other
                    // voltage throws out of Run.
                    sdModeVal |= 0x80;
                    break;
                case SdVoltage.Volt300:
                    break;
                default:
                    throw new Exception("Unsupported IoVoltage");
            }

            DateTime toTime = DateTime.Now + TimeSpan.FromMilliseconds(_parms.InitTimeoutMs);
            int count = 0;
            bool timedOut = false;

            while (true)
            {
                Thread.Sleep(1);
                // A poll counts only when it did not time out and returned data; ResponseData[3]
                // holds OCR bits 31 to 24.
                SdResponse rspStatus = _api.SendCommand(EmmcCommand.Cmd1SendOpCond, sdModeVal, SdResponseType.R3, true);

                if ((rspStatus.Status != SdResponseStatus.Timeout) && (rspStatus.ResponseData != null))
                {
                    if ((rspStatus.ResponseData[3] & 0x80) != 0)
                    {
                        Console.WriteLine("   DUT{0} - CMD1  OCR ( 31-0): {1:X}-{2:X}-{3:X}-{4:X} Cnt:{5:X}",
                            _parms.DutId,
                            rspStatus.ResponseData[3],
                            rspStatus.ResponseData[2],
                            rspStatus.ResponseData[1],
                            rspStatus.ResponseData[0],
                            count);
                        break;
                    }
                }

                // timedOut is set one pass after the deadline test first passes, so one more CMD1
                // is sent before giving up.
                if (timedOut)
                {
                    return true;
                }

                // Both conditions are required, so a short InitTimeoutMs still gets at least 32
                // polls.
                if (DateTime.Now > toTime && count > 30)
                {
                    timedOut = true;
                }
                count++;
            }
            return false;
        }

        /// <summary>
        /// Sends CMD2 up to five times 1 ms apart; a zero most significant byte is treated as no
        /// CID. Returns true when all five were zero, false after logging the CID.
        /// </summary>
        private bool GetCid()
        {
            Int32 tryCount = 5;
            SdResponse rspStatus;
            do
            {
                rspStatus = _api.SendCommand(EmmcCommand.Cmd2SendCid, SdResponseType.R2);
                if (rspStatus.ResponseData[15] != 0)
                {
                    break;
                }
                Thread.Sleep(1);
            } while (--tryCount > 0);

            // A successful break happens before the decrement, so tryCount stays at 1 or more;
            // only exhaustion leaves 0.
            if (tryCount <= 0)
            {
                return true;
            }
            Console.WriteLine("   DUT{0} - CMD2  CID (128-0): {1:X} {2:X} {3:X} {4:X} {5:X} {6:X} {7:X} {8:X} {9:X} {10:X} {11:X} {12:X} {13:X} {14:X} {15:X} {16:X}",
                _parms.DutId,
                rspStatus.ResponseData[15],
                rspStatus.ResponseData[14],
                rspStatus.ResponseData[13],
                rspStatus.ResponseData[12],
                rspStatus.ResponseData[11],
                rspStatus.ResponseData[10],
                rspStatus.ResponseData[9],
                rspStatus.ResponseData[8],
                rspStatus.ResponseData[7],
                rspStatus.ResponseData[6],
                rspStatus.ResponseData[5],
                rspStatus.ResponseData[4],
                rspStatus.ResponseData[3],
                rspStatus.ResponseData[2],
                rspStatus.ResponseData[1],
                rspStatus.ResponseData[0]);

            return false;
        }

        /// <summary>
        /// Assigns the fixed RCA 0x00AA0000 (RCA in the upper 16 bits of the argument) and keeps it
        /// in _parms.Rca for every later addressed command.
        /// </summary>
        private bool SetRca()
        {
            _parms.Rca = 0x00AA0000;
            SdResponse rspStatus;
            Int32 tryCount = 5;
            do
            {
                rspStatus = _api.SendCommand(EmmcCommand.Cmd3SendRca, _parms.Rca, SdResponseType.R1);
                // Bits 4 to 1 of ResponseData[1] are the card state field; CMD3 is accepted only
                // when that state is 2. Up to five attempts, true on failure.
                if (((rspStatus.ResponseData[1] >> 1) & 0xF) == 0x2)
                {
                    break;
                }
                Thread.Sleep(1);
            } while (--tryCount > 0);

            if (tryCount <= 0)
            {
                return true;
            }
            Console.WriteLine("   DUT{0} - CMD3  Stat (31-0): {1:X} {2:X} {3:X} {4:X}",
                _parms.DutId,
                rspStatus.ResponseData[3],
                rspStatus.ResponseData[2],
                rspStatus.ResponseData[1],
                rspStatus.ResponseData[0]);

            return false;
        }

        /// <summary>
        /// Reads the 16-byte CSD with CMD9 using the assigned RCA, with the same five-try non-zero
        /// test as GetCid, and copies it into _EmmcEcsd.CsdData in response byte order.
        /// </summary>
        private bool GetCsd()
        {
            SdResponse rspStatus;
            Int32 tryCount = 5;
            do
            {
                rspStatus = _api.SendCommand(EmmcCommand.Cmd9SendCsd, _parms.Rca, SdResponseType.R2);
                if (rspStatus.ResponseData[15] != 0)
                {
                    break;
                }
                Thread.Sleep(1);
            } while (--tryCount > 0);

            if (tryCount <= 0)
            {
                return true;
            }
            for (byte index = 0; index < 16; index++)
            {
                _EmmcEcsd.CsdData[index] = rspStatus.ResponseData[index];
            }

            Console.WriteLine("   DUT{0} - CMD9  CSD (127-0): {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2} {16:X2}",
                _parms.DutId,
                rspStatus.ResponseData[15],
                rspStatus.ResponseData[14],
                rspStatus.ResponseData[13],
                rspStatus.ResponseData[12],
                rspStatus.ResponseData[11],
                rspStatus.ResponseData[10],
                rspStatus.ResponseData[9],
                rspStatus.ResponseData[8],
                rspStatus.ResponseData[7],
                rspStatus.ResponseData[6],
                rspStatus.ResponseData[5],
                rspStatus.ResponseData[4],
                rspStatus.ResponseData[3],
                rspStatus.ResponseData[2],
                rspStatus.ResponseData[1],
                rspStatus.ResponseData[0]);

            return false;
        }

        /// <summary>
        /// Reads the CID again with CMD10, now addressed by RCA; on success the response array
        /// becomes _parms.Cid, which Run logs after the loop.
        /// </summary>
        private bool GetCidCmd10()
        {
            SdResponse rspStatus;
            Int32 tryCount = 5;
            do
            {
                rspStatus = _api.SendCommand(EmmcCommand.Cmd10SendCid, _parms.Rca, SdResponseType.R2);
                if (rspStatus.ResponseData[15] != 0)
                {
                    break;
                }
                Thread.Sleep(1);
            } while (--tryCount > 0);

            if (tryCount <= 0)
            {
                return true;
            }
            Console.WriteLine("   DUT{0} - CMD10  CID (128-0): {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2} {16:X2}",
                _parms.DutId,
                rspStatus.ResponseData[15],
                rspStatus.ResponseData[14],
                rspStatus.ResponseData[13],
                rspStatus.ResponseData[12],
                rspStatus.ResponseData[11],
                rspStatus.ResponseData[10],
                rspStatus.ResponseData[9],
                rspStatus.ResponseData[8],
                rspStatus.ResponseData[7],
                rspStatus.ResponseData[6],
                rspStatus.ResponseData[5],
                rspStatus.ResponseData[4],
                rspStatus.ResponseData[3],
                rspStatus.ResponseData[2],
                rspStatus.ResponseData[1],
                rspStatus.ResponseData[0]);

            _parms.Cid = rspStatus.ResponseData;

            return false;
        }

        /// <summary>
        /// Reads the card state from CMD13. A mismatch returns true, or throws when errorOut is
        /// set; a match returns false. Run expects state 3 after CMD9 and SetupCard expects 4 after
        /// CMD7.
        /// </summary>
        private bool GetStatus(Byte expectedStatus, bool errorOut = false)
        {
            SdResponse rspStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            Int32 status = (rspStatus.ResponseData[1] >> 1) & 0xF;
            if (status != expectedStatus)
            {
                if (errorOut)
                {
                    throw new ViperException(ErrorCodes.MiscError, string.Format("DUT{0}: Unexpected Card status - Expected {1}, Card status:{2}.",
                    _parms.DutId, expectedStatus, status));
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Selects the card with CMD7, requires state 4, then switches ECSD byte 183 to value 2 and
        /// byte 185 to value 1. Any busy timeout or status mismatch returns true so Run retries the
        /// whole sequence.
        /// </summary>
        private bool SetupCard()
        {
            // Select/Deselect a card.
            _api.SendCommand(EmmcCommand.Cmd7SelectCard, _parms.Rca, SdResponseType.R1b);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                Console.WriteLine("   DUT{0} - CMD7 Timeout - Select Card ", _parms.DutId);
                return true;
            }

            if (GetStatus(4))
            {
                return true;
            }

            UInt32 switchArg = 0x03B70200; // ByteA and 2 indexed (183:0) and 8 bit mode with no expectation of reply
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, switchArg, SdResponseType.R1b);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                Console.WriteLine("   DUT{0} - CMD6 Timeout - Switch Error: Set 8 bit mode ", _parms.DutId);
                return true;
            }

            // The host width follows the card only after the width switch has completed without a
            // busy timeout.
            _api.DataWidth = _parms.DataWidth;
            switchArg = 0x03B90100; // Set High Speed mode
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, switchArg, SdResponseType.R1b);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                Console.WriteLine("   DUT{0} - CMD6 Timeout - Switch Error: Set HS mode ", _parms.DutId);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires state 4, sends CMD8, reads one page through the FIFO and copies 512 bytes into
        /// _EmmcEcsd.EcsdData, then requires state 4 again. Any failure returns true so Run can
        /// retry.
        /// </summary>
        private bool ReadExtCsd()
        {

            if (GetStatus(4))
            {
                Console.WriteLine("   DUT{0} - Failed Status check 1  ", _parms.DutId);
                return true;
            }

            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.NoResponse);
            byte[] pageData;
            SdStatus status = _api.ReadPageWithFifo(out pageData, false);
            if (status.Fail)
            {
                Console.WriteLine("   DUT{0} - CMD8 - Unable to read eCSD ", _parms.DutId);
                return true;
            }

            // Throws if the page returned holds fewer than 512 bytes.
            Array.Copy(pageData, _EmmcEcsd.EcsdData, 512);

            if (GetStatus(4))
            {
                Console.WriteLine("   DUT{0} - Failed Status check 2  ", _parms.DutId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Logs the CMD13 status bytes and the decoded state without comparing them to anything;
        /// used once on the non-HS path after the bus switch.
        /// </summary>
        private void GetStatus()
        {
            // Get status.
            SdResponse rspStatus = _api.SendCommand(SdCommand.SendStatus, _parms.Rca, SdResponseType.R1);
            Int32 status = (rspStatus.ResponseData[1] >> 1) & 0xF;
            Console.WriteLine("   CMD13 Stat (31-0): {0:X} {1:X} {2:X} {3:X} - STATE: {4}",
                rspStatus.ResponseData[3],
                rspStatus.ResponseData[2],
                rspStatus.ResponseData[1],
                rspStatus.ResponseData[0], status);
        }

        /// <summary>
        /// Writes one ECSD byte with CMD6: 0x03000000 | address &lt;&lt; 16 | value &lt;&lt; 8, so
        /// address 185 with value 1 gives 0x03B90100.
        /// </summary>
        private bool WriteEcsdByte(Byte address, Byte value, Int32 retries = 4)
        {
            var counter = 0;
            bool timeout;
            SdResponse response;

            // Set Write Byte mode generally.
            UInt32 task = 0x03000000;
            task |= (UInt32)address << 16;
            task |= (UInt32)value << 8;
            // Repeats the switch up to retries times, at least once even when retries is 0 or
            // less, while the card reports a switch error or stays busy past BusyTimeoutMs.
            do
            {
                response = _api.SendCommand(SdCommand.SwitchFunc, task, SdResponseType.R1b);
                timeout = _api.WaitForCardNotBusy(_parms.BusyTimeoutMs);
                counter++;
            } while ((((response?.ResponseData?[0] & 0x80) != 0) || timeout) && counter < retries);

            // The result is false when the last attempt still timed out or reported a switch error.
            if (((response?.ResponseData?[0] & 0x80) != 0) || timeout)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets ECSD byte 185 to 1 first, then byte 183 for the bus width, then byte 185 to its
        /// final timing value; any failed write throws CantSetState. Width and mode are taken from
        /// _api, which Run set from _parms just before.
        /// </summary>
        private void SetHighSpeedMode()
        {
            if (!WriteEcsdByte(185, 1))
            {
                throw new ViperException(ErrorCodes.CantSetState, $"DUT{_parms.DutId}: Failed to transition to high speed mode.");
            }

            if (_api.DataWidth == SdDataWidth.Width4Bit)
            {
                if (_api.DataMode == SdDataMode.Hs400)
                {
                    throw new ViperException(ErrorCodes.NotSupported, $"DUT{_parms.DutId}: HS400 mode requires 8-bit bus");
                }
                if (!WriteEcsdByte(183, 1))
                {
                    throw new ViperException(ErrorCodes.CantSetState, $"DUT{_parms.DutId}: Failed to transition to 4-bit bus");
                }
            }
            else
            {
                // 8-bit width is value 2; HS400 ORs in 4, giving 6, as SetBusMode does with
                // 0x0400.
                byte busMode = 2;
                if (_api.DataMode == SdDataMode.Hs400)
                {
                    busMode |= 4;
                }
                if (!WriteEcsdByte(183, busMode))
                {
                    throw new ViperException(ErrorCodes.CantSetState, $"DUT{_parms.DutId}: Failed to transition to 8-bit bus");
                }
            }

            // Configure for HS400 if required.
            if (_api.DataMode == SdDataMode.Hs400)
            {
                if (!WriteEcsdByte(185, 3))
                {
                    throw new ViperException(ErrorCodes.CantSetState, $"DUT{_parms.DutId}: Failed to transition to HS400 mode");
                }
            }
            else
            {
                // Non-HS400 timing is 2 with _parms.InterfaceDriveStrength ORed in, so the drive
                // strength bits land in the same ECSD byte.
                if (!WriteEcsdByte(185, (byte)(2 | _parms.InterfaceDriveStrength)))
                {
                    throw new ViperException(ErrorCodes.CantSetState, $"DUT{_parms.DutId}: Failed to transition to HS200 mode");
                }
            }
        }

        /// <summary>
        /// Remainder that is never negative: -3 mod 64 gives -3 in C#, corrected to 61.
        /// </summary>
        private static int EuclideanModN(int a, int n)
        {
            int mod = a % n;
            return mod >= 0 ? mod : mod + n;
        }
        /// <summary>
        /// Circular distance on a ring of n taps: taps 2 and 62 are min(4, 60) = 4 apart.
        /// </summary>
        private static int DistanceModN(int a, int b, int n = 64) =>
            Math.Min(EuclideanModN(a - b, n), EuclideanModN(b - a, n));
        /// <summary>
        /// Returns the tap in 0..63 whose circular distance to the nearest failing tap is largest.
        /// Ties keep the lowest tap. An empty list returns 0. For example, failing taps {0, 1} give
        /// 32 (31 from tap 1, tied with 33).
        /// </summary>
        internal static int MaxDistanceFromBadIndices(IEnumerable<int> badIndices)
        {
            // The strict greater-than below means a later tap with an equal distance never
            // replaces an earlier one.
            int maxDist = int.MinValue, maxDistIdx = -1;
            
            foreach (var testIdx in Enumerable.Range(0, 64))
            {
                int distFromSamples = int.MaxValue;
                foreach (var badIdx in badIndices)
                {
                    distFromSamples = Math.Min(distFromSamples, DistanceModN(testIdx, badIdx));
                }

                if (distFromSamples > maxDist)
                {
                    maxDist = distFromSamples;
                    maxDistIdx = testIdx;
                }
            }
            return maxDistIdx;
        }
        /// <summary>
        /// Sweeps all 64 sampling taps, records for each of the eight data lanes which taps
        /// returned wrong bits, picks the tap farthest from failures per lane, pulls lanes that
        /// straddle the tap ring onto one side, then programs each lane and a final averaged value.
        /// </summary>
        private void TuneDataHs200()
        {
            var badIndices = new List<int>[]
            {
                new List<int>(), new List<int>(), new List<int>(), new List<int>(),
                new List<int>(), new List<int>(), new List<int>(), new List<int>()
            };

            for (int ix = 0; ix < 64; ix++)
            {
                // A tap index 0 to 63 is sent as a 5-bit value at bit 10 plus bit 17 for the upper
                // half. For example, tap 40 gives (8 << 10) | 0x1FF | 0x20000 = 0x221FF; the low
                // nine bits are set on every sweep step.
                int val = (ix < 32) ? ix : ix - 32;
                var upperHalf = ix > 31;

                uint tuningValue = (uint)((val << 10) | (256 | 128 | 64 | 32 | 16 | 8 | 4 | 2 | 1));
                if (upperHalf)
                {
                    tuningValue |= (1 << 17);
                }
                _api.SetTuningValue(tuningValue);
                _api.SendCommand(EmmcCommand.SendTuningBlock, 0x00, SdResponseType.R1);

                byte[] data = new byte[512];
                // Only the first 128 of the bytes read are compared, matching the length of
                // TuningBlock.
                _api.ReadPageWithFifoNoCrc(out data, false, 0x200);
                for (int byteIndex = 0; byteIndex < 128; byteIndex++)
                {
                    for (int lane = 0; lane < 8; lane++)
                    {
                        // Bit `lane` of every byte belongs to data lane `lane`. Each failing tap is
                        // recorded at most once per lane.
                        if (((data[byteIndex] & (1 << lane)) != (TuningBlock[byteIndex] & (1 << lane))) && !badIndices[lane].Contains(ix))
                        {
                            badIndices[lane].Add(ix);
                        }
                    }
                }
            }

            // Classifies each lane's chosen tap: below 16 or above 48 are the two ends of the
            // ring, and 31 or below versus 32 or above are the two halves.
            int[] tuningVal = new int[8];
            int TuningLowZero = 0;
            int TuningHighZero = 0;
            int TuningLowOnes = 0;
            int TuningHighOnes = 0;
            for (int ix = 0; ix < 8; ix++)
            {
                tuningVal[ix] = MaxDistanceFromBadIndices(badIndices[ix]);

                if (tuningVal[ix] < 16)
                {
                    TuningLowZero++;
                }
                if (tuningVal[ix] > 48)
                {
                    TuningHighZero++;
                }
                if (tuningVal[ix] <= 31)
                {
                    TuningLowOnes++;
                }
                if (tuningVal[ix] >= 32)
                {
                    TuningHighOnes++;
                }
            }

            // Handle mixed mode.
            if (TuningLowZero != 0 && TuningHighZero != 0)
            {
                int goToTuningVal = 0;
                if (TuningHighZero > TuningLowZero)
                {
                    goToTuningVal = 63;
                }

                Console.WriteLine($"DUT{_parms.DutId}: Mixed Mode found -  set to Value: {goToTuningVal}");

                for (int ix = 0; ix < 8; ix++)
                {
                    // All lanes below 32 move to 63, not only those under 16, and lanes above 32
                    // move to 0; a lane at exactly 32 is left as it is. For example, taps {2, 5,
                    // 60, 61, 62, 62, 63, 61} give two low and six high, so 2 and 5 become 63.
                    if (tuningVal[ix] < 32)
                    {
                        if (goToTuningVal > 32)
                        {
                            tuningVal[ix] = goToTuningVal;
                        }
                    }
                    if (tuningVal[ix] > 32)
                    {
                        if (goToTuningVal < 32)
                        {
                            tuningVal[ix] = goToTuningVal;
                        }
                    }
                }
            }
            else if (TuningLowOnes != 0 && TuningHighOnes != 0)
            {
                int goToTuningVal = 31;
                if (TuningHighOnes > TuningLowOnes)
                {
                    goToTuningVal = 32;
                }

                Console.WriteLine($"DUT{_parms.DutId}: Mixed Mid Mode found -  set to Value: {goToTuningVal}");

                for (int ix = 0; ix < 8; ix++)
                {
                    if ((tuningVal[ix] <= 31) && (goToTuningVal == 32))
                    {
                        tuningVal[ix] = goToTuningVal;
                    }
                    if ((tuningVal[ix] >= 32) && (goToTuningVal == 31))
                    {
                        tuningVal[ix] = goToTuningVal;
                    }
                }
            }

            // Programs one lane at a time: its tap at bit 10, bit 17 for the upper half, and only
            // that lane's bit set. Lane 3 at tap 45 gives (13 << 10) | 0x8 | 0x20000 = 0x23408.
            for (int lane = 0; lane < 8; lane++)
            {
                int val = tuningVal[lane];
                var tuningValue = (uint)0;
                if (val > 31)
                {
                    val -= 32;
                    tuningValue = 1 << 17;
                }
                tuningValue |= (uint)((val << 10) | 1 << lane);
                _api.SetTuningValue(tuningValue);
            }

            // Integer average of the eight lane taps, programmed with bit 8 set and no lane bits.
            // A sum of 300 gives 37, which is sent as (5 << 10) | 0x100 | 0x20000 = 0x21500.
            int finalTuningVal = tuningVal.Sum() / 8;
            {
                var tuningValue = (uint)0;
                if (finalTuningVal > 31)
                {
                    finalTuningVal -= 32;
                    tuningValue = 1 << 17;
                }
                tuningValue |= (uint)((finalTuningVal << 10) | (256));
                _api.SetTuningValue(tuningValue);
            }
        }

        /// <summary>
        /// Starts one multi-block read, then for each of the 64 taps reads a page; a tap is bad
        /// when the read throws or when bit 19 of GetTuningValues is set. A single tap for all
        /// lanes is chosen and programmed, then CMD12 ends the transfer.
        /// </summary>
        private void TuneDataHs400()
        {
            var badIndices = new List<int>();
            _api.SendCommand(EmmcCommand.ReadMultiBlock, 0, SdResponseType.R1);
            for (int ix = 0; ix < 64; ix++)
            {
                var val = (ix < 32) ? ix : ix - 32;
                var upperHalf = ix > 31;
                // set the lanes to monitor for each iteration
                uint tuningValue = (uint)((val << 10) | (128 | 64 | 32 | 16 | 8 | 4 | 2 | 1 | (1 << 9)));
                if (upperHalf)
                {
                    tuningValue |= (1 << 17);
                }
                _api.SetTuningValue(tuningValue);
                try
                {
                    // if the data is not what we expect
                    _api.ReadPageWithFifo(out _, false);
                }
                catch (Exception)
                {
                    if (!badIndices.Contains(ix))
                    {
                        badIndices.Add(ix);
                    }
                    // A failed read skips the tuning-value check for that tap.
                    continue;
                }
                //if the data is as expected; but the marker bit was found (this bit is used for byte alignment)
                if (((_api.GetTuningValues() & (1 << 19)) != 0) && !badIndices.Contains(ix))
                {
                    badIndices.Add(ix);
                }
            }

            int maxDistFromBadIndex = MaxDistanceFromBadIndices(badIndices);

            uint goToTuningValue = 0;
            if (maxDistFromBadIndex > 31)
            {
                maxDistFromBadIndex -= 32;
                goToTuningValue = 1 << 17;
            }
            goToTuningValue |= (uint)((maxDistFromBadIndex << 10) | (256 | 128 | 64 | 32 | 16 | 8 | 4 | 2 | 1 | (1 << 9)));
            _api.SetTuningValue(goToTuningValue);
            _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.R1);
        }

        /// <summary>
        /// The remaining interface members do no work and return false or null.
        /// </summary>
        public Boolean Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual Boolean Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
