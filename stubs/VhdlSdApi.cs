// Stand-in for the programmer's SD bus (FPGA design) with an eMMC chip in the socket, simulated in memory.
// It answers the commands the driver sends as an eMMC would, moves data between the host-loaded data
// buffer and the chip, runs a CRC-32 engine over the data moved, and can save the chip to a folder so it
// keeps its contents between runs. The chip is never busy.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;

namespace SdPhy
{
    public class VhdlSdApi : ISdApi
    {
        private const int Page = 512;
        private const uint OutOfRange = 1u << 31, EraseSeqError = 1u << 28, IllegalCommand = 1u << 22;
        private const uint ReadyForData = 1u << 8, SwitchError = 1u << 7;
        private const int Idle = 0, Ready = 1, Ident = 2, Stby = 3, Tran = 4, Data = 5, Rcv = 6;

        // Partitions by PARTITION_CONFIG access value: 0 user, 1-2 boot, 3 RPMB, 4-7 general purpose 1-4.
        private readonly Dictionary<long, byte[]>[] _pages = new Dictionary<long, byte[]>[8];
        private readonly string _folder;
        private byte[] _cid = new byte[16];
        private bool _powered, _switchError, _partitionsActive;
        private int _state = Idle;
        private uint _rca;
        private long _position, _eraseStart = -1, _eraseEnd = -1;
        private bool _ecsdPending, _tuningPending;
        private readonly List<(int Part, long Start, long End)> _secureTrimMarks = new List<(int, long, long)>();
        private byte[] _buffer = Array.Empty<byte>();
        private Crc32 _crc;
        private bool _crcRunning, _crcInsteadOfCompare;
        private uint _tuning;
        private long _latch;

        /// <summary>A chip kept in <paramref name="folder"/> (loaded when it was saved there), or a new chip when null.</summary>
        public VhdlSdApi(string folder = null)
        {
            _folder = folder;
            for (int i = 0; i < _pages.Length; i++)
                _pages[i] = new Dictionary<long, byte[]>();
            if (folder != null && File.Exists(Path.Combine(folder, "ecsd.bin")))
                Load();
            else
                NewChip();
        }

        /// <summary>The chip's extended CSD register as the chip holds it.</summary>
        public byte[] Ecsd { get; private set; } = new byte[512];

        /// <summary>Sampling taps (0-63) outside the chip's data eye: the tuning block read there comes back wrong.</summary>
        public HashSet<int> BadTuningTaps { get; } = new HashSet<int>();

        public SdClock ClockSpeed { get; set; }
        public SdDataMode DataMode { get; set; }
        public SdDataWidth DataWidth { get; set; }
        public bool SimulateData { get; set; }

        /// <summary>The host loads the data of the current slice here before the driver writes or verifies it.</summary>
        public void LoadDataBuffer(byte[] data) => _buffer = data;

        public void SetWriteTimeOut(long timeoutMs, string reason)
        {
        }

        private void NewChip()
        {
            var random = new Random();
            _cid[15] = 0x15;                                   // manufacturer
            _cid[13] = 0x01;                                   // OEM
            "SIMMC1"u8.ToArray().CopyTo(_cid, 7);              // product name, bytes 12..7
            _cid[6] = 0x10;                                    // product revision
            random.NextBytes(_cid.AsSpan(2, 4));               // serial number
            _cid[1] = 0x8C;                                    // manufacturing date
            _cid[0] = 0x01;
            Array.Reverse(_cid, 7, 6);
            Ecsd[192] = 8;                                     // EXT_CSD_REV 5.1
            Ecsd[196] = 0x57;                                  // DEVICE_TYPE: HS200 1.8 V, HS52, HS26
            Ecsd[197] = 0x07;                                  // DRIVER_STRENGTH: types 0, 1 and 2
            BitConverter.GetBytes(0x0747C000u).CopyTo(Ecsd, 212);   // SEC_COUNT
            Ecsd[160] = 0x07;                                  // PARTITIONING_SUPPORT: partitioning, enhanced and extended attributes
            Ecsd[157] = 0x8E; Ecsd[158] = 0x03;                // MAX_ENH_SIZE_MULT
            Ecsd[166] = 0x05;                                  // WR_REL_PARAM
            Ecsd[168] = 32;                                    // RPMB_SIZE_MULT: 4 MB
            Ecsd[221] = 0x10;                                  // HC_WP_GRP_SIZE
            Ecsd[224] = 0x01;                                  // HC_ERASE_GRP_SIZE: 512 kB
            Ecsd[226] = 32;                                    // BOOT_SIZE_MULT: 4 MB
            Ecsd[231] = 0x55;                                  // SEC_FEATURE_SUPPORT: sanitize, secure erase
            Ecsd[247] = 0x0A;                                  // GENERIC_CMD6_TIME
            Ecsd[502] = 0x01;                                  // BKOPS_SUPPORT
            "FW000001"u8.ToArray().CopyTo(Ecsd, 254);          // FIRMWARE_VERSION
        }

