/*
 * Loads one socket's latch tuning value into a register through the SD API, then reads the
 * register back and prints it in hex. The constructor stores the API and parameter objects, turns
 * the operation on, and sets eight default values, one for each socket. Run uses DutId to pick the
 * matching value, writes it through SetFpgaLatchValue, and then always calls CheckFpgaLatchValue.
 * The other interface members return null or false and take no action.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace eMMC
{
    /// <summary>
    /// Embedded MultiMedia Card (eMMC) FPGA latch timing operation.
    /// </summary>
    [Serializable]
    public class EmmcFpgaTimingCrc32Fpga : IRun, IOperation
    {
        /// <summary>
        /// All hardware access goes through this object: the latch register set in
        /// SetFpgaLatchValue and the get in CheckFpgaLatchValue.
        /// </summary>
        private ISdApi _api;
        /// <summary>
        /// Supplies the DutId that picks the socket value in Run and labels the console output.
        /// </summary>
        private EmmcParameters _parms;
        private readonly EmmcEcsdAndCo _emmcEcsd;

        /// <summary>
        /// eMMC FPGA timing operation.
        /// </summary>
        public EmmcFpgaTimingCrc32Fpga(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            // Enabled starts true here. It carries no Configurable attribute, so in this class
            // only code that assigns it can change it; Run does not check it.
            Enabled = true;
            
            // These are the per-socket defaults. Sockets 1 and 3 share one value, as do 2 and 6,
            // and 5 and 8. Run reads the properties when it executes, so later assignments through
            // the setters take effect.
            LatchTuningValueDut1 = 150994995;
            LatchTuningValueDut2 = 150994978;
            LatchTuningValueDut3 = 150994995;
            LatchTuningValueDut4 = 150995012;
            LatchTuningValueDut5 = 150994961;
            LatchTuningValueDut6 = 150994978;
            LatchTuningValueDut7 = 150994944;
            LatchTuningValueDut8 = 150994961;
        }
        #region Driver Handles

        /// <summary>
        /// The value for socket N is used only when DutId is N; the other seven properties are
        /// ignored during that run.
        /// </summary>
        [Configurable("Latching tuning Value for Socket1", ConfigurationAccess.ConfigurationOperator,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut1 { get; set; }

        [Configurable("Latching tuning Value for Socket2", ConfigurationAccess.ConfigurationOperator,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut2 { get; set; }

        [Configurable("Latching tuning Value for Socket3", ConfigurationAccess.ConfigurationOperator,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut3 { get; set; }

        [Configurable("Latching tuning Value for Socket4", ConfigurationAccess.ConfigurationOperator,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut4 { get; set; }

        [Configurable("Latching tuning Value for Socket5", ConfigurationAccess.ConfigurationOperator,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut5 { get; set; }

        [Configurable("Latching tuning Value for Socket6", ConfigurationAccess.ConfigurationOperator,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut6 { get; set; }

        [Configurable("Latching tuning Value for Socket7", ConfigurationAccess.ConfigurationOperator,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut7 { get; set; }

        [Configurable("Latching tuning Value for Socket8", ConfigurationAccess.ConfigurationOperator,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut8 { get; set; }
        #endregion

        #region IOperation Members

        public bool Optional => false;

        public bool Enabled { get; set; }

        public string Name => "Update eMMC FPGA timing";

        public bool ModifiesDevice => false;

        #endregion
        #region IRun Members

        public bool RunSerial => false;

        public void Run()
        {
            #region FPGA settings
            // A DutId outside 1 to 8 skips every case, so no value is written, but the read-back
            // and print below still happen.
            switch (_parms.DutId)
            {
                case 1:
                    SetFpgaLatchValue(LatchTuningValueDut1);
                    break;
                case 2:
                    SetFpgaLatchValue(LatchTuningValueDut2);
                    break;
                case 3:
                    SetFpgaLatchValue(LatchTuningValueDut3);
                    break;
                case 4:
                    SetFpgaLatchValue(LatchTuningValueDut4);
                    break;
                case 5:
                    SetFpgaLatchValue(LatchTuningValueDut5);
                    break;
                case 6:
                    SetFpgaLatchValue(LatchTuningValueDut6);
                    break;
                case 7:
                    SetFpgaLatchValue(LatchTuningValueDut7);
                    break;
                case 8:
                    SetFpgaLatchValue(LatchTuningValueDut8);
                    break;
            }
            // This is outside the switch, so the register is read and printed after every Run
            // whichever socket matched.
            CheckFpgaLatchValue();
            #endregion
        }

        /// <summary>
        /// GetData, PutData, Get and Put ignore their argument and hand back null.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Validate and Test return false unconditionally and leave the error collection empty.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
        #endregion

        /// <summary>
        /// Forwards the value as is. The false result does not depend on the write, and Run does
        /// not use it.
        /// </summary>
        private bool SetFpgaLatchValue(uint value)
        {
            _api.SetLatchRegisterValue(value);
            return false;
        }

        private bool CheckFpgaLatchValue()
        {
            // The register is read as a long and printed with the X format. The output is
            // upper-case hex with no padding, tagged with the DUT number.
            long value = _api.GetLatchRegisterValue();
            Console.WriteLine($"   DUT{_parms.DutId} - TuningValue: {value:X} ");

            // No comparison with the written value is made; the console line is the only trace of
            // the check.
            return false;
        }

        #region Constants


        /// <summary>
        /// A single static logger is shared by all instances and is exposed to derived types.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #endregion
    }
}
