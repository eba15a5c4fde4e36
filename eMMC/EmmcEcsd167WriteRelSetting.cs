/*
 * Reads, programs or verifies the five write-reliability bits of eCSD byte 167 on an eMMC device,
 * choosing the behaviour from the job type in the shared parameters. Each configurable enum
 * property holds one bit already in its register position, so the sum of the five is the byte to
 * write or compare. Run works from the cached eCSD image in EcsdData, and only the programming
 * path talks to the device: it sends CMD6, then re-reads the whole eCSD into EcsdTempData and
 * checks the result there. Validate and Put let the host framework warn about the settings or
 * switch the operation on. The load-from-master path copies the chip value back into the
 * properties and Enabled.
 */
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using System;
using System.ComponentModel;

namespace eMMC
{
    [Serializable]
    public class EmmcEcsd167WriteRelSetting : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read from the cached EcsdData[166] before programming; when this bit is clear, Run
        /// refuses to write byte 167 and sends nothing to the device.
        /// </summary>
        private const byte ECsd166MaskHsCtrlRel = 0x01; // Bit 0: HC_WR_REL_SET

        /// <summary>
        /// Both the cached byte and the re-read byte are masked with this, so bits 7-5 never take
        /// part in any comparison below.
        /// </summary>
        private const byte ECsd167Mask = 0x1F; // Bit 4-0 Total Mask for ECsd167
        private const byte ECsd167MaskUser = 0x01; // Bit 0: WR_DATA_REL_USR
        private const byte ECsd167MaskPart1 = 0x02; // Bit 1: WR_DATA_REL_1
        private const byte ECsd167MaskPart2 = 0x04; // Bit 2: WR_DATA_REL_2
        private const byte ECsd167MaskPart3 = 0x08; // Bit 3: WR_DATA_REL_3
        private const byte ECsd167MaskPart4 = 0x10; // Bit 4: WR_DATA_REL_4

        private ISdApi _api;
        private EmmcParameters _parms;
        /// <summary>
        /// Holds the eCSD image read before Run (EcsdData) and the buffer that ReadExtCsd refills
        /// after CMD6 (EcsdTempData); Run reads bytes 166 and 167 from the first and verifies from
        /// the second.
        /// </summary>
        private EmmcEcsdAndCo _emmcEcsd;

        /// <summary>
        /// In each partition enum the protected value is that partition's own bit in byte 167
        /// (0x02, 0x04, 0x08 and 0x10 for partitions 1 to 4, 0x01 for the user area), not the 0x1
        /// shown in the description text, so a value can be cast to byte and added straight into
        /// the register value.
        /// </summary>
        public enum SfValueWriteDataReliabilityPart1
        {
            [Description("0x0: General Purpose Partition 1 - Write is optimized for performance, data could be at risk if a power failure occures.")]
            OptimizedForPerformanceDataAtRisk = 0,
            [Description("0x1: General Purpose Partition 1 - the device protects previously written data if power failture occures during a write operation.")] DataWillBeProtected = 0x02
        }

        public enum SfValueWriteDataReliabilityPart2
        {
            [Description("0x0: General Purpose Partition 2 - Write is optimized for performance, data could be at risk if a power failure occures.")]
            OptimizedForPerformanceDataAtRisk = 0,
            [Description("0x1: General Purpose Partition 2 - the device protects previously written data if power failture occures during a write operation.")] DataWillBeProtected = 0x04
        }

        public enum SfValueWriteDataReliabilityPart3
        {
            [Description("0x0: General Purpose Partition 3 - Write is optimized for performance, data could be at risk if a power failure occures.")]
            OptimizedForPerformanceDataAtRisk = 0,
            [Description("0x1: General Purpose Partition 3 - the device protects previously written data if power failture occures during a write operation.")] DataWillBeProtected = 0x08
        }

        public enum SfValueWriteDataReliabilityPart4
        {
            [Description("0x0: General Purpose Partition 4 - Write is optimized for performance, data could be at risk if a power failure occures.")]
            OptimizedForPerformanceDataAtRisk = 0,
            [Description("0x1: General Purpose Partition 4 - the device protects previously written data if power failture occures during a write operation.")] DataWillBeProtected = 0x10
        }

        public enum SfValueWriteDataReliabilityUser
        {
            [Description("0x0: Main User Area - Write is optimized for performance, data could be at risk if a power failure occures.")]
            OptimizedForPerformanceDataAtRisk = 0,
            [Description("0x1: Main User Area - the device protects previously written data if power failture occures during a write operation.")] DataWillBeProtected = 0x01
        }

