/*
 * Placeholder run operation that, when run, only writes one log line with the DUT id; it sends
 * nothing to the device and just keeps the API, parameters and ECSD object it is given.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace eMMC
{
    [Serializable]
    public class EmmcDummyOperation : IRun
    {
        /// <summary>
        /// Common logger used by all Algo drivers
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private EmmcParameters parms;
        private ISdApi _api;
        private EmmcEcsdAndCo _EmmcEcsd;

        #region IOperation Implementation

        public bool Optional => true;

        #endregion

        [Configurable("eMMC Dummy Operation - Enable", ConfigurationAccess.ReadWrite, "To enable or disable the eMMC Dummy Operation")]
        public bool Enabled { get; set; }
        public string Name => "eMMC Dummy Operation";

        #region IControl Implementation

        public bool ModifiesDevice => false;

        public bool RunSerial => true;

        #endregion

        public EmmcDummyOperation(ISdApi api, EmmcParameters parameters, EmmcEcsdAndCo emmcEcsd)
        {
            parms = parameters;
            _api = api;
            _EmmcEcsd = emmcEcsd;
            // Enabled is an auto-property that defaults to false, so the constructor turns it on;
            // the Configurable attribute exposes it for read-write configuration.
            Enabled = true;
        }

        /// <summary>
        /// Logs one info line tagged with the DUT id and touches neither the device nor the stored
        /// ECSD data.
        /// </summary>
        public void Run()
        {
            Logger.Info("   DUT{0}  ****   NEW V3 Style eMMC Dummy Operation !!!  ****  ", parms.DutId);
        }

        #region IControl Implementation

        /// <summary>
        /// Like Test, Validate returns false without adding errors; GetData, PutData, Get and Put
        /// all return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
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
        public string Get(String msg)
        {
            return null;
        }

        public String Put(String cmd)
        {
            return null;
        }
        #endregion
    }
}
