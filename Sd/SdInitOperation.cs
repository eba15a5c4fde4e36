/*
 * Brings an SD card from reset to the ready state and, when asked, starts the switch to 1.8 V
 * signalling. Run sets a 250 kHz clock and resets the card with CMD0. It then requires a valid
 * CMD8 echo in CheckSd20Support and polls ACMD41 in InitializeCard until the card reports power-up
 * done or the InitTimeoutMs deadline passes. The shared SdParameters object is both input (SdHc,
 * ClockSpeed, timeouts) and output (Sd20, Ocr, SdHc). A failed check throws a ViperException
 * carrying the DUT id, so the first failing step ends Run.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using SdPhy;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace Sd
{
    [Serializable]
    public class SdInitOperation : IRun
    {
        private readonly SdParameters _parameters;
        private readonly ISdApi _api;
        /// <summary>
        /// Selects the ACMD41 argument with bit 24 set (0x51FC0000 instead of 0x50FC0000); without
        /// it InitializeCard can never reach SwitchVoltage.
        /// </summary>
        private bool _useSdr;

        /// <summary>
        /// When true, InitializeCard never tests OCR bit 31 and instead accepts the last non-empty
        /// reply at the deadline; the constructor clears it, so it must be set after construction
        /// and before Run.
        /// </summary>
        public bool FpgaBit31Issue { get; set; }

        public SdInitOperation(ISdApi api, SdParameters parameters, bool useSdr = false)
        {
            _parameters = parameters;
            _api = api;
            FpgaBit31Issue = false;
            _useSdr = useSdr;
        }

        public void Run()
        {
            // Identification runs at 250 kHz; this class never raises the clock again.
            _api.ClockSpeed = SdClock._250KHz;
            Thread.Sleep(1);
            // CMD0 has no response, so an absent card is first noticed by the CMD8 timeout that
            // follows.
            _api.SendCommand(SdCommand.CMD0GoIdle, SdResponseType.NoResponseShort);
            // CMD8 must precede ACMD41; since CheckSd20Support throws unless the card echoes the
            // check pattern, ACMD41 only runs on cards that passed it.
            CheckSd20Support();
            InitializeCard();
        }

        private void InitializeCard()
        {
            // With SdHc false the top byte is zero, so bits 30 and 24 stay clear and the card is
            // asked for neither high capacity nor 1.8 V.
            uint ocrValue = 0x00FC0000;
            uint iterCounter = 0;

            if (_parameters.SdHc)
            {
                // Example: _useSdr true gives 0x51FC0000, and 0x51FC0000 & 0x01000000 is non-zero,
                // which later allows SwitchVoltage; with 0x50FC0000 that test yields 0 and the
                // voltage switch is skipped.
                ocrValue = (_useSdr ? (uint) 0x51FC0000 : 0x50FC0000);
                Console.WriteLine("   DUT{0} - OCR: {1:X8}", _parameters.DutId, ocrValue);
            }

            // The deadline is wall-clock time; there is no sleep in this loop, so the card is
            // polled as fast as SendCommand returns.
            DateTime timeout = DateTime.Now + TimeSpan.FromMilliseconds( _parameters.InitTimeoutMs);
            SdResponse response;
            while (true)
            {
                ++iterCounter;

                // The AppCmd prefix applies only to the next command, so it is resent before every
                // SendOpCond; its own reply is discarded.
                _api.SendCommand(SdCommand.AppCmd, SdResponseType.Short48, true);
                response = _api.SendCommand(SdAppCommand.SendOpCond, ocrValue, SdResponseType.Normal48, true);

                // A timed-out or empty reply simply loops again; only the deadline ends the
                // retries.
                if (response.Status != SdResponseStatus.Timeout && response.ResponseData != null)
                {
                    if (!FpgaBit31Issue)
                    {
                        // Byte 3 holds bits 31-24, as the log prints it first, so 0x80 there is
                        // OCR bit 31, the power-up-done flag; while it is clear the card is still
                        // busy and polling continues.
                        if ((response.ResponseData[3] & 0x80) != 0)
                        {
                            Console.WriteLine("   DUT{0} - ACMD41  OCR (31-0): {1:X}-{2:X}-{3:X}-{4:X} Cnt:{5:X}",
                                              _parameters.DutId,
                                              response.ResponseData[3],
                                              response.ResponseData[2],
                                              response.ResponseData[1],
                                              response.ResponseData[0],
                                              iterCounter);
                            // The response array itself is stored as the OCR, not copied element
                            // by element.
                            _parameters.Ocr = response.ResponseData;
                            break;
                        }
                    }
                }


                // With FpgaBit31Issue set the busy bit is never checked, so the loop always runs
                // to the deadline and goes on with the last response, unless that one timed out.
                if (DateTime.Now > timeout)
                {
                    if (FpgaBit31Issue && response.ResponseData != null)
                    {
                        // For FPGA we just continue on...
                        break;
                    }

                    // Without the FPGA flag, reaching the deadline always fails, even if the last
                    // reply was valid but still busy.
                    throw new ViperExceptions.ViperException(ErrorCodes.Timeout, $"DUT{_parameters.DutId}: ACMD41 - card timed out during initialize.");
                }
            }

            // ResponseData is non-null here because both ways out of the loop require it. 0x40 in
            // byte 3 is bit 30, the CCS flag; when set, SdHc becomes true even if it was not
            // requested.
            if ((response.ResponseData[3] & 0x40) == 0x40)
            {
                _parameters.SdHc = true;
                Console.WriteLine("   DUT{0} - Card is SDHC/SDXC", _parameters.DutId);

                //Start of the UHS Card / 1.8V Check
                if ((_parameters.ClockSpeed == SdClock._25MHz) || (_parameters.ClockSpeed == SdClock._50MHz))
                {
                    // Both sides must agree: bit 24 was requested (only with SdHc and _useSdr) and
                    // the card answered with bit 24 set, which is 0x01 in byte 3.
                    if (((ocrValue & 0x01000000) != 0) && ((response.ResponseData[3] & 0x01) == 0x01))
                    {
                        Console.WriteLine("   DUT{0} - Switching Voltage", _parameters.DutId);
                        SwitchVoltage();
                    }
                }
            }
            else if (_parameters.SdHc)
            {
                // A card without CCS is an error only when SdHc was requested; otherwise it stays
                // a standard-capacity card and nothing is changed.
                throw new ViperExceptions.ViperException(ErrorCodes.Checksum, $"DUT{_parameters.DutId}: ACMD41 - card isn't SDHC/SDXC.");
            }
        }

        private void SwitchVoltage()
        {
            Console.WriteLine("   DUT{0} - Sending CMD11", _parameters.DutId);

            SdResponse response = _api.SendCommand(SdCommand.VoltSwitch, SdResponseType.Short48, false);

            // Only a timeout is tested here; a reply with any other status goes on to the
            // status-bit check.
            if (response.Status == SdResponseStatus.Timeout)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.Timeout, $"DUT{_parameters.DutId}: CMD11 - card timed out during voltage switch.");
            }

            // Byte 1 carries card status bits 15-8, so 0x01 there is bit 8, which the message
            // names ready for data.
            if ((response.ResponseData[1] & 0x01) != 0x01)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.Checksum, $"DUT{_parameters.DutId}: CMD11 - Not ready for data after response.");
            }

            // After CMD11 each of these five pins must read low; the first one reading high aborts
            // the sequence.
            string[] pinNames = {"EX9", "EX10", "EX11", "EX12", "EX17"};
            foreach (string item in pinNames)
            {
                if (_api.ReadPin(item))
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.CheckFailed, $"DUT{_parameters.DutId}: Voltage Switch Sequence - Step #3 failed (CMD/DATA pins not low).");
                }
            }

            // StopClock is reached only after CMD11 answered with the ready bit and all five pins
            // read low.
            _api.StopClock();
        }

        private void CheckSd20Support()
        {
            // Argument 0x1AA puts 0x1 in bits 11-8 and the check pattern 0xAA in bits 7-0; a
            // compliant card echoes both.
            const uint cond = 0x1AA;

            SdResponse response = _api.SendCommand(SdCommand.SendIntCond, cond, SdResponseType.Normal7, true);
            if (response.Status == SdResponseStatus.Timeout)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.Timeout, $"DUT{_parameters.DutId}: CMD8 - card timed out during check for SD 2.0 support.");
            }

            Console.WriteLine("   DUT{0} - Voltage check (31-0): {1:X}-{2:X}-{3:X}-{4:X}",
                                                              _parameters.DutId,
                                                              response.ResponseData[3],
                                                              response.ResponseData[2],
                                                              response.ResponseData[1],
                                                              response.ResponseData[0]);
            // Byte 0 must echo 0xAA and byte 1 must be 0x01; any other reply throws instead of
            // falling back, unlike the tolerant check in SdMmcInitOperation.
            if ((response.ResponseData.Length > 2) && (response.ResponseData[0] == 0xAA) && (response.ResponseData[1] == 0x01))
            {
                _parameters.Sd20 = true;
            }
            else
            {
                throw new ViperExceptions.ViperException(ErrorCodes.Checksum, $"DUT{_parameters.DutId}: CMD8 - check for SD 2.0 support failed (31-0): {response.ResponseData[3]:X}-{response.ResponseData[2]:X}-{response.ResponseData[1]:X}-{response.ResponseData[0]:X}");
            }
        }

        #region IOperation Implementation
        /// <summary>
        /// Validate accepts any configuration and leaves the error collection untouched.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        /// <summary>
        /// These flags are fixed: the step is never optional, reports that it modifies the device
        /// and asks to run serially.
        /// </summary>
        public bool Optional => false;

        private bool _enabled = true;
        public bool Enabled { get => _enabled; set => _enabled = value; }

        public string Name => "Initialize - Signaling Voltage Switch";

        public bool ModifiesDevice => true;

        public bool RunSerial => true;

        /// <summary>
        /// Test always reports false, and the four data and message members below always return
        /// null.
        /// </summary>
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