        /// <summary>Writes the chip (CID, eCSD and every written page) to its folder.</summary>
        public void Save()
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllBytes(Path.Combine(_folder, "cid.bin"), _cid);
            File.WriteAllBytes(Path.Combine(_folder, "ecsd.bin"), Ecsd);
            for (int part = 0; part < _pages.Length; part++)
            {
                using var writer = new BinaryWriter(File.Create(Path.Combine(_folder, $"partition{part}.bin")));
                foreach (var page in _pages[part])
                {
                    writer.Write(page.Key);
                    writer.Write(page.Value);
                }
            }
        }

        private void Load()
        {
            _cid = File.ReadAllBytes(Path.Combine(_folder, "cid.bin"));
            Ecsd = File.ReadAllBytes(Path.Combine(_folder, "ecsd.bin"));
            for (int part = 0; part < _pages.Length; part++)
            {
                string file = Path.Combine(_folder, $"partition{part}.bin");
                if (!File.Exists(file))
                    continue;
                using var reader = new BinaryReader(File.OpenRead(file));
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                    _pages[part][reader.ReadInt64()] = reader.ReadBytes(Page);
            }
        }

        private int Partition => Ecsd[179] & 7;

        private byte ErasedValue => (byte)(Ecsd[181] == 0 ? 0x00 : 0xFF);

        /// <summary>Size in pages of a partition, from the eCSD; 0 when the chip has none.</summary>
        private long PartitionPages(int part)
        {
            switch (part)
            {
                case 0: return BitConverter.ToUInt32(Ecsd, 212);
                case 1:
                case 2: return Ecsd[226] * 256L;
                case 3: return Ecsd[168] * 256L;
                default:
                    if (!_partitionsActive)
                        return 0;
                    int index = 143 + 3 * (part - 4);
                    long mult = Ecsd[index] | (Ecsd[index + 1] << 8) | (Ecsd[index + 2] << 16);
                    return mult * Ecsd[221] * Ecsd[224] * 1024L;
            }
        }

        private SdApiResponse Status(uint errors, int state)
        {
            if (_switchError)
                errors |= SwitchError;
            uint status = errors | ((uint)state << 9) | ReadyForData;
            return new SdApiResponse { ResponseData = BitConverter.GetBytes(status), Fail = (errors & ~SwitchError) != 0 };
        }

        private static SdApiResponse Long(byte[] data) => new SdApiResponse { ResponseData = (byte[])data.Clone() };

        public SdApiResponse SendCommand(byte cmd, SdResponseType type, bool flag = false) => SendCommand(cmd, 0, type, flag);

