/*
 * Three driver operations control eMMC power: one raises the supply rails, one removes them, and
 * one tells the device through a CMD6 switch that it is powered on. The switch setup sizes its
 * busy wait from the shared ECSD byte buffer, sends CMD6, reads the status with CMD13, and then
 * waits for busy to end. It throws a ViperException if the status reports a failed switch or if
 * the wait times out. The power up and power down operations only call the ISdApi power methods.
 * Power up picks its I/O voltage from the parameters when it is constructed.
 */
using System;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoFoundation;
using SdPhy;

namespace eMMC
{
    [Serializable]
    public class EmmcPowerDownNotificationSetup : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation 
    {
        private EmmcParameters _parms;
        private ISdApi _api;
        /// <summary>
        /// Shared ECSD holder. Only byte 247 of its EcsdData is read here, to size the wait after
        /// the switch.
        /// </summary>
        private EmmcEcsdAndCo _EmmcEcsd;

        public EmmcPowerDownNotificationSetup(ISdApi api, EmmcParameters parameters, EmmcEcsdAndCo emmcEcsd)
        {
            _parms = parameters;
            _api = api;
            _EmmcEcsd = emmcEcsd;
            // Enabled by default; the hidden board setting can turn the setup off.
            Enabled = true;
        }

        public bool Optional => false;

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Setup for Power Down Notification - Enable", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.BoardWriteOnlyHidden, "To enable or disable the setup for power down notification operation")]
        public bool Enabled { get; set; }

        public string Name => "Setup for Power Down Notification";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public void Run()
        {
            Console.WriteLine("Setup eMMC for Power Off Notification");

            // The single device action of this operation: a CMD6 write followed by a status check
            // and a busy wait.
            InfoChipToPowerDown();
        }

        public bool Validate(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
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

        private void InfoChipToPowerDown()
        {
            // set long wait for eMMC chip to do the switch
            long tSwitch = _EmmcEcsd.EcsdData[247] * 10;
            // Byte 247 is scaled by 10, then raised to at least InitTimeoutMs. For example, a byte
            // value of 25 gives 250, and an InitTimeoutMs of 1000 replaces that with 1000.
            if (tSwitch < _parms.InitTimeoutMs)
            {
                tSwitch = _parms.InitTimeoutMs;
            }

            // change EXT_CSD register
            // Access bits 25:24 *03* value: 03 Write Byte, 02 Set Bits, 01 Clear Bits, 00 Command Set
            // Index bits 23:16 *0x22* Index of byte to modify: POWER_OFF_NOTIFICATION
            // Value bits 15:8 *0x01* POWERED_ON
            // Cmd Set bits 2:0 *0x00*
            uint arg = 0x03220100;

            // The status is read with CMD13 before the busy wait, so a switch the device reports
            // as failed ends as SwitchCommandError, not as a timeout.
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1b, true);
            CheckSwitchResponse();

            // A true result from WaitForCardNotBusy is handled as the card still being busy after
            // tSwitch, and ends the operation with DeviceTimeOutError.
            if (_api.WaitForCardNotBusy(tSwitch))
            {
                throw new ViperException(ErrorCodes.DeviceTimeOutError, string.Format("DUT{0}: CMD6 - POWERED_ON - Time out error.", _parms.DutId));
            }
        }

        /// <summary>
        /// Sends CMD13 addressed with the card's RCA and throws when bit 0x80 of the first response
        /// byte is set. It throws instead of returning a status, so the caller needs no check of
        /// its own.
        /// </summary>
        private void CheckSwitchResponse()
        {
            var response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);
            if ((response.ResponseData[0] & 0x80) == 0x80)
            {
                throw new ViperException(ErrorCodes.SwitchCommandError, string.Format("DUT{0}: CMD6/CMD13 - Previous Switch command failed.", _parms.DutId));
            }
        }
    }

    /// <summary>
    /// Removes both supplies. It sends no command to the device first.
    /// </summary>
    [Serializable]
    public class EmmcPowerDownOperation : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation 
    {
        private readonly ISdApi _api;
        private readonly EmmcParameters _parms;

        public bool DeviceProgrammingSuccessful { get; set; }

        private bool _enabled = true;

        public EmmcPowerDownOperation(ISdApi api, EmmcParameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        public void Run()
        {
            // The core supply is switched off before the I/O supply.
            _api.VccPowerDown();
            _api.VioPowerDown();
        }

        public bool Optional => false;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Power Down";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        public bool Validate(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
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

    /// <summary>
    /// Raises the core and I/O supplies. RunSerial is true for this step, unlike the power down
    /// step.
    /// </summary>
    [Serializable]
    public class EmmcPowerUpOperation : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation 
    {
        private ISdApi _api;
        private EmmcParameters _parms;
        private bool _enabled = true;

        public EmmcPowerUpOperation(ISdApi api, EmmcParameters parameters)
        {
            _api = api;
            _parms = parameters;
            VccVoltage = 3.3F;
            // A Low I/O voltage setting selects 1.8 V and any other setting selects 3.3 V. Both
            // voltages are public properties and can be changed after construction.
            VioVoltage = _parms.IoVoltage == SdVoltage.Low ? 1.8F : 3.3F;
        }

        public float VccVoltage { get; set; }

        public float VioVoltage { get; set; }

        public bool Optional => false;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Power Up";
        public bool ModifiesDevice => false;
        public bool RunSerial => true;

        public void Run()
        {
            // The values used are those the properties hold when Run is called. The core supply
            // comes up before the I/O supply.
            _api.VccPowerUp(VccVoltage);
            _api.VioPowerUp(VioVoltage);
        }

        public bool Validate(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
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
