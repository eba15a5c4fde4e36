// Stand-in for the programmer's SD bus interface (the FPGA design and its driver): the types the driver
// calls. VhdlSdApi.cs holds the bus itself with a simulated eMMC chip in the socket.
using DataIO.Logger;

namespace SdPhy
{
    /// <summary>Response formats; names that mean the same format share a value.</summary>
    public enum SdResponseType
    {
        None = 0, NoResponse = 0, NoResponseShort = 0,
        R1 = 1, R1Status = 1, ResponseR1 = 1, Short = 1, Short48 = 1, ShortResponse = 1, Normal48 = 1, Type1 = 1,
        R1b = 2, R1B = 2, R1bStatus = 2, ResponseR1B = 2, ShortBusy = 2, Short48Busy = 2, Type1b = 2,
        R2 = 3, Long136 = 3, LongResponse = 3,
        LongBusy = 4,
        R3 = 5,
        R6 = 6, Normal6 = 6,
        Normal7 = 7
    }

    public enum SdResponseStatus { Pass, Timeout }

    /// <summary>Bus clocks; names of the same clock share a value.</summary>
    public enum SdClock
    {
        Normal = 1, NORMALCLOCK = 1,
        TurboBoost = 2,
        _250KHz = 250,
        Clock400kHz = 400, ClockRate400KHz = 400, ISA_400kHz = 400,
        _25MHz = 25000,
        Clock50MHz = 50000, _50MHz = 50000,
        Clock100MHz = 100000, _100MHz = 100000,
        Clock200MHz = 200000
    }

    public enum SdDataMode
    {
        Sdr = 0, SDR = 0,
        Ddr = 1, DDR = 1,
        Hs400 = 2,
        StrobeOff = 3,
        OFF = 4,
        PIO = 5
    }

    /// <summary>Data bus width in lines.</summary>
    public enum SdDataWidth
    {
        One = 1,
        Four = 4, Width4Bit = 4,
        Eight = 8, Bit8 = 8, Width8Bit = 8, d08Bit = 8, _8BitBus = 8
    }

    public enum SdVoltage
    {
        Unknown = 0,
        Low = 180, Volt180 = 180, v1_8 = 180,
        Volt300 = 330, v3_3 = 330, _3_300V = 330, s31to33 = 330
    }

    /// <summary>
    /// CRC engine modes. Off modes stop the engine (its result stays readable); Write and Read modes
    /// start a new CRC-32 over the data moved; CheckAgainstBuffer also starts one, and verify reads then
    /// feed the engine without comparing with the data buffer.
    /// </summary>
    public enum DutCrcMode
    {
        NoCrc = 0, None = 0, InitToZero = 0, CRC_OFF = 0, ENGINE_CLOSED = 0,
        CalcCrc = 1, InitToMaxIntWrite = 1, CRC_ON = 1, Write = 1,
        PreloadCrc = 2, InitToMaxInt = 2, CRC_ON_DATA = 2, Read = 2, ENGINE_LOAD = 2,
        ENGINE_INTO_CHECK_AGAINST_BUFFER = 3
    }

    public class SdResponse
    {
        public SdResponseStatus Status { get; set; }
        public byte[] ResponseData { get; set; } = new byte[4];
    }

    public class SdApiResponse : SdResponse
    {
        public bool Fail { get; set; }
        public string ResponseString { get; set; } = "";
        public long ResponseValue { get; set; }
    }

    public class SdStatus
    {
        public bool Fail { get; set; }
    }

    public static class SdFpgaDesign
    {
        public static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    public interface ISdApi
    {
        SdClock ClockSpeed { get; set; }
        SdDataMode DataMode { get; set; }
        SdDataWidth DataWidth { get; set; }
        bool SimulateData { get; set; }

        SdApiResponse SendCommand(byte cmd, uint arg = 0, SdResponseType type = SdResponseType.R1, bool flag = false);
        SdApiResponse SendCommand(byte cmd, SdResponseType type, bool flag = false);
        bool WaitForCardNotBusy(long timeoutMs);
        void SetCrcLoadValue(uint value, DutCrcMode mode);
        long GetCrcResultRegisterValue();
        SdApiResponse BeginWriteData(long slices, long pageSize);
        SdApiResponse EndWriteData(long timeoutMs);
        SdApiResponse BeginVerifyData(long slices, long pageSize, long sliceSize, long sliceOffset = 0);
        SdApiResponse EndVerifyData(long timeoutMs, long x = 0);
        SdApiResponse ReadData(long slices, long sliceSize, byte[] data, long timeoutMs);
        SdApiResponse ReadDataEcsd(long blocks, long blockSize, byte[] data, long timeoutMs);
        SdStatus ReadPageWithFifo(out byte[] data, bool b1, bool b2 = false);
        void ReadPageWithFifoNoCrc(out byte[] data, bool b, int length);
        void SetTuningValue(uint value);
        uint GetTuningValues();
        void SetLatchRegisterValue(long value);
        long GetLatchRegisterValue();
        void ResetCommandInterface();
        void VccPowerUp(float volts);
        void VioPowerUp(float volts);
        void VccPowerDown();
        void VioPowerDown();
        bool ReadPin(string pin);
        void StopClock();
    }
}
