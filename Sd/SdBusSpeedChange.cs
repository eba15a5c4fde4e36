using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace Sd
{
    /// <summary>
    /// Reads CID, RCA and CSD, selects the card, sets a 4-bit bus and sends the CMD6 speed switch.
    /// Only after that does it move the host to the configured clock, mode and width. Data tuning
    /// runs only at 200 MHz.
    /// </summary>
    [Serializable]
    public class SdBusSpeedChange : IRun, IOperation
    {
        private readonly SdParameters _parameters;
        private readonly ISdApi _api;
        private bool _enabled = true;

        public SdBusSpeedChange(ISdApi api, SdParameters parameters)
        {
            _parameters = parameters;
            _api = api;
        }

        /// <summary>
        /// Run
        /// </summary>
        public void Run()
        {
            //Initialize the Device

            //Get CID
            GetCid();

            //GetRCA
            GetRca();

            //CMD7 - Put Into Transfer Mode
            SelectCard();

            //Switch to 4-bit bus
            ChangeTo4BitBus();

            //CMD6 Spped Mode
            SwitchFunctionCmd(); //set the speed mode

            //Change Operation Modes
            _api.ClockSpeed = _parameters.ClockSpeed;
            _api.DataMode = _parameters.DataMode;
            _api.DataWidth = _parameters.DataWidth;
            _api.SimulateData = _parameters.Simulate;

            //tuning operation
            if (_parameters.ClockSpeed == SdClock.Clock200MHz)
            {
                // Tuning must run after the host is already at 200 MHz, because the taps are
                // judged at that clock. TuneDataSdr200 asserts that the host is in SDR mode.
                TuneDataSdr200();
                // The read-back is only logged.
                Console.WriteLine(@"Tuning Value: {0:X8}", this._api.GetTuningValues());
            }
        }

        /// <summary>
        /// Get the cid from the device
        /// </summary>
        private void GetCid()
        {
            // The log reads indices 0-15, so ResponseData must hold at least 16 bytes. Byte 15 is
            // printed first, as bits 127-120.
            SdResponse resp = _api.SendCommand(SdCommand.CMD2SendCid, _parameters.Rca, SdResponseType.LongResponse, false);
            _parameters.Cid = resp.ResponseData;

            Console.WriteLine(@"   DUT{0} - CMD2  CID (127-0): {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2} {16:X2}",
                _parameters.DutId, resp.ResponseData[15], resp.ResponseData[14], resp.ResponseData[13], resp.ResponseData[12], resp.ResponseData[11], resp.ResponseData[10], resp.ResponseData[9], resp.ResponseData[8], resp.ResponseData[7], resp.ResponseData[6], resp.ResponseData[5], resp.ResponseData[4], resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
        }

        /// <summary>
        /// This Sends CMD3 For relative Card Address. and CMD9 for the CSD
        /// </summary>
        private void GetRca()
        {
            SdResponse resp;

            //Get the RCA, keep it in the Parameters for the card
            resp = _api.SendCommand(SdCommand.SendRca, SdResponseType.R6);
            Console.WriteLine(@"   DUT{0} - CMD3  RCA (127-0): {1:X2} {2:X2} {3:X2} {4:X2}", _parameters.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);

            // Same packing as the argument: bytes [3]=0x00 and [2]=0x01 give Rca 0x00010000.
            this._parameters.Rca = resp.ResponseData[2] + ((uint)resp.ResponseData[3] << 8);
            this._parameters.Rca <<= 16;
            Console.WriteLine(@"   DUT{0} - CMD3  RCA 0x{1:X8}", this._parameters.DutId, this._parameters.Rca);

            //CMD9 - Read the CSD
            resp = this._api.SendCommand(SdCommand.SendCsd, this._parameters.Rca, SdResponseType.LongResponse);
            // CMD9 uses the Rca just set, so it has to follow CMD3.
            this._parameters.Csd = resp.ResponseData;

            Console.WriteLine(@"   DUT{0} - CMD9  CSD (127-0): {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2} {16:X2}",
                _parameters.DutId, resp.ResponseData[15], resp.ResponseData[14], resp.ResponseData[13], resp.ResponseData[12], resp.ResponseData[11], resp.ResponseData[10], resp.ResponseData[9], resp.ResponseData[8], resp.ResponseData[7], resp.ResponseData[6], resp.ResponseData[5], resp.ResponseData[4], resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);

        }

        /// <summary>
        /// Select the Device. CMD7
        /// </summary>
        private void SelectCard()
        {
            //Select the card. This puts the card into Transfer State. This step MUST be performed.
            SdResponse resp = this._api.SendCommand(SdCommand.SelectCard, _parameters.Rca,
                SdResponseType.R1b);
            this._api.WaitForCardNotBusy(_parameters.BusyTimeoutMs);

            // The timeout is checked only after the busy wait has returned. It is raised as a
            // CommunicationsError.
            if (resp.Status == SdResponseStatus.Timeout)
            {
                //errorcode mapping
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.CommunicationsError, $"DUT{_parameters.DutId}: CMD7 - card timed out during card selection.");
            }
        }

        /// <summary>
        /// Locked cards are not supported
        /// </summary>
        private void UnlockCard()
        {
            throw new Exception("Card is locked");
        }

        /// <summary>
        /// ACMD6 counts as an app command only when it directly follows CMD55 carrying this card's
        /// RCA. An argument of 2 selects the 4-bit width.
        /// </summary>
        private void ChangeTo4BitBus()
        {
            //CMD55 - Execute App Command
            _api.SendCommand(SdCommand.AppCmd, _parameters.Rca, SdResponseType.ShortResponse);

            //ACMD6
            _api.SendCommand(SdAppCommand.SetBusWidth, 2U, SdResponseType.ShortResponse);
        }


        /// <summary>
        /// CMD6 - Two modes, one to check if a function is supported, and another to switch to that function
        /// </summary>
        private void SwitchFunctionCmd()
        {
            //64 bytes are returned when the switch function command is executed - 512 bytes total
            var switchStatusArg = 0U;
            var switchFuncArg = 0U;
                
            // Bit 31 set means switch rather than check. Each 0xF nibble leaves that function
            // group unchanged, and the lowest nibble picks the mode. SDR at 50, 100 or 200 MHz
            // maps to modes 1-3, and DDR only at 50 MHz maps to mode 4. Any other pairing leaves
            // the argument at 0, and no CMD6 is sent.
            if (_parameters.DataMode == SdDataMode.SDR)
            {
                switch (_parameters.ClockSpeed)
                {
                    case SdClock.Clock50MHz:
                        switchFuncArg = 0x80FFFFF1; //switch function to high speed mode
                        break;
                    case SdClock.Clock100MHz:
                        switchFuncArg = 0x80FFFFF2;//switch function to sdr 100 mode
                        break;
                    case SdClock.Clock200MHz:
                        switchFuncArg = 0x80FFFFF3; //switch function to sdr200 mode
                        break;
                }
            }
            else if (_parameters.ClockSpeed == SdClock.Clock50MHz)
            {
                switchFuncArg = 0x80FFFFF4; //switch function to ddr50 mode
            }

            //No supported mode was detected, so stop
            if (switchFuncArg == 0)
                return;

            //This just checks that the speed is supported.

            //Check status before
            if (switchStatusArg != 0U)
            {
                _api.SendCommand(SdCommand.SwitchFunc, switchStatusArg, SdResponseType.ShortResponse);
                _api.ReadPageWithFifoNoCrc(out _, false, 512);
            }

            //explicilty switch the function to the target speed
            _api.SendCommand(SdCommand.SwitchFunc, switchFuncArg, SdResponseType.ShortResponse);

            // CMD6 returns a status block on the data lines. It is read here and discarded.
            _api.ReadPageWithFifoNoCrc(out _, false, 512);
        }

        /// <summary>
        /// This function is used for testing the tuning values of DUTs to determine the optimal tuning
        /// setting for each individual bit. Sending a CMD19 triggers the DUT to latch DQ[0-7] to look like
        /// the tuning block, after which the tuning value is changed one-by-one to find optimal signal integrity
        /// </summary>
        private void TuneDataSdr200()
        {
            uint tuneVal;
            Debug.Assert(_api.DataMode == SdDataMode.SDR);
            //indices of the "bad" (resulting in a failed read of the correct data) test values
            List<int>[] badTunings = { new List<int>(), new List<int>(), new List<int>(), new List<int>(), new List<int>(),
                                                new List<int>(), new List<int>(), new List<int>() };

            // Only the first 64 of the 512 bytes read are compared with TuningBlock. Bit k of each
            // byte counts toward badTunings[k].
            byte[] tuningData = new byte[512];
            //We send 64 CMD19's with different tuning settings. We keep track of what tuning settings fail, and then pick the optimal setting
            for (int i = 0; i < 64; ++i)
            {
                // Sweep index i is the effective tap 0-63. Taps 32-63 are set with bit 17 and i-32
                // in the tap field. The low byte 0xFF applies the setting to all eight data bits.
                // For example, i=37 gives 5 << 10 | 0xFF | 1 << 17 = 0x214FF.
                var tap = i < 32 ? i : (i - 32);
                var upperTaps = (i > 31);
                tuneVal = (uint)((tap) << 10 | (1 << 8) - 1);

                //Set Bit Tuning for each bit
                if (upperTaps)
                    tuneVal |= 1 << 17;

                // The setting has to be applied before CMD19, so that the block read back reflects
                // it.
                _api.SetTuningValue(tuneVal);
                _api.SendCommand(SdCommand.SendTuningBlock, SdResponseType.ShortResponse);
                _api.ReadPageWithFifoNoCrc(out tuningData, false, 512);

                //Check each byte in the tuning result and add it to the BadTunings list if the result doesn't match
                for (int ctr = 0; ctr < 64; ++ctr)
                {
                    //For each bit set, set it either to 1 or the data
                    for (int bit = 0; bit < 8; ++bit)
                    {
                        //If there's a mismatch, set it
                        if ((tuningData[ctr] & (1 << bit)) != (TuningBlock[ctr] & (1 << bit)) &&
                            !badTunings[bit].Contains(i))
                        {
                            // Each setting is recorded at most once per bit.
                            badTunings[bit].Add(i);
                        }
                    }
                }
            }

            //We need to find the best tuning value for each individual bit in the tuning result. This is done by evaluating the
            //distance from each potential tuning setting and the closest "bad" setting. The setting that results in the largest distance
            //from a "bad" setting is chosen as the optimal setting as it minimizes any effect from tuning variance.

            //Print out bad tunings

            Console.WriteLine(@"Bad tuning values are: ");
            for (int i = 0; i < badTunings.Length; ++i)
            {
                Console.Write(@"Bit {0}: ", i);
                foreach (var v in badTunings[i])
                    Console.Write(@"{0}, ", v);
                Console.WriteLine();
            }

            var tuningResult = new int[8];
            var upper = 0;
            var lower = 0;

            for (var k = 0; k < 8; k++)
            {
                tuningResult[k] = MaxDistanceFromBadIndices(badTunings[k]);
                Console.WriteLine($"DUT{_parameters.DutId}:Setting bit {k} to effective tap {tuningResult[k]}");
                // "upper" counts taps below 16 and "lower" counts taps above 48.
                if (tuningResult[k] < 16)
                    upper++;
                if (tuningResult[k] > 48)
                    lower++;
            }

            // When bits sit at both ends, they are pulled to one end: 63 if more taps are above
            // 48, otherwise 0 (a tie also goes to 0). Only taps on the far side of 32 move, and a
            // tap of exactly 32 stays. For example, taps {5, 10, 20, 50, 55, 60} give 63, and 5,
            // 10 and 20 become 63.
            if (upper > 0 && lower > 0)
            {
                //Mixed Mode.  
                var tuningVal = 0;
                if (lower > upper)
                    tuningVal = 63;

                Console.WriteLine($"DUT{_parameters.DutId}: Mixed Mode found -  set to Value: {tuningVal}");

                //Set all values to tuningVal
                //if they are closer to the other region
                for (var k = 0; k < 8; k++)
                {
                    if (tuningResult[k] < 32 && tuningVal > 32)
                        tuningResult[k] = tuningVal;

                    if (tuningResult[k] > 32 && tuningVal < 32)
                        tuningResult[k] = tuningVal;
                }
            }

            //Finally - setup the tuning bits based on the Max Distances
            for (int bit = 0; bit < 8; ++bit)
            {
                var value = tuningResult[bit];
                Console.WriteLine($"DUT{_parameters.DutId}:Setting bit {bit} to effective tap {value}");

                // This time each call sets one data bit (1 << bit) rather than 0xFF. For example,
                // tap 45 on bit 3 gives 13 << 10 | 1 << 17 | 0x8 = 0x23408.
                tuneVal = 0;

                if (value > 31)
                {
                    value -= 32;
                    tuneVal = 1 << 17;
                }

                tuneVal |= (uint)((value) << 10) | (uint)1 << bit;
                _api.SetTuningValue(tuneVal);
            }

            //The command bit tap is the average of the 8 data bit taps.
            var avgTuning = tuningResult.Sum() / 8;

            // Integer division truncates, so a sum of 250 gives tap 31.
            Console.WriteLine($"DUT{_parameters.DutId}:Setting command bit to effective tap {avgTuning}");

            tuneVal = 0;

            if (avgTuning > 31)
            {
                avgTuning -= 32;
                tuneVal = 1 << 17;
            }

            // Bit 8 selects the command line, where bits 0-7 select data lines.
            tuneVal |= (uint)((avgTuning) << 10) | (uint)1 << 8;
            _api.SetTuningValue(tuneVal);
        }

        /// <summary>
        /// Modular Distance function
        /// </summary>
        /// <param name="a"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        static int EuclideanModN(int a, int n)
        {
            // C# % keeps the sign of a. Adding n maps the result into 0..n-1 for positive n, so -3
            // mod 64 gives 61.
            var result = a % n;
            return result < 0 ? result + n : result;
        }


        /// <summary>
        /// Modular Distance function
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        static int DistanceModN(int a, int b, int n = 64)
        {
            // This is the shorter way around a ring of 64 taps, at most 32. Taps 2 and 62 are 4
            // apart, not 60.
            return Math.Min(EuclideanModN(a - b, n), EuclideanModN(b - a, n));
        }


        /// <summary>
        /// For a given set of bad indices, from 0 to 63, use a modular-distance function to find a way to select a value that is
        /// as far away from any bad index as possible
        /// </summary>
        /// <param name="badIndices">List of bad indicies</param>
        /// <returns>Returns the tap value that is farthest from all badIndices values</returns>
        internal static int MaxDistanceFromBadIndices(IEnumerable<int> badIndices)
        {
            // The score is the ring distance to the nearest bad index. The strict > keeps the
            // lowest tap on ties, so an empty list returns 0.
            int dist = int.MinValue;
            int index = -1;

            foreach (int v in Enumerable.Range(0, 64))
            {
                int currDist = int.MaxValue;

                foreach(int i in badIndices)
                {
                    currDist = Math.Min(currDist, DistanceModN(v, i));
                }

                if (currDist > dist)
                {
                    dist = currDist;
                    index = v;
                }
            }

            return index;
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional { get { return false; } }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Initialize - Bus Speed Change"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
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

        /// <summary>
        /// Tuning Block for CMD19 Tuning - 64 Bytes
        /// This block is read from the DUT and compared to determine the optimal hold time for DQ
        /// </summary>
        private static readonly byte[] TuningBlock = {
            0xFF, 0x0F, 0xFF, 0x00, 0xFF, 0xCC, 0xC3, 0xCC,
            0xC3, 0x3C, 0xCC, 0xFF, 0xFE, 0xFF, 0xFE, 0xEF,
            0xFF, 0xDF, 0xFF, 0xDD, 0xFF, 0xFB, 0xFF, 0xFB,
            0xBF, 0xFF, 0x7F, 0xFF, 0x77, 0xF7, 0xBD, 0xEF,
            0xFF, 0xF0, 0xFF, 0xF0, 0x0F, 0xFC, 0xCC, 0x3C,
            0xCC, 0x33, 0xCC, 0xCF, 0xFF, 0xEF, 0xFF, 0xEE,
            0xFF, 0xFD, 0xFF, 0xFD, 0xDF, 0xFF, 0xBF, 0xFF,
            0xBB, 0xFF, 0xF7, 0xFF, 0xF7, 0x7F, 0x7B, 0xDE,
        };   
    }
}