        /// Constructor
        public EmmcEcsd167WriteRelSetting(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;

            // With rewrite off, Programming skips any device whose byte 167 already matches the
            // selection.
            RewriteDefaultValue = false;

            // Each property starts as the matching bit of the configured default: a default of
            // 0x05 starts User and Part2 as DataWillBeProtected and Parts 1, 3 and 4 as
            // OptimizedForPerformanceDataAtRisk.
            WrDataRelUser = (SfValueWriteDataReliabilityUser)(_parms.WriteReliabilitySettingDefaultValue & (byte)SfValueWriteDataReliabilityUser.DataWillBeProtected);
            WrDataRelPart1 = (SfValueWriteDataReliabilityPart1)(_parms.WriteReliabilitySettingDefaultValue & (byte)SfValueWriteDataReliabilityPart1.DataWillBeProtected);
            WrDataRelPart2 = (SfValueWriteDataReliabilityPart2)(_parms.WriteReliabilitySettingDefaultValue & (byte)SfValueWriteDataReliabilityPart2.DataWillBeProtected);
            WrDataRelPart3 = (SfValueWriteDataReliabilityPart3)(_parms.WriteReliabilitySettingDefaultValue & (byte)SfValueWriteDataReliabilityPart3.DataWillBeProtected);
            WrDataRelPart4 = (SfValueWriteDataReliabilityPart4)(_parms.WriteReliabilitySettingDefaultValue & (byte)SfValueWriteDataReliabilityPart4.DataWillBeProtected);
        }

        public bool Optional => true;

        [Configurable(
            title: "eCSD[167] - Enable Write Reliability Setting - Enable",
            access: ConfigurationAccess.SystemConfigurable,
            description: "To enable or disable the operation on eCSD[167]")]
        public bool Enabled { get; set; }

        public string Name => "eCSD[167] - Enable Write Reliability Setting";

        public bool ModifiesDevice => true;

        public bool RunSerial => true;

        /// <summary>
        /// When true, Programming goes on to CMD6 even if the chip already holds the selected
        /// value; Validate also looks at it to decide whether to force a rewrite.
        /// </summary>
        [Configurable(
            title: "eCSD[167] - Rewrite Register with default register value - Enable: ",
            access: ConfigurationAccess.LocalConfigurable,
            description: "Selection for WR_REL_SET if it should be written with default value.")]
        public bool RewriteDefaultValue { get; set; }

        [Configurable(
            title: "eCSD[167] - Bit 0: WR_DATA_REL_USR (R/W)",
            access: ConfigurationAccess.LocalConfigurable,
            description: "Selection for WR_REL_SET - Write Reliability Setting")]
        public SfValueWriteDataReliabilityUser WrDataRelUser { get; set; }

        [Configurable(
            title: "eCSD[167] - Bit 1: WR_DATA_REL_1 (R/W)",
            access: ConfigurationAccess.LocalConfigurable,
            description: "Selection for WR_REL_SET - Write Reliability Setting")]
        public SfValueWriteDataReliabilityPart1 WrDataRelPart1 { get; set; }

        [Configurable(
            title: "eCSD[167] - Bit 2: WR_DATA_REL_2 (R/W)",
            access: ConfigurationAccess.LocalConfigurable,
            description: "Selection for WR_REL_SET - Write Reliability Setting")]
        public SfValueWriteDataReliabilityPart2 WrDataRelPart2 { get; set; }

        [Configurable(
            title: "eCSD[167] - Bit 3: WR_DATA_REL_3 (R/W)",
            access: ConfigurationAccess.LocalConfigurable,
            description: "Selection for WR_REL_SET - Write Reliability Setting")]
        public SfValueWriteDataReliabilityPart3 WrDataRelPart3 { get; set; }

        [Configurable(
            title: "eCSD[167] - Bit 4: WR_DATA_REL_4 (R/W)",
            access: ConfigurationAccess.LocalConfigurable,
            description: "Selection for WR_REL_SET - Write Reliability Setting")]
        public SfValueWriteDataReliabilityPart4 WrDataRelPart4 { get; set; }

