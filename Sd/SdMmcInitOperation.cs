/*
 * Identifies the card in the slot as SD or MMC and brings it into the transfer state with the
 * configured bus width and clock. Run resets the card and records SD 2.0 support without failing.
 * It then tries ACMD41 up to twice: InitalizeCard returns true only when its deadline passes with
 * no usable reply, which sends Run down the MMC path (CMD1, CMD2, host-chosen RCA, CMD7).
 * Otherwise the SD path runs: CMD2, card-published RCA, CMD7, optional CMD16, ACMD6 and CMD6.
 * Results land in the shared SdParameters: Sd20, SdHc, Ocr, Cid, Csd, Rca and IsSdCard. The only
 * explicit throw is the CMD1 timeout in InitMmc.
 */
using System;
using DataIO.Logger;
using System.Collections.ObjectModel;
using System.Threading;
using SdPhy;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;

namespace Sd
{
    [Serializable]
    public class SdMmcInitOperation : IRun
    {
        private readonly SdParameters _parameters;
        private readonly ISdApi _api;
        private readonly byte[] _buffer;

        /// <summary>
        /// One logger is shared by every instance; CMD13 status and the detected card type go to
        /// it, while command replies go to the console.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// When true, InitalizeCard cannot detect success and always waits out its deadline, and
        /// InitMmc can leave its loop only by throwing.
        /// </summary>
        public bool FpgaBit31Issue { get; set; }

        public SdMmcInitOperation(ISdApi api, SdParameters parameters)
        {
            _parameters = parameters;
            _api = api;
            FpgaBit31Issue = false;
            _buffer = new byte[4096];
        }

        public void Run()
        {
            // Identification runs at 250 kHz, and PIO mode is set before any data-line read such
            // as the CMD6 status block.
            _api.ClockSpeed = SdClock._250KHz;

            _api.DataMode = SdDataMode.PIO;

            // Forcing SdHc true makes the first ACMD41 ask for high capacity with 0x50FC0000; a
            // timed-out attempt clears it, so the retry asks with 0x00FC0000.
            _parameters.SdHc = true;

            Thread.Sleep(1);
            _api.SendCommand(SdCommand.CMD0GoIdle, SdResponseType.NoResponseShort);
            // Unlike SdInitOperation, a CMD8 timeout or a bad echo here only clears Sd20; Run
            // continues either way.
            CheckSd20Support(); 
            // To determine whether a card is an SD Card, an MMC Card or an IO Card,SD host sends ACMD41 first. 
            // If the response of ACMD41 (R3) from the card is valid, SD host determines the card is an SD Card.

            bool isMmc = InitalizeCard();
            // Trace: the first call times out, sets SdHc false and returns true; the second call
            // then uses 0x00FC0000, and only if it also times out is the card treated as MMC. Each
            // call can take InitTimeoutMs plus its 100 ms pauses.
            if (isMmc)  // try initialize command once more
                isMmc = InitalizeCard();

            if (isMmc)
            {
                // Two CMD0 resets, the second with an explicit 0 argument and a Short48 response
                // type, put the card back in idle after the failed ACMD41 attempts and before
                // CMD1.
                _api.SendCommand(SdCommand.CMD0GoIdle, SdResponseType.NoResponseShort);
                _api.SendCommand(SdCommand.CMD0GoIdle, 0, SdResponseType.Short48);
                InitMmc();
                GetCid();
                // On this path the host chooses the RCA; SetRca stores 0x5A0000 as given, so the
                // address already sits in bits 31-16 where the CMD7 and CMD13 arguments need it.
                SetRca(0x5A0000);
                SdResponse statusresp = _api.SendCommand(SdCommand.SendStatus, _parameters.Rca, SdResponseType.Short48);
                Logger.Info(@"  CMD13 - Arg: {0:X8} - Status (31-0): {1:X8}, State: {2}  ", _parameters.Rca, _parameters.GetErrorCodeValue(statusresp), _parameters.GetCurrentStateString(statusresp));
                // After selection the MMC path uses one data line and MmcClockSpeed; the SD
                // settings DataWidth and ClockSpeed are not applied here.
                SelectCard();
                _api.DataWidth = SdDataWidth.One;
                _api.ClockSpeed = _parameters.MmcClockSpeed;
                _parameters.IsSdCard = false;
                // The second CMD13 logs the card state after selection and after the clock change.
                statusresp = _api.SendCommand(SdCommand.SendStatus, _parameters.Rca, SdResponseType.Short48);
                Logger.Info(@"  CMD13 - Arg: {0:X8} - Status (31-0): {1:X8}, State: {2}  ", _parameters.Rca, _parameters.GetErrorCodeValue(statusresp), _parameters.GetCurrentStateString(statusresp));
            }
            else
            {
                // CMD2 must come before CMD3, and here the card chooses its own RCA, which GetRca
                // reads from the CMD3 reply.
                GetCid();
                GetRca();
                SelectCard();
                // Only standard-capacity cards get CMD16 with 512 bytes; high-capacity cards use a
                // fixed 512-byte block.
                if (_parameters.SdHc == false)
                    SetBlockLength();
                // The card is switched with ACMD6 first and the host width second, so both sides
                // change to four lines in that order.
                if (_parameters.DataWidth == SdDataWidth.Four)
                {
                    ChangeTo4BitBus();
                    _api.DataWidth = SdDataWidth.Four;
                }
                // Only Check for UHS (The only we would have to switch modes)
                if (_parameters.ClockSpeed == SdClock._100MHz)
                {
                    HighSpeedMode();
                }
                // The host changes clock and width only after the card has been told to, so both
                // sides end up matching; the width follows at once, since the CMD6 status block
                // comes on the card's data lines.
                _api.ClockSpeed = _parameters.ClockSpeed;
                _api.DataWidth = _parameters.DataWidth;
                _parameters.IsSdCard = true;
            }

            // On the SD path SdHc holds the CCS result of the last InitalizeCard, not the value
            // forced at the start of Run.
            if (_parameters.IsSdCard)
            {
                if (_parameters.SdHc)
                    Logger.Info("--> SD (HS-type) Card found");
                else
                    Logger.Info("--> SD (non-HS) Card found");
            }
            else
                Logger.Info("--> MMC Card found");
        }

