/*
 * Returns the card to idle and removes power. Run sends CMD0 twice with 1 ms pauses, resets the
 * host command interface and then powers down Vcc before Vio. It waits 100 ms before returning, so
 * the next step starts with both rails off for at least that long. The flags report the step as
 * required, not modifying the device and not needing serial execution.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using SdPhy;
using DataIO.Viper.DriverInterface.Driver;

namespace Sd
{
    [Serializable]
    public class SdPowerDownOperation : IRun
    {
        private readonly ISdApi _api;
        public bool DeviceProgrammingSuccessful { get; set; }

        public SdPowerDownOperation(ISdApi api, SdParameters parameters)
        {
            _api = api;
        }

        public void Run()
        {
            _api.SendCommand(SdCommand.CMD0GoIdle, SdResponseType.NoResponseShort);
            Thread.Sleep(1);
            _api.SendCommand(SdCommand.CMD0GoIdle, SdResponseType.NoResponseShort);
            Thread.Sleep(1);
            // The interface is reset only after both CMD0 commands have gone out, and before power
            // is removed.
            _api.ResetCommandInterface();

            _api.VccPowerDown();
            _api.VioPowerDown();
            Thread.Sleep(100);
        }

        #region IOperation Implementation
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional => false;

        private bool _enabled = true;
        public bool Enabled { get => _enabled; set => _enabled = value; }

        public string Name => "Power Down";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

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
