using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using System;
using System.ComponentModel;

namespace eMMC
{
    /// <summary>
    /// One configuration step for the background operations handshake, bit 0 of eCSD byte 163. Its
    /// structure matches the reset pin step.
    /// </summary>
    [Serializable]
    public class EmmcEcsd163BkopsEnable : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only bit 0 is compared, so configDataValue is always 0 or 1.
        /// </summary>
        private const byte ECsd163BkopsMask = 0x01; // Bit 0: BKOPS_EN

        private ISdApi _api;
        private EmmcParameters _parms;
        private EmmcEcsdAndCo _emmcEcsd;

        public enum SfValueBkops
        {
            [Description("0x0: Host does not support background operations handling(default) ")]
            BkopsEnableOff = 0,
            [Description("0x1: Host is indicating that it shall periodically write to BKOPS_START field.")] BkopsEnableOn = 1
        }

        /// Constructor
        public EmmcEcsd163BkopsEnable(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;

            BkopsEn = SfValueBkops.BkopsEnableOff;
        }

        public bool Optional => true;

        [Configurable(
            title: "eCSD[163] - Enable Background Operation Handshake - Enable",
            access: ConfigurationAccess.SystemConfigurable,
            description: "To enable or disable the operation on eCSD[163]")]
        public bool Enabled { get; set; }

        public string Name => "eCSD[163] - Enable Background Operation Handshake";

        public bool ModifiesDevice => false;

        public bool RunSerial => true;

        [Configurable(
            title: "eCSD[163] - Bit 0: BKOPS_EN (R/W)",
            access: ConfigurationAccess.LocalConfigurable,
            description: "Selection for BKOPS_EN - Enable Background Operation Handshake")]
        public SfValueBkops BkopsEn { get; set; }

        /// <summary>
        /// Read/Write & Verify of eCSD [163] - BKOPS_EN
        /// </summary>
        public void Run()
        {
            // Taken from the snapshot read before this step runs. Both Programming and VerifyOnly
            // compare against it.
            byte configDataValue = (byte)(_emmcEcsd.EcsdData[163] & ECsd163BkopsMask);
            switch (_parms.JobType)
            {
                case EcsdJobOperation.IgnoreAllEcsd:
                    Logger.Info(string.Format("   DUT{0} - IGNORE Background Operation Handshake Configuration setup - operation is NOT enabled", _parms.DutId));
                    return;

                case EcsdJobOperation.Programming:
                    Logger.Info(string.Format("DUT{0}  Ecsd163 - BKOPS_EN = {1} Programming & Verify ", _parms.DutId, BkopsEn));

                    // The chip already matches, so no command is sent.
                    if ((byte)BkopsEn == configDataValue)
                    {
                        Logger.Info(string.Format("DUT{0}  Ecsd163 - BKOPS_EN = {1} - already configured ", _parms.DutId, BkopsEn));
                        // Returns from Run instead of breaking out of the switch. Nothing follows
                        // the switch, so the effect is the same.
                        return;
                    }
                    else if (configDataValue != (byte)SfValueBkops.BkopsEnableOff)
                    {
                        // A chip at 1 with BkopsEn off lands here. The set-bits CMD6 cannot clear
                        // a bit, so that request is rejected instead of attempted.
                        throw new ViperExceptions.ViperException(
                            ErrorCodes.ParameterMismatch,
                            string.Format("eCSD[163] BKOPS_EN (R/W) Expected: {0} - from eMMC {1}", BkopsEn, configDataValue));
                    }

                    #region CMD6

                    Logger.Info(
                        string.Format(
                            "DUT{0}: CMD6: Config BKOPS_EN with value: {1}", _parms.DutId, (byte)BkopsEn));
                    // Only reached with the chip at 0 and BkopsEn on, so the value byte is fixed.
                    // Access 0x01 (set bits), index 0xA3 = 163, value 0x01.
                    uint configBkops = 0x01A30100;
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, configBkops, SdResponseType.R1);
                    // The step fails with ReadTimedOut whenever WaitForCardNotBusy returns true.
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperExceptions.ViperException(
                            ErrorCodes.ReadTimedOut,
                            string.Format("DUT{0}: CMD6 - Set BKOPS_EN - Time out error.", _parms.DutId));
                    }