        /// <summary>
        /// Here AppCmd carries the RCA as its argument, unlike the ACMD41 prefix sent before any
        /// RCA exists; argument 0x2 selects four data lines.
        /// </summary>
        private void ChangeTo4BitBus()
        {
            _api.SendCommand(SdCommand.AppCmd, _parameters.Rca, SdResponseType.Short48);
            _api.SendCommand(SdAppCommand.SetBusWidth, 0x2, SdResponseType.Short48);
        }

        private void HighSpeedMode()
        {
            // Mode set, access mode is 001 (high speed)
            _api.SendCommand(SdCommand.SwitchFunc, 0x80FFFFF1, SdResponseType.Short48);

            // CMD6 answers with a status block on the data lines; it is read here as 512 bytes
            // without a CRC check and discarded.
            _api.ReadPageWithFifoNoCrc(out _, false, 512);
        }

        /// <summary>
        /// CMD7 uses a busy response, and the wait is bounded by BusyTimeoutMs before later
        /// commands are sent.
        /// </summary>
        private void SelectCard()
        {
            // MMC_SELECT_CARD
            _api.SendCommand(SdCommand.SelectCard, _parameters.Rca, SdResponseType.Short48Busy);
            _api.WaitForCardNotBusy(_parameters.BusyTimeoutMs);
        }

        private void CommandOne()
        {
            SdResponse response = _api.SendCommand(SdCommand.CMD2SendCid, _parameters.Rca, SdResponseType.Long136);
            _parameters.Cid = response.ResponseData;
            Console.WriteLine("   DUT{0} - CMD2  CID (127-0): {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2} {16:X2}",
                _parameters.DutId,
                response.ResponseData[15],
                response.ResponseData[14],
                response.ResponseData[13],
                response.ResponseData[12],
                response.ResponseData[11],
                response.ResponseData[10],
                response.ResponseData[9],
                response.ResponseData[8],
                response.ResponseData[7],
                response.ResponseData[6],
                response.ResponseData[5],
                response.ResponseData[4],
                response.ResponseData[3],
                response.ResponseData[2],
                response.ResponseData[1],
                response.ResponseData[0]);
        }

        /// <summary>
        /// The 16-byte CID is stored as returned; index 15 holds bits 127-120, which is why the log
        /// prints it first.
        /// </summary>
        private void GetCid()
        {
            SdResponse response = _api.SendCommand(SdCommand.CMD2SendCid, _parameters.Rca, SdResponseType.Long136);
            _parameters.Cid = response.ResponseData;
            Console.WriteLine("   DUT{0} - CMD2  CID (127-0): {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2} {16:X2}",
                _parameters.DutId,
                response.ResponseData[15],
                response.ResponseData[14],
                response.ResponseData[13],
                response.ResponseData[12],
                response.ResponseData[11],
                response.ResponseData[10],
                response.ResponseData[9],
                response.ResponseData[8],
                response.ResponseData[7],
                response.ResponseData[6],
                response.ResponseData[5],
                response.ResponseData[4],
                response.ResponseData[3],
                response.ResponseData[2],
                response.ResponseData[1],
                response.ResponseData[0]);
        }

