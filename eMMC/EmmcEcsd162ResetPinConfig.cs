using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using System;
using System.ComponentModel;

namespace eMMC
{
    /// <summary>
    /// One configuration step for the hardware reset function in eCSD byte 162. It compares the
    /// chip's current value with ResetN, then programs, verifies only, or copies the value from a
    /// master chip, depending on the job type.
    /// </summary>
    [Serializable]
    public class EmmcEcsd162ResetPinConfig : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only bits 1-0 of byte 162 are compared, so other bits in that byte never cause a
        /// mismatch.
        /// </summary>
        private const byte ECsd162RstMask = 0x03; //  Bit 1-0: RST_n_FUNCTION

        private ISdApi _api;
        private EmmcParameters _parms;
        private EmmcEcsdAndCo _emmcEcsd;

        /// <summary>
        /// The enum values are the raw RST_n_FUNCTION field values. Run casts them straight to a
        /// byte to compare them with the masked register value.
        /// </summary>
        public enum SfValueRst
        {
            [Description("0x0: RST_nsignal is temporarily disabled(default) ")]
            RstNTemporaryDisabled = 0,
            [Description("0x1: RST_nsignal is permanently enabled.")] RstNPermanentlyEnabled_0X1 = 1,
            [Description("0x2: RST_nsignal is permanently disabled.")] RstNPermanentlyDisabled_0X2 = 2
        }

        /// Constructor
        public EmmcEcsd162ResetPinConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;

