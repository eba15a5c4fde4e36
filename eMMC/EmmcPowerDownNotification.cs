/*
 * Tells the eMMC device that power is about to be removed, by writing value 3 to ECSD byte 0x22
 * through CMD6, checking the status for a switch error and then waiting for the card to leave
 * busy. The wait limit comes from ECSD byte 247 scaled by 10, so _EmmcEcsd.EcsdData must already
 * hold the device's ECSD, as EmmcInitCardOperation.ReadExtCsd fills it; Rca must also be set.
 */
using System;
using DataIO.Logger;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using ViperExceptions;

namespace eMMC
{
    [Serializable]
    public class EmmcPowerDownNotification : IRun, IOperation
    {
        private EmmcParameters _parms;
        private SdPhy.ISdApi _api;
        private EmmcEcsdAndCo _EmmcEcsd;

        /// <summary>
        /// Only reads from the objects passed in; Enabled starts true.
        /// </summary>
        public EmmcPowerDownNotification(SdPhy.ISdApi api, EmmcParameters parameters, EmmcEcsdAndCo emmcEcsd)
        {
            _parms = parameters;
            _api = api;
            _EmmcEcsd = emmcEcsd;
            Enabled = true;
        }

        public Boolean Optional
        {
            get { return false; }
        }

        [Configurable("Power Down Notification - Enable", ConfigurationAccess.DriverTest, "To enable or disable the power down notification operation")]
        public bool Enabled { get; set; }

        public string Name
        {
            get { return "Power Down Notification"; }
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
            InfoChipToPowerDown();
        }

        private void InfoChipToPowerDown()
        {
            // For example, a byte value of 25 gives 250 ms; a value of 0 gives 0 and the floor
            // below applies.
            Int64 timeoutMs = (_EmmcEcsd.EcsdData[247] * 10);      // from -> TIMEOUT_VALUE from the ECSD

            // The wait is never shorter than InitTimeoutMs: with 250 from the ECSD and
            // InitTimeoutMs 1000, the wait is 1000 ms.
            if (timeoutMs < _parms.InitTimeoutMs)
            {
                timeoutMs = _parms.InitTimeoutMs;
            }
            UInt32 switchArg = 0x03220300;  //Index 0x22 (power_off_notification), value 0x03; bits 15 to 8

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, switchArg, SdPhy.SdResponseType.R1b, true);

            // The status is read right after the switch and before the busy wait; a set bit 7 in
            // the lowest status byte throws CmdError.
            CheckSwitchResponse();

            // WaitForCardNotBusy returns true on timeout, which is reported as BusyTimeout.
            if (_api.WaitForCardNotBusy(timeoutMs))
            {
                throw new ViperException(ErrorCodes.BusyTimeout, string.Format("DUT{0}: CMD6 - POWER_OFF_NOTIFICATION - Time out error.", _parms.DutId));
            }
        }

        public Boolean Validate(System.Collections.ObjectModel.Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }

        public virtual Boolean Test(System.Collections.ObjectModel.Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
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

        private void CheckSwitchResponse()
        {
            SdPhy.SdResponse rspStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1);
            if ((rspStatus.ResponseData[0] & 0x80) == 0x80)
            {
                throw new ViperException(ErrorCodes.CmdError, string.Format("DUT{0}: CMD6/CMD13 - Previous Switch command failed.", _parms.DutId));
            }
        }
    }
}