        /// <summary>
        /// Read/Write & Verify of eCSD [167] - WR_REL_SET
        /// </summary>
        public void Run()
        {
            // Only bits 4-0 of the cached byte are kept, so the job-type checks below see just the
            // five reliability bits.
            byte configDataValue = (byte)(_emmcEcsd.EcsdData[167] & ECsd167Mask);
            // Every enum value is either zero or its own distinct bit, so this sum never carries
            // and equals a bitwise OR: User protected (0x01) plus Part3 protected (0x08) gives
            // 0x09.
            byte selectionValue = (byte)((byte)WrDataRelPart1 + (byte)WrDataRelPart2 + (byte)WrDataRelPart3 + (byte)WrDataRelPart4 + (byte)WrDataRelUser);

            switch (_parms.JobType)
            {
                // Logs and returns at once, leaving byte 167 on the device untouched.
                case EcsdJobOperation.IgnoreAllEcsd:
                    Logger.Info(string.Format("   DUT{0} - IGNORE Background Operation Handshake Configuration setup - operation is NOT enabled", _parms.DutId));
                    return;

                case EcsdJobOperation.Programming:
                    Logger.Info(string.Format("DUT{0}  Ecsd167 - WR_REL_SET = 0x{1:X} Programming & Verify - From Chip = 0x{2:X} ", _parms.DutId, selectionValue, configDataValue));

                    // A matching value ends Run with no device command unless RewriteDefaultValue
                    // asks for the value to be written again.
                    if (configDataValue == selectionValue && RewriteDefaultValue == false)
                    {
                        Logger.Info(string.Format("DUT{0}  Ecsd167 - WR_REL_SET = 0x{1:X} - already configured ", _parms.DutId, selectionValue));
                        return;
                    }
                    // Bit 0 of byte 166 must be set before byte 167 may be written; with it clear
                    // the device is reported as not supporting the write.
                    if ((_emmcEcsd.EcsdData[166] & ECsd166MaskHsCtrlRel) == 0)
                    {
                        throw new ViperExceptions.ViperException(
                            ErrorCodes.ParameterMismatch,
                            string.Format("DUT{0}  Ecsd167 - This device does not support writing to eCSD[167] - WR_REL_SET. eCSD[166] = {1}", _parms.DutId, _emmcEcsd.EcsdData[166]));
                    }
                    // Programming only proceeds from a chip whose byte still equals the configured
                    // default; any other current value stops with ParameterMismatch instead of
                    // being overwritten.
                    if (configDataValue != _parms.WriteReliabilitySettingDefaultValue)
                    {
                        throw new ViperExceptions.ViperException(
                           ErrorCodes.ParameterMismatch,
                           string.Format("eCSD[167] WR_REL_SET (R/W) Expected: 0x{0:X} - from eMMC 0x{1:X}", _parms.WriteReliabilitySettingDefaultValue, configDataValue));
                    }

                    #region CMD6

                    Logger.Info(
                        string.Format(
                            "DUT{0}: CMD6: Config WR_REL_SET with value: 0x{1:X}", _parms.DutId, selectionValue));
                    // Bits 23-16 carry the register index 0xA7, which is 167, and bits 15-8 the
                    // new value, so a selection of 0x09 gives the argument 0x03A70900.
                    uint argCmd6SwitchFunc = 0x03A70000 + ((uint)selectionValue << 8);
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, argCmd6SwitchFunc, SdResponseType.R1);
                    // A true return from WaitForCardNotBusy is treated as the busy wait running
                    // out, and Run aborts before the re-read.
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperExceptions.ViperException(
                            ErrorCodes.ReadTimedOut,
                            string.Format("DUT{0}: CMD6 - Writing WR_REL_SET - Time out error.", _parms.DutId));
                    }

                    // Refills EcsdTempData from the device, so the check below sees what the card
                    // actually stored; the cached EcsdData keeps its pre-CMD6 content.
                    ReadExtCsd();

                    #endregion

                    #region Verify

                    // Masked the same way as the cached byte, so only bits 4-0 of the re-read
                    // value are compared with the selection.
                    byte testDataValue = (byte)(_emmcEcsd.EcsdTempData[167] & ECsd167Mask);

                    if (selectionValue != testDataValue)
                    {
                        throw new ViperExceptions.ViperException(
                            ErrorCodes.VerifyFailed,
                            string.Format("eCSD[167] WR_REL_SET (R/W) Expected: 0x{0:X} - from eMMC 0x{1:X}", selectionValue, testDataValue));
                    }

                    Logger.Info(
                       string.Format(
                           "DUT{0}: Configuration of WR_REL_SET with value: 0x{1:X} passed",
                           _parms.DutId,
                           selectionValue));

                    #endregion
                    break;

                case EcsdJobOperation.VerifyOnly:
                    Logger.Info(string.Format("DUT{0}   Ecsd167 - Verify only - WR_REL_SET = 0x{1:X}  ", _parms.DutId, selectionValue));
                    // Compares the selection against the cached image only, with no command sent,
                    // so the result depends on EcsdData having been read from this device before
                    // Run.
                    if (configDataValue != selectionValue)
                    {
                        throw new ViperExceptions.ViperException(
                           ErrorCodes.VerifyFailed,
                           string.Format("eCSD[167] WR_REL_SET (R/W) Expected: 0x{0:X} - from eMMC 0x{1:X}", selectionValue, configDataValue));
                    }
                    Logger.Info(
                        string.Format(
                           "DUT{0}: Configuration of WR_REL_SET with value: 0x{1:X} passed",
                           _parms.DutId,
                           selectionValue));