        private void GetCsd()
        {
            SdResponse response = _api.SendCommand(SdCommand.SendCsd, _parameters.Rca, SdResponseType.Long136);
            _parameters.Csd = response.ResponseData;
            Console.WriteLine("   DUT{0} - CMD9  CSD (127-0): {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2} {16:X2}",
                _parameters.DutId,
                response.ResponseData[15],
                response.ResponseData[14],
                response.ResponseData[13],
                response.ResponseData[12],
                response.ResponseData[11],
                response.ResponseData[10],
                response.ResponseData[9],
                response.ResponseData[8],
                response.ResponseData[7],
                response.ResponseData[6],
                response.ResponseData[5],
                response.ResponseData[4],
                response.ResponseData[3],
                response.ResponseData[2],
                response.ResponseData[1],
                response.ResponseData[0]);
        }

        /// <summary>
        /// Rca is updated before CMD9 because CMD9 addresses the card by the stored RCA; the CMD3
        /// status is logged but never checked.
        /// </summary>
        private void SetRca(uint rcaValue)
        {
            SdResponse response = _api.SendCommand(SdCommand.SendRca, rcaValue, SdResponseType.Normal6);
            Console.WriteLine("   DUT{0} - CMD3 RCA - Status (31-0): {1:X8}, State: {2} ", _parameters.DutId, _parameters.GetErrorCodeValue(response), _parameters.GetCurrentStateString(response));
            _parameters.Rca = rcaValue;

            SdResponse csdResponse = _api.SendCommand(SdCommand.SendCsd, _parameters.Rca, SdResponseType.Long136);
            _parameters.Csd = csdResponse.ResponseData;
            Console.WriteLine("   DUT{0} - CMD 9  CSD (127-0): {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2} {16:X2}",
                _parameters.DutId,
                csdResponse.ResponseData[15],
                csdResponse.ResponseData[14],
                csdResponse.ResponseData[13],
                csdResponse.ResponseData[12],
                csdResponse.ResponseData[11],
                csdResponse.ResponseData[10],
                csdResponse.ResponseData[9],
                csdResponse.ResponseData[8],
                csdResponse.ResponseData[7],
                csdResponse.ResponseData[6],
                csdResponse.ResponseData[5],
                csdResponse.ResponseData[4],
                csdResponse.ResponseData[3],
                csdResponse.ResponseData[2],
                csdResponse.ResponseData[1],
                csdResponse.ResponseData[0]);
        }

        /// <summary>
        /// With the default argument 0, CMD3 asks the card to publish its own RCA instead of
        /// assigning one.
        /// </summary>
        private void GetRca(uint rcaValue = 0)
        {
            SdResponse response = _api.SendCommand(SdCommand.SendRca, rcaValue, SdResponseType.Normal6);
            Console.WriteLine("   DUT{0} - CMD3 RCA (127-0): {1:X2} {2:X2} {3:X2} {4:X2}",
                _parameters.DutId,
                response.ResponseData[3],
                response.ResponseData[2],
                response.ResponseData[1],
                response.ResponseData[0]);
            // Bytes 3 and 2 form the RCA, which is shifted into bits 31-16 ready for use as a
            // command argument; for example 0x12 and 0x34 give 0x1234 << 16 = 0x12340000.
            _parameters.Rca = (uint)((response.ResponseData[2] + (response.ResponseData[3] << 8)) << 16);

            // CSD is read here, after the RCA is known and before CMD7 selects the card.
            SdResponse csdResponse = _api.SendCommand(SdCommand.SendCsd, _parameters.Rca, SdResponseType.Long136);
            _parameters.Csd = csdResponse.ResponseData;
            Console.WriteLine("   DUT{0} - CMD 9  CSD (127-0): {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2} {16:X2}",
                _parameters.DutId,
                csdResponse.ResponseData[15],
                csdResponse.ResponseData[14],
                csdResponse.ResponseData[13],
                csdResponse.ResponseData[12],
                csdResponse.ResponseData[11],
                csdResponse.ResponseData[10],
                csdResponse.ResponseData[9],
                csdResponse.ResponseData[8],
                csdResponse.ResponseData[7],
                csdResponse.ResponseData[6],
                csdResponse.ResponseData[5],
                csdResponse.ResponseData[4],
                csdResponse.ResponseData[3],
                csdResponse.ResponseData[2],
                csdResponse.ResponseData[1],
                csdResponse.ResponseData[0]);
        }

