/*
 * Powers the card by raising Vcc first and then Vio to the voltages held in the two properties,
 * then waits 10 ms before Run returns.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using SdPhy;
using DataIO.Viper.DriverInterface.Driver;

namespace Sd
{
    [Serializable]
    public class SdPowerUpOperation : IRun
    {
        private readonly ISdApi _api;
        /// <summary>
        /// Both voltages default to 3.3 V and are read only when Run is called, so changes made
        /// after construction and before Run take effect.
        /// </summary>
        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }

        public SdPowerUpOperation(ISdApi api)
        {
            VccVoltage = 3.3f;
            VioVoltage = 3.3f;
            _api = api;
        }

        public void Run()
        {
            _api.VccPowerUp(VccVoltage);
            _api.VioPowerUp(VioVoltage);
            Thread.Sleep(10);
        }

        #region IOperation Implementation
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional => false;

        private bool _enabled = true;
        public bool Enabled { get => _enabled; set => _enabled = value; }

        public string Name => "Power Up";

        public bool ModifiesDevice => true;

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
