/*
 * Moves an eMMC card and the host into a faster bus mode through CMD6 writes to card register
 * bytes, then sets the host clock, data mode and width from the parameters. Nothing is sent while
 * Simulate is true. For HS types, the order is: bus width without DDR, HS_TIMING=2, the host
 * clock, then for Ddr only the DDR width and HS_TIMING=3, and last the host mode and width. For
 * other types, the order is: HS_TIMING=1, then the bus width including any DDR flag, a printed
 * status read, and then the host settings. Busy waits follow each switch, and failed checks raise
 * ViperException.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using ViperExceptions;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Sd;
using SdPhy;

namespace eMMC
{
    /// <summary>
    /// Embedded MultiMedia Card (eMMC) Set High Speed Mode Operation. 
    /// </summary>
    [Serializable]
    public class EmmcSetHighSpeedModeOperation : IRun, IOperation
    {
        /// <summary>
        /// One object carries both the card commands and the host-side settings (clock, data mode,
        /// width, simulation flag).
        /// </summary>
        private ISdApi _api;
        private EmmcParameters _parms;


        /// <summary>
        /// eMMC Set High Speed Mode Operation.
        /// </summary>
        public EmmcSetHighSpeedModeOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            // Enabled starts true; Run itself does not check it.
            Enabled = true;
        }

        #region IOperation Members

        public bool Optional => false;

        [Configurable("Initialize High Speed Mode - Enable", ConfigurationAccess.SpecialOperator,
            "To enable or disable the high speed setup operation")]
        public bool Enabled { get; set; }
        public string Name => "Initialize High Speed Mode";
        /// <summary>
        /// True because every path through Run that sends commands writes the card's mode bytes
        /// with CMD6.
        /// </summary>
        public bool ModifiesDevice => true;

        #endregion
        #region IRun Members

        public bool RunSerial => false;

        public void Run()
        {
            // When Simulate is true, Run returns without sending commands or changing any host
            // setting, including SimulateData.
            if (_parms.Simulate == false)
            {
                if (_parms.IsHsType)
                {
                    // This check comes before any command, so an unknown IO voltage aborts with
                    // the card still in its earlier mode.
                    if (_parms.IoVoltage == SdVoltage.Unknown)
                    {
                        throw new Exception("Unsupported IoVoltage");
                    }

                    Console.WriteLine("S E T   H S 2 0 0   /   H S 4 0 0   M o d e ");

                    // This sets the width without the DDR flag. For DDR, CheckHs400Mode adds the
                    // flag to the width before its HS_TIMING=3 switch.
                    Set4Or8BitBusMode();
                    // HS_TIMING=2 is written while the host is still at its old clock. The clock
                    // is raised only after that switch has cleared busy.
                    SetHSxxxMode();
                    // The clock is set before CheckHs400Mode, so for Ddr the two HS400 switch
                    // commands are sent at the new clock.
                    _api.ClockSpeed = _parms.ClockSpeed;
                    CheckHs400Mode();

                    // The host data mode and width are changed only after the card has finished
                    // all CMD6 switches.
                    _api.DataMode = _parms.DataMode;
                    _api.DataWidth = _parms.DataWidth;

                    _api.SimulateData = _parms.Simulate;
                }
                else
                {
                    Console.WriteLine("S E T   H i g h   S p e e d   M o d e ");

                    // HS_TIMING is set before the bus width, so the card is already in high-speed
                    // timing when any DDR width is requested.
                    SetHighSpeedMode();
                    SetBusMode();
                    // Only prints the card state; nothing here checks the state value.
                    GetStatus();
                    _api.ClockSpeed = _parms.ClockSpeed;
                    _api.DataMode = _parms.DataMode;
                    _api.DataWidth = _parms.DataWidth;
                    _api.SimulateData = _parms.Simulate;
                }
            }
        }

        private void SetHighSpeedMode()
        {
            Console.WriteLine("   CMD6: Set High Speed Mode");

            // Neither wait result is checked in this method. The only failure it raises is the
            // SWITCH_ERROR test after CMD13.
            _api.WaitForCardNotBusy(_parms.BusyTimeoutMs);

            // CMD6 argument layout: bits 25:24 = 3 (write byte), bits 23:16 = index 0xB9
            // (HS_TIMING), bits 15:8 = the value, here 1.
            const uint arg = 0x03b9_0100;

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1B, false);
            _api.WaitForCardNotBusy(_parms.BusyTimeoutMs);

            //Send Status
            SdResponse cmd13Res = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);
            // ResponseData[0] holds status bits 7:0, as the [3] to [0] order for bits 31-0 in the
            // message shows. Bit 7 (0x80) is SWITCH_ERROR, which the card sets when it did not
            // accept the switch.
            if ((cmd13Res.ResponseData[0] & 0x80) == 0x80)
            {
                throw new ViperException(ErrorCodes.UnexpectedDeviceResponse,
                    $"DUT{_parms.DutId}: CMD6 - Switch Error: SetHighSpeedMode - CMD13 Stat (31-0): {cmd13Res.ResponseData[3]:X} {cmd13Res.ResponseData[2]:X} {cmd13Res.ResponseData[1]:X} {cmd13Res.ResponseData[0]:X}");
            }
        }

        /// <summary>
        /// Set Bus Mode
        /// </summary>
        private void SetBusMode()
        {
            // Index 0xB7 is BUS_WIDTH, and the value byte is built by addition: 4-bit adds 1,
            // 8-bit adds 2, and DDR adds 4. For example, Ddr with Eight gives 0x03B70000 + 0x400 +
            // 0x200 = 0x03B70600, while Sdr with Four gives 0x03B70100.
            const uint EMMC_BUS_MODE1 = 0x03B70000;
            const uint EMMC_BUS_MODE4 = 0x100;
            const uint EMMC_BUS_MODE8 = 0x200;
            const uint EMMC_BUS_MODE_DDR = 0x400;

            uint arg = EMMC_BUS_MODE1;

            if (_parms.DataMode == SdDataMode.Ddr)
            {
                arg += EMMC_BUS_MODE_DDR;
            }


            // Any width other than Eight, a one-bit width included, is sent as 4-bit.
            if (_parms.DataWidth == SdDataWidth.Eight)
            {
                arg += EMMC_BUS_MODE8;
            }
            else
            {
                arg += EMMC_BUS_MODE4;
            }

            // A true result from WaitForCardNotBusy is treated as a timeout, both before and after
            // the switch.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs) == true)
            {
                throw new ViperException(ErrorCodes.CommandTimeout,
                    $"DUT{_parms.DutId} - SetBusMode: CMD12 - EndRange - Time out error.");
            }

            // The CMD6 response is kept but never read; success is judged from the CMD13 status
            // after the busy wait.
            SdResponse cmd6Res = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1B, false);

            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs) == true)
            {
                throw new ViperException(ErrorCodes.CommandTimeout,
                    $"DUT{_parms.DutId} - SetBusMode: CMD6 - EndRange - Time out error.");
            }

            //Send Status
            SdResponse cmd13Res = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);
            if ((cmd13Res.ResponseData[0] & 0x80) == 0x80)
            {
                throw new ViperException(ErrorCodes.UnexpectedDeviceResponse,
                    $"DUT{_parms.DutId}: CMD6 - Switch Error: SetBusMode - CMD13 Stat (31-0): {cmd13Res.ResponseData[3]:X} {cmd13Res.ResponseData[2]:X} {cmd13Res.ResponseData[1]:X} {cmd13Res.ResponseData[0]:X}");
            }
        }

        private void GetStatus()
        {
            SdResponse cmd13Res = _api.SendCommand(SdCommand.SendStatus, _parms.Rca, SdResponseType.R1, false);

            // >> binds tighter than &, so this is (byte1 >> 1) & 0xF, which is status bits 12:9
            // (CURRENT_STATE). For example, byte1 = 0x09 gives 4, the transfer state.
            int state = (cmd13Res.ResponseData[1]) >> 1 & 0xF;

            Console.WriteLine("   CMD13 Stat (31-0): {0:X} {1:X} {2:X} {3:X} - STATE: {4}", cmd13Res.ResponseData[3],
                cmd13Res.ResponseData[2], cmd13Res.ResponseData[1], cmd13Res.ResponseData[0], state);
        }

        /// <summary>
        /// Builds the same width argument as SetBusMode but never adds the DDR flag: 0x03B70200 for
        /// Eight and 0x03B70100 otherwise. There is no busy wait before the command and no CMD13
        /// check afterwards.
        /// </summary>
        private void Set4Or8BitBusMode()
        {
            const uint EMMC_BUS_MODE1 = 0x03B70000;
            const uint EMMC_BUS_MODE4 = 0x100;
            const uint EMMC_BUS_MODE8 = 0x200;

            uint arg = EMMC_BUS_MODE1;

            if (_parms.DataWidth == SdDataWidth.Eight)
            {
                arg += EMMC_BUS_MODE8;
            }
            else
            {
                arg += EMMC_BUS_MODE4;
            }

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1B, false);

            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs) == true)
            {
                throw new ViperException(ErrorCodes.CardBusy,
                    $"DUT{_parms.DutId}: CMD6 - Set 4- 8-Bit Mode - Time out error.");
            }
        }

        private void SetHSxxxMode()
        {
            Console.WriteLine("   CMD6: Setup HS200/400 Mode");

            // Writes value 2 to HS_TIMING (index 0xB9), which selects HS200 timing.
            const uint arg = 0x03b9_0200;

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1B, false);

            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs) == true)
            {
                throw new ViperException(ErrorCodes.CardBusy,
                    $"DUT{_parms.DutId}: CMD6 - Set HSxxx Mode - Time out error.");
            }
        }

        /// <summary>
        /// For Ddr only, sets the bus width with the DDR flag and then HS_TIMING = 3 (HS400) after
        /// the clock change. For any other data mode the card stays in HS200.
        /// </summary>
        private void CheckHs400Mode()
        {
            if (_parms.DataMode == SdDataMode.Ddr)
            {
                Console.WriteLine("   CMD6: Setup 400 Mode");

                // 0x03B70600 is BUS_WIDTH value 6, which is 8-bit DDR. It is sent whatever
                // DataWidth is configured.
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, 0x03B70600, SdResponseType.R1B, false);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs) == true)
                {
                    throw new ViperException(ErrorCodes.CardBusy,
                        $"DUT{_parms.DutId}: CMD6 - Set 8-Bit DDR Mode - Time out error.");
                }

                const uint arg = 0x03b9_0300;

                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1B, false);

                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs) == true)
                {
                    throw new ViperException(ErrorCodes.CardBusy,
                        $"DUT{_parms.DutId}: CMD6 - Set HS400 Mode - Time out error.");
                }
            }
        }

        private void BusTuning()
        {
            // 512 bytes matches the single 0x200-byte block that ReadData fetches below.
            byte[] buf = new byte[512];

            //Send Block - Data test
            SdResponse tuningResponse = _api.SendCommand(SdCommand.SendTuningBlock, SdResponseType.R1, false);

            Console.WriteLine("   CMD8  Stat (31-0): {0:X} {1:X} {2:X} {3:X}",
                tuningResponse.ResponseData[3], tuningResponse.ResponseData[2], tuningResponse.ResponseData[1], tuningResponse.ResponseData[0]);

            _api.ReadData(1, 0x200, buf, _parms.BusyTimeoutMs);
            Console.WriteLine("   CMD8  T[1]{0:X} - T[3]{1:X} - T[11]{2:X} - T[14]{3:X} ", buf[0], buf[2], buf[10],
                buf[13]);
        }

        /// <summary>
        /// Validate and Test always return false and add no errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// GetData, PutData, Get and Put ignore their input and return null.
        /// </summary>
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
        #endregion

        #region Constants


        /// <summary>
        /// A single static logger is shared by all instances and can be used by derived types.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #endregion
    }
}