        /// <summary>
        /// The 512-byte length is fixed; the reply is only logged and never checked.
        /// </summary>
        private void SetBlockLength()
        {
            SdResponse response = _api.SendCommand(SdCommand.SetBlockLength, 512, SdResponseType.Short48);
            Console.WriteLine("   DUT{0} - CMD16 Set Block Length - Status (31-0): {1:X8}, State: {2} ", _parameters.DutId, _parameters.GetErrorCodeValue(response), _parameters.GetCurrentStateString(response));
        }

        private void GetScr()
        {
            // send status
            SdResponse response = _api.SendCommand(SdCommand.SendStatus, _parameters.Rca, SdResponseType.Short48);
            Logger.Info(@"  CMD13 - Arg: {0:X8} - Status (31-0): {1:X8} ", _parameters.Rca, _parameters.GetErrorCodeValue(response));

            _api.SendCommand(SdCommand.AppCmd, SdResponseType.Short48, true);
            // send app command
            _api.SendCommand(SdAppCommand.SendScr, 0, SdResponseType.Short48, true);

            // send status
            response = _api.SendCommand(SdCommand.SendStatus, _parameters.Rca, SdResponseType.Short48);
            Logger.Info(@"  CMD13 - Arg: {0:X8} - Status (31-0): {1:X8} ", _parameters.Rca, _parameters.GetErrorCodeValue(response));

            _api.ReadPageWithFifo(out byte[] scrData, false, false);
            _parameters.WriteBufferToLogFile("SCR Data: ", scrData, true);

            _api.SendCommand(SdCommand.StopTrans, _parameters.Rca, SdResponseType.Short48Busy);

            // send status
            response = _api.SendCommand(SdCommand.SendStatus, _parameters.Rca, SdResponseType.Short48);
            Logger.Info(@"  CMD13 - Arg: {0:X8} - Status (31-0): {1:X8} ", _parameters.Rca, _parameters.GetErrorCodeValue(response));

            // send status
            response = _api.SendCommand(SdCommand.SendStatus, _parameters.Rca, SdResponseType.Short48);
            Logger.Info(@"  CMD13 - Arg: {0:X8} - Status (31-0): {1:X8} ", _parameters.Rca, _parameters.GetErrorCodeValue(response));
        }

        /// <summary>
        /// The OCR argument stays the same on every attempt, and a 1 ms pause precedes each CMD1.
        /// </summary>
        private bool InitMmc()
        {
            uint ocr = 0xFF8000;

            // MMC card uses CMD1 SEND_OP_COND for voltage check and this command must be retried to complete the card initialization.
            DateTime timeout = DateTime.Now + TimeSpan.FromMilliseconds( _parameters.InitTimeoutMs);
            SdResponse response;
            int iterCounter = 0;
            bool timedOut = false;
            while (true)
            {
                Thread.Sleep(1);

                response = _api.SendCommand(SdCommand.CMD1SendOpCond, ocr, SdResponseType.Normal48, true);
                if (response.Status != SdResponseStatus.Timeout && response.ResponseData != null)
                {
                    if (!FpgaBit31Issue)
                    {
                        if ((response.ResponseData[3] & 0x80) != 0)
                        {
                            Console.WriteLine("   DUT{0} - PASS: OCR ( 31-0): {1:X2}-{2:X2}-{3:X2}-{4:X2} Cnt:{5}",
                                              _parameters.DutId,
                                              response.ResponseData[3],
                                              response.ResponseData[2],
                                              response.ResponseData[1],
                                              response.ResponseData[0],
                                              iterCounter);
                            // Array.Copy writes four bytes into the existing Ocr array, so Ocr
                            // must already hold at least four elements.
                            Array.Copy(response.ResponseData, _parameters.Ocr, 4);
                            break;
                        }
                    }
                }

                // The timeout fires one iteration after timedOut is set, so one more CMD1 is
                // always tried after the deadline.
                if (timedOut)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.InternalBistFailure,
                                                              String.Format(
                                                                  "DUT{0}: CMD1 - InitCard - Time out error.",
                                                                  _parameters.DutId));
                }

                // Both conditions are needed: time must be up and more than 30 tries made. Even
                // with a zero timeout, timedOut is first set on the 32nd pass and the throw comes
                // on the 33rd.
                if (DateTime.Now > timeout && iterCounter > 30)
                {
                    timedOut = true;
                }