                    // The read-back goes into EcsdTempData, and Verify below reads that copy.
                    ReadExtCsd();

                    #endregion

                    #region Verify

                    byte testDataValue = (byte)(_emmcEcsd.EcsdTempData[163] & ECsd163BkopsMask);

                    if (testDataValue != (byte)BkopsEn)
                    {
                        throw new ViperExceptions.ViperException(
                            ErrorCodes.VerifyFailed,
                            string.Format("eCSD[163] BKOPS_EN (R/W) Expected: {0} - from eMMC {1}", BkopsEn, testDataValue));
                    }

                    Logger.Info(
                        string.Format(
                            "DUT{0}: CMD6: Configuration of BKOPS_EN with value: {1} passed",
                            _parms.DutId,
                            (byte)BkopsEn));

                    #endregion
                    break;

                case EcsdJobOperation.VerifyOnly:
                    Logger.Info(string.Format("DUT{0}   Ecsd163 - Verify only - BKOPS_EN = {1}  ", _parms.DutId, BkopsEn));
                    // Compares the snapshot only. Nothing is written.
                    if (configDataValue != (byte)BkopsEn)
                    {
                        throw new ViperExceptions.ViperException(
                            ErrorCodes.VerifyFailed,
                            string.Format("eCSD[163] BKOPS_EN (R/W) Expected: {0} - from eMMC {1}", BkopsEn, configDataValue));
                    }
                    Logger.Info(
                        string.Format(
                            "DUT{0}: CMD6: Configuration of BKOPS_EN with value: {1} passed",
                            _parms.DutId,
                            (byte)BkopsEn));

                    break;

                case EcsdJobOperation.DefaultReadLfmSelection:
                    // The step takes the master chip's value only when loading from a master.
                    // Otherwise this case leaves the configuration unchanged.
                    if (_parms.LoadType == LoadOperationFlag.LoadFromMaster)
                    {
                        // The masked value can only be 0 or 1, so the else branch always means on.
                        // Enabled follows the bit.
                        if (configDataValue == (byte)SfValueBkops.BkopsEnableOff)
                        {
                            BkopsEn = SfValueBkops.BkopsEnableOff;
                            Enabled = false;
                        }
                        else
                        {
                            BkopsEn = SfValueBkops.BkopsEnableOn;
                            Enabled = true;
                        }

                        Logger.Info(string.Format("   DUT{0} - Background Operation Handshake value = {1} - {2}", _parms.DutId, configDataValue, BkopsEn));
                        Logger.Info(string.Format("   DUT{0} - Background Operation Handshake enable flag = {1}", _parms.DutId, Enabled));
                    }
                    break;
            }
        }

        /// <summary>
        /// Validation implementation.
        /// </summary>
        /// <param name="errors">Validation errors.</param>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            bool forceRewrite = false;

            // Adds only a note and returns false. A disabled step never writes even when BkopsEn
            // is on.
            if (!Enabled && BkopsEn == SfValueBkops.BkopsEnableOn)
            {
                errors.Add(new DriverValidationError(163, "FYI: eCSD[163] feature is set, but operation is not enabled. This configuration will not be touched."));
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

            // Either command turns the step on. Any other string returns "unknown command" and
            // changes nothing.
            if (cmd == "algo_lfm" || cmd == "algo_read")
            {
                Enabled = true;
                response = "ok";
            }

            return (response);
        }

        /// <summary>
        /// Sends CMD8 - Read ExtCSD register
        /// </summary>
        private void ReadExtCsd()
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
    }
}