            // Defaults to 0, the only value Programming accepts on a chip before it writes.
            ResetN = SfValueRst.RstNTemporaryDisabled;
        }

        public bool Optional => true;

        [Configurable(
            title: "eCSD[162] - HW Reset Function - Enable",
            access: ConfigurationAccess.SystemConfigurable,
            description: "To enable or disable the operation on eCSD[162]")]
        public bool Enabled { get; set; }

        public string Name => "eCSD[162] - HW Reset Function";

        public bool ModifiesDevice => true;

        public bool RunSerial => true;

        [Configurable(
            title: "eCSD[162] - Bit 1-0: RST_n_FUNCTION (R/W)",
            access: ConfigurationAccess.LocalConfigurable,
            description: "H/W reset function - Selection for RST_n_FUNCTION")]
        public SfValueRst ResetN { get; set; }

        /// <summary>
        /// Read/Write & Verify of eCSD [162] - HW_RESET
        /// </summary>
        public void Run()
        {
            // Taken from the eCSD snapshot read before this step runs. Programming and VerifyOnly
            // both judge against this value, not a fresh read.
            byte configDataValue = (byte)(_emmcEcsd.EcsdData[162] & ECsd162RstMask);
            switch (_parms.JobType)
            {
                case EcsdJobOperation.IgnoreAllEcsd:
                    Logger.Info(string.Format("   DUT{0} - IGNORE Reset Pin Configuration setup - operation is NOT enabled", _parms.DutId));
                    return;

                case EcsdJobOperation.Programming:
                    Logger.Info(string.Format("DUT{0}   Ecsd162 - ResetN Programming & Verify ", _parms.DutId));

                    // The chip already matches, so nothing is sent. This also covers ResetN = 0 on
                    // a chip that reads 0.
                    if ((byte)ResetN == configDataValue)
                    {
                        // Only break leaves the switch here. Unlike the other settings, nothing is
                        // logged when the value is already set.
                        break;
                    }
                    else if (configDataValue != (byte)SfValueRst.RstNTemporaryDisabled)
                    {
                        // CMD6 below uses the set-bits access mode, which can only add bits. A
                        // chip already at 1 or 2 cannot be moved to another value this way, so any
                        // nonzero mismatch is rejected.
                        throw new ViperExceptions.ViperException(
                            ErrorCodes.ParameterMismatch,
                            string.Format("eCSD[162] RST_n_FUNCTION (R/W) Expected: {0} - from eMMC {1}", ResetN, configDataValue));
                    }

                    #region CMD6

                    Logger.Info(
                        string.Format(
                            "DUT{0}: CMD6: Config RST_n_FUNCTION with value: {1}", _parms.DutId, (byte)ResetN));
                    // Only reached with a chip at 0 and ResetN at 1 or 2, because ResetN = 0 on a
                    // chip at 0 breaks out above. So the else branch always means value 2.
                    uint configReset;
                    if (ResetN == SfValueRst.RstNPermanentlyEnabled_0X1)
                    {
                        // CMD6 argument: access mode 0x01 (set bits) in bits 25-24, index 0xA2 =
                        // 162 in bits 23-16, value 0x01 in bits 15-8.
                        configReset = 0x01A20100;
                    }
                    else
                    {
                        // Same layout with value 0x02 in bits 15-8.
                        configReset = 0x01A20200;
                    }
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, configReset, SdResponseType.R1);
                    // The step fails with ReadTimedOut whenever WaitForCardNotBusy returns true.
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperExceptions.ViperException(
                            ErrorCodes.ReadTimedOut,
                            string.Format("DUT{0}: CMD6 - Set RST_n_FUNCTION - Time out error.", _parms.DutId));
                    }

                    // Reads the register back into EcsdTempData, so EcsdData keeps the values from
                    // before programming.
                    ReadExtCSD();

                    #endregion

                    #region Verify

                    // Verify uses the fresh read-back, not the snapshot taken at the start of Run.
                    byte testDataValue = (byte)(_emmcEcsd.EcsdTempData[162] & ECsd162RstMask);

                    if (testDataValue != (byte)ResetN)
                    {
                        throw new ViperExceptions.ViperException(
                            ErrorCodes.VerifyFailed,
                            string.Format("eCSD[162] RST_n_FUNCTION (R/W) Expected: {0} - from eMMC {1}", ResetN, testDataValue));
                    }

                    Logger.Info(
                        string.Format(
                            "DUT{0}: CMD6: Configuration of RST_n_FUNCTION with value: {1} passed",
                            _parms.DutId,
                            (byte)ResetN));

                    #endregion
                    break;

                // VerifyOnly never writes. It fails when the snapshot differs from ResetN.
                case EcsdJobOperation.VerifyOnly:
                    Logger.Info(string.Format("DUT{0}   Ecsd162 - Verify only - ResetN = {1}  ", _parms.DutId, ResetN));
                    if (configDataValue != (byte)ResetN)
                    {
                        throw new ViperExceptions.ViperException(
                            ErrorCodes.VerifyFailed,
                            string.Format("eCSD[162] RST_n_FUNCTION (R/W) Expected: {0} - from eMMC {1}", ResetN, configDataValue));
                    }
                    Logger.Info(
                        string.Format(
                            "DUT{0}: CMD6: Verify of RST_n_FUNCTION with value: {1} passed",
                            _parms.DutId,
                            (byte)ResetN));

                    break;

                // The chip value is copied into the configuration only when loading from a master
                // chip. For other load types this case does nothing.
                case EcsdJobOperation.DefaultReadLfmSelection:
                    if (_parms.LoadType == LoadOperationFlag.LoadFromMaster)
                    {
                        // Value 0 turns the step off, and 1 or 2 turns it on. The mask limits the
                        // value to 0-3, and for 3 neither branch matches, so ResetN and Enabled
                        // keep their earlier values.
                        if (configDataValue == (byte)SfValueRst.RstNTemporaryDisabled)
                        {
                            ResetN = SfValueRst.RstNTemporaryDisabled;
                            Enabled = false;
                        }
                        else if (configDataValue == (byte)SfValueRst.RstNPermanentlyEnabled_0X1)
                        {
                            ResetN = SfValueRst.RstNPermanentlyEnabled_0X1;
                            Enabled = true;
                        }
                        else if (configDataValue == (byte)SfValueRst.RstNPermanentlyDisabled_0X2)
                        {
                            ResetN = SfValueRst.RstNPermanentlyDisabled_0X2;
                            Enabled = true;
                        }

                        Logger.Info(string.Format("   DUT{0} - Reset Pin Configuration = {1} - {2}", _parms.DutId, configDataValue, ResetN));
                        Logger.Info(string.Format("   DUT{0} - Reset Pin Configuration enable flag = {1}", _parms.DutId, Enabled));
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends CMD8 and reads one 512-byte block into EcsdTempData. A failed read throws
        /// ReadTimedOut.
        /// </summary>
        private void ReadExtCSD()
        {
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None);
            if (_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail)
            {
                throw new ViperExceptions.ViperException(
                    ErrorCodes.ReadTimedOut,
                    string.Format(
                        "DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }
        }

        /// <summary>
        /// Validation implementation.
        /// </summary>
        /// <param name="errors">Validation errors.</param>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            bool forceRewrite = false;

            // Only a note is added and false is returned. A disabled step with a non-default
            // choice leaves the chip as it is.
            if (!Enabled && ResetN != SfValueRst.RstNTemporaryDisabled)
            {
                errors.Add(new DriverValidationError(162, "FYI: eCSD[162] feature is set, but operation is not enabled. This configuration will not be touched."));
            }

            return forceRewrite;
        }

        /// <summary>
        /// Validation implementation. When Enabled returns true, it will run per DUT.
        /// </summary>
        /// <param name="errors">Validation errors.</param>
        /// <returns>If true, forces Run() for all DUTs</returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            bool forceRewrite = false;

            return forceRewrite;
        }

        /// <summary>
        /// Driver specific binary transaction. The data structure will be passed by the framework but 
        /// its interpretation is driver specific. Optional.
        /// </summary>
        /// <param name="dat">The driver-specific binary input data array.</param>
        /// <returns>The driver-specific binary output data array.</returns>
        public byte[] GetData(byte[] dat)
        {
            return (null);
        }

        /// <summary>
        /// Driver specific binary transaction. The data structure will be passed by the framework but 
        /// its interpretation is driver specific. Optional.
        /// </summary>
        /// <param name="dat">The driver-specific binary input data array.</param>
        /// <returns>The driver-specific binary output data array.</returns>
        public byte[] PutData(byte[] dat)
        {
            return (null);
        }

        /// <summary>
        /// Driver specific string transaction. The framework will not attempt to modify or understand the message.
        /// This is the recommended way to extend the interface for new Driver types. By default, drivers should 
        /// emit helpful error messages when they receive commands they do not understand.
        /// </summary>
        /// <param name="msg">The driver-specific data request string</param>
        /// <returns>The driver-specific string response</returns>
        public string Get(string msg)
        {
            return (null);
        }

        /// <summary>
        /// Driver specific string transaction. The framework will not attempt to modify or understand the message.
        /// This is the recommended way to extend the interface for new Driver types. By default, drivers should 
        /// emit helpful error messages when they receive commands they do not understand.
        /// </summary>
        /// <param name="cmd">The driver-specific command string</param>
        /// <returns>The driver-specific string response</returns>
        public string Put(string cmd)
        {
            string response = "unknown command";

            // Both commands turn the step on, so Run sees every job type. Any other string returns
            // "unknown command" and changes nothing.
            if (cmd == "algo_lfm" || cmd == "algo_read")
            {
                Enabled = true;
                response = "ok";
            }

            return (response);
        }
    }
}