        public SdApiResponse SendCommand(byte cmd, uint arg = 0, SdResponseType type = SdResponseType.R1, bool flag = false)
        {
            if (!_powered)
                return new SdApiResponse { Status = SdResponseStatus.Timeout, Fail = true, ResponseString = "No response: the chip has no power" };
            int state = _state;
            switch (cmd)
            {
                case 0:
                    _state = Idle;
                    _position = 0;
                    Ecsd[179] &= 0xF8;
                    return Status(0, Idle);
                case 1:
                    if (_state == Idle)
                        _state = Ready;
                    return new SdApiResponse { ResponseData = BitConverter.GetBytes(0xC0FF8080u) };
                case 2:
                    if (_state != Ready)
                        return Status(IllegalCommand, state);
                    _state = Ident;
                    return Long(_cid);
                // CMD3 is accepted in any powered state in this stub, while an eMMC accepts it
                // only in the identification state.
                case 3:
                    _rca = arg >> 16;
                    _state = Stby;
                    return Status(0, state);
                case 6:
                    Switch((int)(arg >> 24) & 3, (int)(arg >> 16) & 0xFF, (byte)(arg >> 8));
                    return Status(0, state);
                case 7:
                    _state = (arg >> 16) == _rca ? Tran : Stby;
                    return Status(0, state);
                // CMD8 is taken in any state here; an eMMC answers it only in the transfer state.
                case 8:
                    _ecsdPending = true;
                    _state = Data;
                    return Status(0, state);
                case 9:
                    return Long(Csd());
                case 10:
                    return Long(_cid);
                case 12:
                    _state = Tran;
                    return Status(0, state);
                case 13:
                    var status = Status(0, state);
                    _switchError = false;
                    return status;
                // CMD16 and CMD23 are answered but their arguments are ignored, so no block count
                // is set, unlike an eMMC, where CMD23 fixes the length of the next multi-block
                // transfer.
                case 16:
                case 23:
                    return Status(0, state);
                // Only the start address is checked, not the card state, while an eMMC refuses
                // multi-block reads and writes outside the transfer state.
                case 18:
                case 25:
                    if (arg >= PartitionPages(Partition))
                        return Status(OutOfRange, state);
                    _position = arg;
                    _state = cmd == 18 ? Data : Rcv;
                    return Status(0, state);
                case 21:
                    _tuningPending = true;
                    return Status(0, state);
                case 35:
                case 36:
                    if (arg >= PartitionPages(Partition))
                        return Status(OutOfRange, state);
                    if (cmd == 35)
                        _eraseStart = arg;
                    else
                        _eraseEnd = arg;
                    return Status(0, state);
                case 38:
                    return Status(Erase(arg), state);
                // Every other command, CMD17 and CMD24 included, gets an illegal command error in
                // this stub, while an eMMC supports single-block read and write.
                default:
                    return Status(IllegalCommand, state);
            }
        }

        /// <summary>
        /// CMD6: access 1 sets bits, 2 clears bits, 3 writes the byte of the eCSD's modes segment. One-time fields
        /// refuse a second different value, the partition settings (with WR_REL_SET) refuse any change once
        /// PARTITION_SETTING_COMPLETED is set, and HS_TIMING refuses a driver strength that DRIVER_STRENGTH lacks.
        /// </summary>
        private void Switch(int access, int index, byte value)
        {
            if (access == 0)
                return;
            byte old = Ecsd[index];
            byte next = access == 1 ? (byte)(old | value) : access == 2 ? (byte)(old & ~value) : value;
            bool oneTime = (index == 162 || index == 163 || index == 167 || index == 169 || index == 173) && old != 0;
            bool partitioning = (index >= 136 && index <= 155 || index == 167) && (Ecsd[155] & 1) != 0;
            if (index >= 192 || ((oneTime || partitioning) && next != old)
                || (index == 179 && (next & 7) != 0 && PartitionPages(next & 7) == 0)
                || (index == 185 && (Ecsd[197] >> (next >> 4) & 1) == 0))
            {
                _switchError = true;
                return;
            }
            if (index == 165)
                return;    // SANITIZE_START: the erased pages are already gone.
            Ecsd[index] = next;
        }

