/*
 * Pauses a device sequence for one second while issuing no device commands of its own. Validate
 * always passes, Test always reports false, the data and message methods return null, and Enabled
 * only stores a flag that nothing in this class reads.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace Sd
{
    [Serializable]
    public class SdDelayOperation : IRun, IOperation
    {
        private readonly ISdApi _api;

        public float VccVoltage { get; set; }

        public float VioVoltage { get; set; }

        private bool _enabled = true;

        public SdDelayOperation(ISdApi api)
        {
            _api = api;
        }
        /// <summary>
        /// Run
        /// </summary>
        public void Run()
        {
            // Thread.Sleep blocks the calling thread for a fixed 1000 ms; the length does not
            // depend on VccVoltage, VioVoltage or Enabled, so callers must skip disabled
            // operations themselves.
            Thread.Sleep(1000);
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
            get { return "Power Down Delay"; }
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
    }
}