                ++iterCounter;
            }

            // Every exit that does not throw returns false, and Run does not use the result.
            return false;
        }

        private bool InitalizeCard()
        {
            // Neither argument sets bit 24, so this path never asks the card for 1.8 V.
            uint ocrValue = 0x00FC0000;
            uint iterCounter = 0;

            if (_parameters.SdHc)
            {
                ocrValue = 0x50FC0000;
            }
            DateTime timeout = DateTime.Now + TimeSpan.FromMilliseconds(_parameters.InitTimeoutMs);
            SdResponse response;
            while (true)
            {
                ++iterCounter;

                _api.SendCommand(SdCommand.AppCmd, SdResponseType.Short48, true);
                response = _api.SendCommand(SdAppCommand.SendOpCond, ocrValue, SdResponseType.Normal48, true);
                // The 100 ms pause after every attempt bounds the retries; a 1000 ms timeout
                // allows about ten ACMD41 attempts.
                Thread.Sleep(100);
                if (response.Status != SdResponseStatus.Timeout && response.ResponseData != null)
                {
                    if (!FpgaBit31Issue)
                    {
                        if ((response.ResponseData[3] & 0x80) != 0)
                        {
                            Console.WriteLine("   DUT{0} - PASS: OCR ( 31-0): {1:X2}-{2:X2}-{3:X2}-{4:X2} Cnt:{5}",
                                              _parameters.DutId,
                                              response.ResponseData[3],
                                              response.ResponseData[2],
                                              response.ResponseData[1],
                                              response.ResponseData[0],
                                              iterCounter);
                            // The same precondition holds here: Ocr must already hold four or more
                            // elements.
                            Array.Copy(response.ResponseData, _parameters.Ocr, 4);
                            break;
                        }
                    }
                }


                if (DateTime.Now > timeout)
                {
                    // With FpgaBit31Issue set, success is never detected, so every call runs to
                    // the deadline and falls through to the CCS check, unless the last reply
                    // timed out.
                    if (FpgaBit31Issue && response.ResponseData != null)
                    {
                        // For FPGA we just continue on...
                        break;
                    }
                    // Clearing SdHc makes the retry use 0x00FC0000, and returning true tells Run
                    // the card did not answer as SD.
                    _parameters.SdHc = false;
                    return true;
                }
            }

            // Bit 30 decides SdHc both ways, so after a successful attempt SdHc reflects the
            // card's CCS bit rather than the request.
            if ((response.ResponseData[3] & 0x40) == 0x40)
            {
                Logger.Info("DUT{0} - InitalizeCard SdHcDeteced = true", _parameters.DutId);
                _parameters.SdHc = true;
            }
            else
            {
                Logger.Info("DUT{0} - InitalizeCard SdHcDeteced = FALSE", _parameters.DutId);
                _parameters.SdHc = false;
            }

            return false;
        }

        private void CheckSd20Support()
        {
            const uint cond = 0x1AA;

            SdResponse response = _api.SendCommand(SdCommand.SendIntCond, cond, SdResponseType.Normal7, true);

            // A timeout leaves the card as a possible SD 1.x or MMC device, so the result is
            // recorded instead of thrown.
            if (response.Status == SdResponseStatus.Timeout)
            {
                _parameters.Sd20 = false;
            }
            else
            {
                Console.WriteLine("   DUT{0} - SD20 check ( 31-0): {1:X}-{2:X}-{3:X}-{4:X}",
                                                          _parameters.DutId,
                                                          response.ResponseData[3],
                                                          response.ResponseData[2],
                                                          response.ResponseData[1],
                                                          response.ResponseData[0]);

                // The echo must carry 0xAA in byte 0 and 0x01 in byte 1; any mismatch also just
                // clears Sd20.
                if ((response.ResponseData.Length > 2) && (response.ResponseData[0] == 0xAA) && (response.ResponseData[1] == 0x01))
                {
                    _parameters.Sd20 = true;
                }
                else
                {
                    _parameters.Sd20 = false;
                }
            }
        }


        #region IOperation Implementation
        /// <summary>
        /// Validate always succeeds; the flags below are fixed, and Test, GetData, PutData, Get and
        /// Put have no effect beyond returning false or null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional => false;

        private bool _enabled = true;
        public bool Enabled { get => _enabled; set => _enabled = value; }

        public string Name => "Initialize";

        public bool ModifiesDevice => true;

        public bool RunSerial => true;

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
        #endregion
    }
}