                    break;

                case EcsdJobOperation.DefaultReadLfmSelection:
                    // Only a load-from-master job copies the chip value into the settings; any
                    // other load type leaves the properties and Enabled as they were.
                    if (_parms.LoadType == LoadOperationFlag.LoadFromMaster)
                    {
                        // Each property takes its own bit of the chip value: a chip value of 0x12
                        // sets Part1 and Part4 to protected and the other three to the performance
                        // setting.
                        WrDataRelUser = (SfValueWriteDataReliabilityUser)(configDataValue & (byte)SfValueWriteDataReliabilityUser.DataWillBeProtected);
                        WrDataRelPart1 = (SfValueWriteDataReliabilityPart1)(configDataValue & (byte)SfValueWriteDataReliabilityPart1.DataWillBeProtected);
                        WrDataRelPart2 = (SfValueWriteDataReliabilityPart2)(configDataValue & (byte)SfValueWriteDataReliabilityPart2.DataWillBeProtected);
                        WrDataRelPart3 = (SfValueWriteDataReliabilityPart3)(configDataValue & (byte)SfValueWriteDataReliabilityPart3.DataWillBeProtected);
                        WrDataRelPart4 = (SfValueWriteDataReliabilityPart4)(configDataValue & (byte)SfValueWriteDataReliabilityPart4.DataWillBeProtected);

                        // Enabled ends up true exactly when the master's byte differs from the
                        // configured default, so a master still at its default leaves the
                        // operation switched off.
                        if (configDataValue == _parms.WriteReliabilitySettingDefaultValue)
                        {
                            Enabled = false;
                        }
                        else
                        {
                            Enabled = true;
                        }


                        Logger.Info(string.Format("   DUT{0} - Write Reliability Setting chip value = {1}", _parms.DutId, configDataValue));
                        Logger.Info(string.Format("   DUT{0} - Write Reliability Setting User Area Setting = {1}", _parms.DutId, WrDataRelUser));
                        Logger.Info(string.Format("   DUT{0} - Write Reliability Setting Part1 Setting = {1}", _parms.DutId, WrDataRelPart1));
                        Logger.Info(string.Format("   DUT{0} - Write Reliability Setting Part2 Setting = {1}", _parms.DutId, WrDataRelPart2));
                        Logger.Info(string.Format("   DUT{0} - Write Reliability Setting Part3 Setting = {1}", _parms.DutId, WrDataRelPart3));
                        Logger.Info(string.Format("   DUT{0} - Write Reliability Setting Part4 Setting = {1}", _parms.DutId, WrDataRelPart4));
                        Logger.Info(string.Format("   DUT{0} - Write Reliability Setting enable flag = {1}", _parms.DutId, Enabled));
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

            // Same carry-free sum as in Run, built from the current property values.
            byte selectionValue = (byte)((byte)WrDataRelPart1 + (byte)WrDataRelPart2 + (byte)WrDataRelPart3 + (byte)WrDataRelPart4 + (byte)WrDataRelUser);

            // Both of the first two checks only add an informational entry to errors; neither one
            // sets the return value.
            if (!Enabled && _parms.WriteReliabilitySettingDefaultValue != selectionValue)
            {
                errors.Add(new DriverValidationError(167, "FYI: eCSD[167] features are set, but operation is not enabled. This configuration will not be touched."));
            }
            if (!Enabled && RewriteDefaultValue)
            {
                errors.Add(new DriverValidationError(167, "FYI: eCSD[167] Enforce rewrite is selected, but operation is not enabled. This configuration will not be touched."));
            }
            // This is the only path that returns true, for example with a default of 0x00 and only
            // the user bit selected (selection 0x01); it also adds a message to errors.
            if (RewriteDefaultValue && selectionValue != _parms.WriteReliabilitySettingDefaultValue)
            {
                forceRewrite = true;
                errors.Add(new DriverValidationError(167, "eCSD[167]: Enforce rewrite of default value selected, but register value selection is different than default value."));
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
            // Always false, so this method never forces Run and adds nothing to errors.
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
            // The binary and string get requests are not handled here, and each always returns
            // null.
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

            // An exact, case-sensitive match on either command turns the operation on; any other
            // string leaves Enabled unchanged and gets "unknown command" back.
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
            // CMD8 is sent without a response type, then ReadDataEcsd is asked for 512 bytes into
            // EcsdTempData; if that read reports Fail, it is thrown as a read timeout.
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