        private uint Erase(uint arg)
        {
            if (_eraseStart < 0 || _eraseEnd < _eraseStart)
                return EraseSeqError;
            int part = Partition;
            if (arg == 0x80000001u)
                _secureTrimMarks.Add((part, _eraseStart, _eraseEnd));
            else if (arg == 0x80008000u)
            {
                foreach (var mark in _secureTrimMarks)
                    EraseRange(mark.Part, mark.Start, mark.End);
                _secureTrimMarks.Clear();
            }
            else
                EraseRange(part, _eraseStart, _eraseEnd);
            _eraseStart = _eraseEnd = -1;
            return 0;
        }

        private void EraseRange(int part, long start, long end)
        {
            var written = _pages[part];
            if (end - start + 1 >= written.Count)
            {
                foreach (long page in new List<long>(written.Keys))
                    if (page >= start && page <= end)
                        written.Remove(page);
            }
            else
            {
                for (long page = start; page <= end; page++)
                    written.Remove(page);
            }
        }

        /// <summary>The CSD: structure 1.2, spec version 4, sector addressed (C_SIZE 0xFFF).</summary>
        private static byte[] Csd()
        {
            var csd = new byte[16];
            csd[15] = 0xD0;
            csd[8] = 0xFF;
            csd[9] = 0x03;
            csd[7] = 0xC0;
            csd[0] = 0x01;
            return csd;
        }

        private byte[] ReadPage(long page)
        {
            if (_pages[Partition].TryGetValue(page, out var data))
                return (byte[])data.Clone();
            var erased = new byte[Page];
            Array.Fill(erased, ErasedValue);
            return erased;
        }

        private void Crc(ReadOnlySpan<byte> data)
        {
            if (_crcRunning)
                _crc.Append(data);
        }

        public bool WaitForCardNotBusy(long timeoutMs) => false;

        public void SetCrcLoadValue(uint value, DutCrcMode mode)
        {
            _crcRunning = mode != DutCrcMode.NoCrc;
            _crcInsteadOfCompare = mode == DutCrcMode.ENGINE_INTO_CHECK_AGAINST_BUFFER;
            if (_crcRunning)
                _crc = new Crc32();
        }

        public long GetCrcResultRegisterValue() => _crc == null ? 0 : _crc.GetCurrentHashAsUInt32();

        /// <summary>The failure of a transfer of <paramref name="pages"/> pages, or null when the chip can make it.</summary>
        private SdApiResponse Refused(int state, long pages, string what, bool fromBuffer)
        {
            string error = _state != state ? $"{what} failed: no {(state == Rcv ? "write" : "read")} command"
                : _position + pages > PartitionPages(Partition) ? $"{what} failed: page {_position + pages - 1} is out of range"
                : fromBuffer && _buffer.Length < pages * Page ? $"{what} failed: the data buffer holds {_buffer.Length} bytes, {pages * Page} needed"
                : null;
            return error == null ? null : new SdApiResponse { Fail = true, ResponseString = error };
        }

        public SdApiResponse BeginWriteData(long slices, long pageSize)
        {
            var refused = Refused(Rcv, slices * pageSize / Page, "Write", true);
            if (refused != null)
                return refused;
            for (long i = 0; i < slices * pageSize / Page; i++)
            {
                var data = _buffer.AsSpan((int)(i * Page), Page);
                Crc(data);
                _pages[Partition][_position++] = data.ToArray();
            }
            return new SdApiResponse();
        }

        public SdApiResponse EndWriteData(long timeoutMs) => new SdApiResponse();

        public SdApiResponse BeginVerifyData(long slices, long pageSize, long sliceSize, long sliceOffset = 0)
        {
            var refused = Refused(Data, slices * pageSize / Page, "Verify", !_crcInsteadOfCompare);
            if (refused != null)
                return refused;
            for (long i = 0; i < slices * pageSize / Page; i++)
            {
                long page = _position++;
                byte[] data = ReadPage(page);
                Crc(data);
                if (!_crcInsteadOfCompare && !data.AsSpan().SequenceEqual(_buffer.AsSpan((int)(i * Page), Page)))
                    return new SdApiResponse { Fail = true, ResponseString = $"Verify failed at page {page}" };
            }
            return new SdApiResponse();
        }

