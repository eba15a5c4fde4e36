using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace Sd
{
    /// <summary>
    /// Brings an eMMC card from idle to a selected state, then switches it to high speed and sets
    /// its bus width. When Simulate is set, nothing is sent and the parameters are left as they
    /// are.
    /// </summary>
    [Serializable]
    public class EmmcInitOperation : IRun, IOperation
    {
        private ISdApi _api;
        private SdParameters _parms;
        private bool _enabled = true;

        public EmmcInitOperation(ISdApi api, SdParameters parms)
        {
            _api = api;
            _parms = parms;
        }

        /// <summary>
        /// Run
        /// </summary>
        public void Run()
        {
            // Identification runs with the host at 400 kHz SDR. CMD0 is sent five times with no
            // response, so there is nothing to check. Later steps depend on this order: CMD3 sets
            // Rca for CMD9 and CMD7, and CMD6 is sent only after CMD7 has selected the card.
            if (!_parms.Simulate)
            {
                //set the api parameters
                this._api.ClockSpeed = SdClock.Clock400kHz;
                this._api.DataMode = SdDataMode.SDR;

                //GoIdle CMD0 
                for (int i = 0; i < 5; i++)
                    this._api.SendCommand(SdCommand.CMD0GoIdle, SdResponseType.NoResponse); //Put into Idle State 

                //Init Card
                InitCard();

                //Get CID
                GetCid();

                //GetRCA
                GetRca();

                //GetCSD
                GetCsd();

                //Select Card
                SelectCard();

                //SetHighSpeedMode (MMC Only CMD6)
                SetHighSpeedMode();

                //SetBus Mode x1, x8
                SetBusMode();
            }
        }

        //MMC Only
        private void SetHighSpeedMode()
        {
            // Access 3, index 185, value 1 pack as 0x03 << 24 | 0xB9 << 16 | 0x01 << 8.
            this._api.SendCommand(SdCommand.SwitchFunc, 0x03B90100, SdResponseType.R1b);
            // CMD6 answers with R1b, so the next command waits until the card releases busy or
            // BusyTimeoutMs runs out.
            this._api.WaitForCardNotBusy(this._parms.BusyTimeoutMs);
            //CMD6 access =3, index=185, vaule = 1
        }

        //MMC Only
        private void SetBusMode()
        {
            //CMD6 access =3, index=183, vaule = 2
            //CMD6 access =3, index=183, vaule = 6
            uint arg = 0x03B70000;
            // The value byte starts at bit 8. DDR adds 4 and the width adds 2 (8-bit), 1 (4-bit) or
            // 0 (1-bit). For example, DDR with 8 bits gives value 6 and the argument 0x03B70600.
            if (this._parms.DataMode == SdDataMode.DDR)
            {
                arg += (1 << 10);
            }

            if (this._parms.DataWidth == SdDataWidth.Bit8)
            {
                arg += (1 << 9); //index =183 value = 2
            }
            else if (this._parms.DataWidth == SdDataWidth.Four)
            {
                arg += (1 << 8);//index =183 value = 1
            }

            this._api.SendCommand(SdCommand.SwitchFunc, arg, SdResponseType.R1b);
            this._api.WaitForCardNotBusy(this._parms.BusyTimeoutMs);
        }

        //GetCSD
        private void GetCsd()
        {
            //CMD9SendCsd
            this._api.SendCommand(SdCommand.SendCsd, this._parms.Rca,
                SdResponseType.LongResponse, false);
        }

        //GetCid
        private void GetCid()
        {
            SdResponse resp = this._api.SendCommand(SdCommand.CMD2SendCid, this._parms.Rca,
                SdResponseType.LongResponse, false);

            //save on the Cash
            this._parms.Cid = resp.ResponseData;
        }

        //InitCard (CMD1)
        private void InitCard()
        {
            //HCS
            //Take the Voltage From the Run Time
            //Voltage -> Data Bits
            uint arg = 0x40000000;
            // For 1.8 V, 0x80 is ORed into the HCS argument. For 3.3 V, the argument is replaced
            // as a whole. Any other voltage throws before CMD1 is sent.
            switch (this._parms.IoVoltage)
            {
                case SdVoltage.v1_8:
                    arg |= 0x80;
                    break;
                case SdVoltage.v3_3:
                    arg = 0x40FC0000;
                    break;
                default:
                    throw new Exception("Unsupported IoVoltage");
            }

            // The deadline alone does not end the loop. It also needs more than 10 passes, and
            // then one more attempt is made. So at least 13 CMD1 are sent even when InitTimeoutMs
            // is 0.
            DateTime timeout = DateTime.Now + TimeSpan.FromMilliseconds(this._parms.InitTimeoutMs);
            SdResponse resp;
            int initLoopCount = 0;
            bool forceTimeout = false;
            while (true)
            {
                resp = this._api.SendCommand(SdCommand.CMD1SendOpCond, arg, SdResponseType.R3, true);

                // A timed-out or empty response counts as not ready yet.
                if (resp.Status != SdResponseStatus.Timeout && resp.ResponseData != null)
                {
                    // Byte 3 holds response bits 31-24. The loop ends only once bit 31 is set.
                    if ((resp.ResponseData[3] & 0x80) != 0x00)
                        break;
                }

                if (forceTimeout)
                    throw new Exception("Sd card timed out during initalize");

                if (DateTime.Now > timeout && initLoopCount > 10)
                    forceTimeout = true; //it needs to go through the loop one more time

                initLoopCount++;
            } //While (true)
        }

        //GetRCA
        private void GetRca()
        {
            //Set the RCA, keep it in the Parameters for the card
            //CMD3: the host assigns the relative address in the upper 16 bits of the argument.
            this._parms.Rca = 0x00010000;
            this._api.SendCommand(SdCommand.SendRca, this._parms.Rca, SdResponseType.ShortResponse);

            //CMD9 - Read the CSD
            this._api.SendCommand(SdCommand.SendCsd, this._parms.Rca, SdResponseType.LongResponse);
        }

        //GetStatus
        private void GetStatus()
        {
            SdResponse resp = this._api.SendCommand(SdCommand.SendStatus, this._parms.Rca,
                SdResponseType.ShortResponse);

            int state = (resp.ResponseData[1] >> 1) & 0xF;
            Console.WriteLine($"CMD13 Stat (31-0): {resp.ResponseData[3]:X} {resp.ResponseData[2]:X} {resp.ResponseData[1]:X} {resp.ResponseData[0]:X} - STATE: {state}");
        }

        //Select Card (Puts it into Transfer Mode)
        private void SelectCard()
        {
            //CMD7 - Put Into Transfer Mode
            this._api.SendCommand(SdCommand.SelectCard, this._parms.Rca, SdResponseType.R1b);
            this._api.WaitForCardNotBusy(this._parms.BusyTimeoutMs);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional { get { return false; } }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Emmc Initialize"; }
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
