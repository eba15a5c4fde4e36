/*
 * Applies a per-socket latch timing value to the FPGA and reads it back for display. Run takes the
 * DUT number from _parms and writes the matching one of eight configurable tuning values through
 * _api. It then reads the latch register back and prints it to the console. The remaining
 * interface members report a non-optional, parallel operation that doesn't modify the device; the
 * data and text channels are inert.
 */
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using System;
using System.Collections.ObjectModel;

namespace eMMC
{
    [Serializable]
    public class EmmcFpgaTimingSkt4Skt6 : IRun, IOperation
    {
        /// <summary>
        /// Used both to write the latch register and to read it back, so it must be non-null before
        /// Run is called.
        /// </summary>
        private ISdApi _api = null;
        /// <summary>
        /// Supplies DutId, which selects the tuning value and labels the console output.
        /// </summary>
        private EmmcParameters _parms = null;
        private readonly EmmcEcsdAndCo _emmcEcsd = null;

        /// <summary>
        /// One tuning value per socket, from 1 to 8; Run uses only the property whose number equals
        /// the current DutId.
        /// </summary>
        [Configurable("Latching tuning Value for Socket1", ConfigurationAccess.Expert,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut1 { get; set; }

        [Configurable("Latching tuning Value for Socket2", ConfigurationAccess.Expert,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut2 { get; set; }

        [Configurable("Latching tuning Value for Socket3", ConfigurationAccess.Expert,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut3 { get; set; }

        [Configurable("Latching tuning Value for Socket4", ConfigurationAccess.Expert,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut4 { get; set; }

        [Configurable("Latching tuning Value for Socket5", ConfigurationAccess.Expert,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut5 { get; set; }

        [Configurable("Latching tuning Value for Socket6", ConfigurationAccess.Expert,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut6 { get; set; }

        [Configurable("Latching tuning Value for Socket7", ConfigurationAccess.Expert,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut7 { get; set; }

        [Configurable("Latching tuning Value for Socket8", ConfigurationAccess.Expert,
            "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut8 { get; set; }

        /// <summary>
        /// Stores the collaborators, enables the operation, and seeds each socket with a default
        /// tuning value; the public setters allow these defaults to be replaced.
        /// </summary>
        public EmmcFpgaTimingSkt4Skt6(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            this.Enabled = true;
            LatchTuningValueDut1 = 150994995;
            LatchTuningValueDut2 = 150994995;
            LatchTuningValueDut3 = 150994995;
            LatchTuningValueDut4 = 150995029;
            LatchTuningValueDut5 = 150994961;
            LatchTuningValueDut6 = 150995012;
            LatchTuningValueDut7 = 150994944;          
            LatchTuningValueDut8 = 150994961;
        }

        public bool Optional
        {
            get { return false; }
        }

        [Configurable("Update eMMC FPGA timing - Enable", ConfigurationAccess.TestPlan, "To enable or disable the operation on updating the FPGA tuning registers")]
        public bool Enabled { get; set; }

        public string Name
        {
            get { return "Update eMMC FPGA timing"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// DutId is compared with each socket number in turn, so at most one value is written. For
        /// example, DutId 4 writes LatchTuningValueDut4. Any DutId outside 1 to 8 writes nothing,
        /// yet the read-back still runs and prints whatever the register already holds.
        /// </summary>
        public void Run()
        {           
            if (_parms.DutId == 1) { SetFpgaLatchValue(LatchTuningValueDut1); }
            if (_parms.DutId == 2) { SetFpgaLatchValue(LatchTuningValueDut2); }
            if (_parms.DutId == 3) { SetFpgaLatchValue(LatchTuningValueDut3); }
            if (_parms.DutId == 4) { SetFpgaLatchValue(LatchTuningValueDut4); }
            if (_parms.DutId == 5) { SetFpgaLatchValue(LatchTuningValueDut5); }
            if (_parms.DutId == 6) { SetFpgaLatchValue(LatchTuningValueDut6); }
            if (_parms.DutId == 7) { SetFpgaLatchValue(LatchTuningValueDut7); }
            if (_parms.DutId == 8) { SetFpgaLatchValue(LatchTuningValueDut8); }

            // Reading after the write makes the printed value show what the register actually
            // holds, not what was requested.
            CheckFpgaLatchValue();
           
        }

        /// <summary>
        /// Always returns null whatever is passed in; this operation exchanges no binary data.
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
        /// Returns false without adding anything to errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            
            return false;
        }

        /// <summary>
        /// Virtual, so a subclass can supply a real check; here it always returns false.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Get and Put both return null for any input.
        /// </summary>
        public string Get(string msg)
        {          
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// The returned false is constant and says nothing about success; Run ignores it.
        /// </summary>
        private bool SetFpgaLatchValue(uint value)
        {                    
            _api.SetLatchRegisterValue(value);
            return false;
        }

        /// <summary>
        /// The register value is printed in uppercase hexadecimal after the DUT number; the method
        /// always returns false.
        /// </summary>
        private bool CheckFpgaLatchValue()
        {
            long value = _api.GetLatchRegisterValue();
            System.Console.WriteLine("   DUT{0} - TuningValue: {1:X} ", _parms.DutId,value);
            return false;
        }

        // Define an instance of logger that can be referenced in this class. 
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
    }
}