        public SdApiResponse EndVerifyData(long timeoutMs, long x = 0) => new SdApiResponse();

        public SdApiResponse ReadData(long slices, long sliceSize, byte[] data, long timeoutMs)
        {
            var refused = Refused(Data, slices * sliceSize / Page, "Read", false);
            if (refused != null)
                return refused;
            for (long i = 0; i < slices * sliceSize / Page; i++)
            {
                byte[] page = ReadPage(_position++);
                Crc(page);
                page.CopyTo(data, i * Page);
            }
            return new SdApiResponse();
        }

        public SdApiResponse ReadDataEcsd(long blocks, long blockSize, byte[] data, long timeoutMs)
        {
            var status = ReadPageWithFifo(out byte[] page, false);
            if (status.Fail)
                return new SdApiResponse { Fail = true, ResponseString = "eCSD read failed: no CMD8", ResponseValue = 1 };
            page.CopyTo(data, 0);
            return new SdApiResponse();
        }

        /// <summary>Reads the block the last command started: the eCSD after CMD8, else the next page.</summary>
        public SdStatus ReadPageWithFifo(out byte[] data, bool b1, bool b2 = false)
        {
            data = new byte[Page];
            if (_ecsdPending)
            {
                Ecsd.CopyTo(data, 0);
                _ecsdPending = false;
                _state = Tran;
                return new SdStatus();
            }
            if (_state != Data)
                return new SdStatus { Fail = true };
            data = ReadPage(_position++);
            return new SdStatus();
        }

        /// <summary>Reads the tuning block after CMD21 (the pattern for the current bus width), else the next block.</summary>
        public void ReadPageWithFifoNoCrc(out byte[] data, bool b, int length)
        {
            if (!_tuningPending)
            {
                ReadPageWithFifo(out data, b);
                return;
            }
            _tuningPending = false;
            data = new byte[length];
            // The 4-bit tuning pattern; on an 8-bit bus each of its nibbles is sent on all eight lines.
            byte[] pattern = Convert.FromHexString("FF0FFF00FFCCC3CCC33CCCFFFEFFFEEFFFDFFFDDFFFBFFFBBFFF7FFF77F7BDEF" +
                "FFF0FFF00FFCCC3CCC33CCCFFFEFFFEEFFFDFFFDDFFFBFFFBBFFF7FFF77F7BDE");
            bool badTap = BadTuningTaps.Contains((int)(_tuning >> 10 & 31) + (int)(_tuning >> 17 & 1) * 32);
            for (int i = 0; i < length && i < pattern.Length * 2; i++)
            {
                if (DataWidth != SdDataWidth.Eight)
                    data[i] = i < pattern.Length ? pattern[i] : (byte)0;
                else
                    data[i] = (byte)(((pattern[i / 2] >> (i % 2 == 0 ? 4 : 0)) & 0xF) * 0x11);
                if (badTap)
                    data[i] ^= 0xFF;
            }
        }

        public void SetTuningValue(uint value) => _tuning = value;

        public uint GetTuningValues() => _tuning;

        public void SetLatchRegisterValue(long value) => _latch = value;

        public long GetLatchRegisterValue() => _latch;

        public void ResetCommandInterface()
        {
            _ecsdPending = _tuningPending = false;
        }

        public void VccPowerUp(float volts)
        {
            if (_powered)
                return;
            _powered = true;
            _state = Idle;
            // Volatile fields start over; partition settings completed before this power-up take effect.
            Ecsd[34] = 0;
            Ecsd[175] = 0;
            Ecsd[179] &= 0xF8;
            Ecsd[183] = 0;
            Ecsd[185] = 0;
            _partitionsActive = (Ecsd[155] & 1) != 0;
        }

        public void VioPowerUp(float volts)
        {
        }

        public void VccPowerDown() => _powered = false;

        public void VioPowerDown()
        {
        }

        public bool ReadPin(string pin) => true;

        public void StopClock()
        {
        }
    }
}
