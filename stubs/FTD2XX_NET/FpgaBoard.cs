// Stand-in for the RapidScope FPGA board that sits behind the FTDI chip: the one device that FTDI
// lists and opens ("RapidScope FPGA A", ID 0x04036010), the command packets the host writes to it
// and the stream of 510-byte frames it sends back.
//
// Command packets (CommandPacket.ToBinary): 0x02, length (2), command type (2), request id (2),
// code type, cycles, loop control, program update, number of batch commands (2), then each batch
// command as Command1, Command2, Addr (2), Data (4), and 0x1A; multi-byte fields little-endian.
// A packet whose command type has the main loop bit (0x0200) is the main loop's program: it
// replaces the sampling channels. Any other packet runs its batch commands at once:
// - 0x01 resets the FPGA (request ids, responses, sampling and divider back to their start);
// - 0x30 drives the target's debug interface (Target.cs), by Command2: 0x00 writes the host
//   register Addr, 0x01 reads it (1 byte); 0x40 | (size - 1) << 1 writes and 0x41 | (size - 1) << 1
//   reads size bytes of memory at Addr (0x80: extended memory); 0x51 polls the memory byte at Addr
//   until it masked (Data bits 8-15) equals Data bits 0-7; 0x20/0x21 set/get the clock divider;
//   0x70/0x71 set/get the polling timeout (4 bytes); 0x30 resets the debug interface;
// - 0x20 reads FPGA information: Command2 is the item | 0x80 (Command2.VERSION): 0x00 RTL version,
//   0x10 model, 0x20 project version, 0x40 to 0x70 the user text, four characters each (4 bytes);
// - 0x0C sends a byte (Data) to the target's UART monitor; 0x10 with Command2 0x05 runs the sent
//   bytes as a write (address, size, data: memory written), 0x0C with Command2 0x01 as a read
//   (0xFE, 0x02, address, size: size memory bytes read back);
// - the others (0x10 value writes, 0x11, 0x12, 0x13, 0x1C, 0x1D) have no effect here.
// Bytes read come back in order, little-endian, in the response's Data (bytes 0-7) and Data2
// (bytes 8-15). A packet with a request id puts the id, with the data, into the interrupt slot
// (command type bit 0x0004) or the main loop slot (bit 0x0200) of every later frame, until the
// next such packet; an FPGA reset clears both to 0.
//
// Frames (DataPacketLoader): [0] 0x02, [1-2] length 510, [3] reset flag 0, [4-5] interrupt
// response id, [6] its error flag (0x04 unknown command, 0x08 polling timeout), [7-14] Data,
// [15-22] Data2, [23-24] main loop response id, [25] error flag 0, [26] SRAM empty, [27] overflow
// 0, [28-31] SRAM capacity, [32-35] SRAM start, [36-39] SRAM end, [40-43] SRAM read point,
// [44-507] up to 29 main loop records of 16 bytes (0x55, time in us (4), channel, size,
// offset 0, data (4), 4 zero bytes), [509] 0x1A. Records come from the sampling channels that
// the main loop program sets up (channel bit, size, and the address from Addr 2/3 writes or the
// 0x4F/0xCF read): one whenever a channel's 4 bytes of memory differ from the last record's.
//
// The board sends 4000 frames a second while the host reads; with its read side stopped or full
// (128 KB, RTS/CTS) it waits. Frames are made when the host looks, from the state at that time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace FTD2XX_NET
{
    internal class FpgaBoard
    {
        public UInt32 Id;
        public string SerialNumber;
        public string Description;

        public static readonly FpgaBoard[] Devices =
        {
            new FpgaBoard { Id = 0x04036010, SerialNumber = "RS000001A", Description = "RapidScope FPGA A" }
        };

        private const int FrameSize = 510;
        private const int FramesPerSecond = 4000;
        private const int RxCapacity = 256 * FrameSize;
        private const int RecordSize = 16;
        private const int RecordsPerFrame = 29;
        private const uint SramCapacity = 0x3FFFF;
        private const uint MainLoopCommand = 0x0200;
        private const uint InterruptCommand = 0x0004;
        private const byte VersionFlag = 0x80;
        private const byte ErrorCommand = 0x04;
        private const byte ErrorPollingTimeout = 0x08;
        private const uint DefaultDivider = 16;

        private struct Channel
        {
            public byte Bit;
            public byte Size;
            public uint Address;
        }

        public FpgaBoard Open()
        {
            lock (_lock)
            {
                if (_isOpen)
                {
                    return null;
                }
                _isOpen = true;
                _inTaskRunning = true;
                _rxCount = 0;
                _lastFrameTicks = _clock.ElapsedTicks;
                return this;
            }
        }

        public void Close()
        {
            lock (_lock)
            {
                _isOpen = false;
                Monitor.PulseAll(_lock);
            }
        }

        public void StopInTask()
        {
            lock (_lock)
            {
                Produce();
                _inTaskRunning = false;
            }
        }

        public void RestartInTask()
        {
            lock (_lock)
            {
                _inTaskRunning = true;
                _lastFrameTicks = _clock.ElapsedTicks;
            }
        }

        public void PurgeRx()
        {
            lock (_lock)
            {
                _rxCount = 0;
            }
        }

        public UInt32 RxBytesAvailable
        {
            get
            {
                lock (_lock)
                {
                    Produce();
                    return (UInt32)_rxCount;
                }
            }
        }

        public void Write(byte[] data, int count)
        {
            lock (_lock)
            {
                // Frames due before the packet arrived still show the state before it.
                Produce();
                var offset = 0;
                while (offset + CommandHeaderSize < count)
                {
                    var size = data[offset + 1] | data[offset + 2] << 8;
                    if (data[offset] != 0x02 || size != CommandHeaderSize + BatchCommandSize * (data[offset + 11] | data[offset + 12] << 8) + 1
                        || offset + size > count || data[offset + size - 1] != 0x1A)
                    {
                        break;
                    }
                    RunPacket(data, offset);
                    offset += size;
                }
            }
        }

        public int Read(byte[] buffer, int count, UInt32 timeoutMs)
        {
            var deadline = timeoutMs == UInt32.MaxValue ? long.MaxValue : _clock.ElapsedMilliseconds + timeoutMs;
            lock (_lock)
            {
                Produce();
                while (_rxCount < count && _isOpen && _clock.ElapsedMilliseconds < deadline)
                {
                    Monitor.Wait(_lock, 1);
                    Produce();
                }
                var n = Math.Min(count, _rxCount);
                for (var i = 0; i < n; i++)
                {
                    buffer[i] = _rx[(_rxHead + i) % RxCapacity];
                }
                _rxHead = (_rxHead + n) % RxCapacity;
                _rxCount -= n;
                return n;
            }
        }

        private const int CommandHeaderSize = 13;
        private const int BatchCommandSize = 8;

        private void RunPacket(byte[] data, int offset)
        {
            var commandType = (uint)(data[offset + 3] | data[offset + 4] << 8);
            var requestId = (ushort)(data[offset + 5] | data[offset + 6] << 8);
            var programUpdate = data[offset + 10];
            var numCommands = data[offset + 11] | data[offset + 12] << 8;
            var results = new List<byte>();
            byte errorFlag = 0;

            if ((commandType & MainLoopCommand) != 0)
            {
                if (programUpdate != 0)
                {
                    LoadMainLoopProgram(data, offset + CommandHeaderSize, numCommands);
                }
            }
            else
            {
                for (var i = 0; i < numCommands; i++)
                {
                    var p = offset + CommandHeaderSize + i * BatchCommandSize;
                    var command1 = data[p];
                    var command2 = data[p + 1];
                    var addr = (ushort)(data[p + 2] | data[p + 3] << 8);
                    var value = (uint)(data[p + 4] | data[p + 5] << 8 | data[p + 6] << 16 | data[p + 7] << 24);
                    if (command1 == 0x01)
                    {
                        ResetFpga();
                        return;
                    }
                    var error = RunBatchCommand(command1, command2, addr, value, results);
                    if (errorFlag == 0)
                    {
                        errorFlag = error;
                    }
                }
            }

            if (requestId == 0)
            {
                return;
            }
            if ((commandType & InterruptCommand) != 0)
            {
                _interruptResponseId = requestId;
                _interruptErrorFlag = errorFlag;
                _interruptData = Pack(results, 0);
                _interruptData2 = Pack(results, 8);
            }
            else if ((commandType & MainLoopCommand) != 0)
            {
                _mainLoopResponseId = requestId;
            }
        }

        private static ulong Pack(List<byte> bytes, int start)
        {
            ulong value = 0;
            for (var i = 0; i < 8 && start + i < bytes.Count; i++)
            {
                value |= (ulong)bytes[start + i] << (8 * i);
            }
            return value;
        }

        private static void AddBytes(List<byte> results, uint value, int size)
        {
            for (var i = 0; i < size; i++)
            {
                results.Add((byte)(value >> (8 * i)));
            }
        }

        /// <summary>
        /// Runs one batch command; returns the frame's error flag for it (0 when it went well).
        /// </summary>
        private byte RunBatchCommand(byte command1, byte command2, ushort addr, uint value, List<byte> results)
        {
            switch (command1)
            {
                case 0x30:
                    return RunDebugInterfaceCommand(command2, addr, value, results);
                case 0x20:
                    AddBytes(results, ReadVersion((byte)(command2 & ~VersionFlag)), 4);
                    return 0;
                case 0x0C:
                    if (command2 == 0x01)
                    {
                        if (_uartSent.Count >= 4 && _uartSent[0] == 0xFE && _uartSent[1] == 0x02)
                        {
                            for (uint i = 0; i < _uartSent[3]; i++)
                            {
                                results.Add(_target.ReadMemory(_uartSent[2] + i));
                            }
                        }
                        _uartSent.Clear();
                    }
                    else
                    {
                        _uartSent.Add(value);
                    }
                    return 0;
                case 0x10:
                    if (command2 == 0x05)
                    {
                        for (var i = 2; i < _uartSent.Count && i - 2 < _uartSent[1]; i++)
                        {
                            _target.WriteMemory(_uartSent[0] + (uint)(i - 2), (byte)_uartSent[i]);
                        }
                        _uartSent.Clear();
                    }
                    return 0;
                case 0x02:
                case 0x11:
                case 0x12:
                case 0x13:
                case 0x1C:
                case 0x1D:
                    return 0;
                default:
                    return ErrorCommand;
            }
        }

        private byte RunDebugInterfaceCommand(byte command2, ushort addr, uint value, List<byte> results)
        {
            var address = ((command2 & 0x80) != 0 ? Target.ExtendedMemoryStart : 0) + addr;
            switch (command2)
            {
                case 0x00:
                    return _target.HostWrite(addr, value) ? (byte)0 : ErrorCommand;
                case 0x01:
                    uint data;
                    var known = _target.HostRead(addr, out data);
                    results.Add((byte)data);
                    return known ? (byte)0 : ErrorCommand;
                case 0x20:
                    _divider = value;
                    return 0;
                case 0x21:
                    AddBytes(results, _divider, 4);
                    return 0;
                case 0x30:
                    _target.ResetDebugInterface();
                    return 0;
                case 0x70:
                    _pollingTimeout = value;
                    return 0;
                case 0x71:
                    AddBytes(results, _pollingTimeout, 4);
                    return 0;
            }
            if ((command2 & 0x7F) == 0x51)
            {
                // The target answers at once, so a poll that does not match at first never will;
                // the timeout only bounds the tries.
                var expected = (byte)value;
                var mask = (byte)(value >> 8);
                for (uint i = 0; i <= Math.Min(_pollingTimeout, 1000); i++)
                {
                    if ((_target.ReadMemory(address) & mask) == expected)
                    {
                        return 0;
                    }
                }
                return ErrorPollingTimeout;
            }
            if ((command2 & 0x40) != 0)
            {
                var size = ((command2 >> 1) & 3) + 1;
                for (uint i = 0; i < size; i++)
                {
                    if ((command2 & 0x01) != 0)
                    {
                        results.Add(_target.ReadMemory(address + i));
                    }
                    else
                    {
                        _target.WriteMemory(address + i, (byte)(value >> (int)(8 * i)));
                    }
                }
                return 0;
            }
            return ErrorCommand;
        }

        private static uint ReadVersion(byte item)
        {
            switch (item)
            {
                case 0x00: return 0x20210716;   // RTL version
                case 0x10: return 0xB1000001;   // model
                case 0x20: return 0x00010000;   // project version
                case 0x70: return 0x456D756C;   // user text "Emul"
                case 0x60: return 0x61746564;   // "ated"
                case 0x50: return 0x20626F61;   // " boa"
                case 0x40: return 0x72642020;   // "rd  "
                default: return 0;
            }
        }

        /// <summary>
        /// Takes the sampling channels from the main loop program: each block starts with
        /// command 0x11, then writes its channel bit, size and offset into the program table,
        /// sets the address to read and ends with the wait on the counter (0x10, Command2 0x04).
        /// </summary>
        private void LoadMainLoopProgram(byte[] data, int start, int numCommands)
        {
            _channels.Clear();
            _lastSamples.Clear();
            Channel? channel = null;
            var tableIndex = 0;
            for (var i = 0; i < numCommands; i++)
            {
                var p = start + i * BatchCommandSize;
                var command1 = data[p];
                var command2 = data[p + 1];
                var addr = (ushort)(data[p + 2] | data[p + 3] << 8);
                var value = (uint)(data[p + 4] | data[p + 5] << 8 | data[p + 6] << 16 | data[p + 7] << 24);
                if (command1 == 0x11)
                {
                    channel = new Channel();
                    tableIndex = 0;
                    continue;
                }
                if (channel == null)
                {
                    continue;
                }
                var c = channel.Value;
                if (command1 == 0x10 && command2 == 0x03)
                {
                    if (tableIndex == 0)
                    {
                        c.Bit = (byte)value;
                    }
                    else if (tableIndex == 1)
                    {
                        c.Size = (byte)value;
                    }
                    tableIndex++;
                }
                else if (command1 == 0x30 && command2 == 0x00 && addr == 2)
                {
                    c.Address = (c.Address & 0xFF00) | (value & 0xFF);
                }
                else if (command1 == 0x30 && command2 == 0x00 && addr == 3)
                {
                    c.Address = (c.Address & 0x00FF) | (value & 0xFF) << 8;
                }
                else if (command1 == 0x30 && (command2 & 0x7F) == 0x4F)
                {
                    c.Address = ((command2 & 0x80) != 0 ? Target.ExtendedMemoryStart : 0) + addr;
                }
                else if (command1 == 0x10 && command2 == 0x04)
                {
                    _channels.Add(c);
                    channel = null;
                    continue;
                }
                channel = c;
            }
        }

        private void ResetFpga()
        {
            _interruptResponseId = 0;
            _interruptErrorFlag = 0;
            _interruptData = 0;
            _interruptData2 = 0;
            _mainLoopResponseId = 0;
            _channels.Clear();
            _lastSamples.Clear();
            _records.Clear();
            _uartSent.Clear();
            _divider = DefaultDivider;
            _sramPointer = 0;
        }

        /// <summary>
        /// Adds the frames the board has sent since the last look, as far as the read side takes
        /// them.
        /// </summary>
        private void Produce()
        {
            if (!_isOpen || !_inTaskRunning)
            {
                return;
            }
            var now = _clock.ElapsedTicks;
            var due = (now - _lastFrameTicks) * FramesPerSecond / Stopwatch.Frequency;
            if (due <= 0)
            {
                return;
            }
            var room = (RxCapacity - _rxCount) / FrameSize;
            if (due >= room)
            {
                due = room;
                _lastFrameTicks = now;
            }
            else
            {
                _lastFrameTicks += due * Stopwatch.Frequency / FramesPerSecond;
            }
            for (var i = 0; i < due; i++)
            {
                AddFrame();
            }
        }

        private void Sample()
        {
            var time = (uint)(_clock.ElapsedTicks * 1000000 / Stopwatch.Frequency);
            for (var i = 0; i < _channels.Count; i++)
            {
                var channel = _channels[i];
                uint value = 0;
                for (uint b = 0; b < 4; b++)
                {
                    value |= (uint)_target.ReadMemory(channel.Address + b) << (int)(8 * b);
                }
                uint last;
                if (_lastSamples.TryGetValue(i, out last) && last == value)
                {
                    continue;
                }
                _lastSamples[i] = value;
                var record = new byte[RecordSize];
                record[0] = 0x55;
                record[1] = (byte)time;
                record[2] = (byte)(time >> 8);
                record[3] = (byte)(time >> 16);
                record[4] = (byte)(time >> 24);
                record[5] = channel.Bit;
                record[6] = channel.Size;
                record[7] = 0;
                for (var b = 0; b < 4; b++)
                {
                    record[8 + b] = (byte)(value >> (8 * b));
                }
                _records.Enqueue(record);
            }
        }

        private void AddFrame()
        {
            Sample();
            var frame = new byte[FrameSize];
            frame[0] = 0x02;
            frame[1] = FrameSize & 0xFF;
            frame[2] = FrameSize >> 8;
            frame[4] = (byte)_interruptResponseId;
            frame[5] = (byte)(_interruptResponseId >> 8);
            frame[6] = _interruptErrorFlag;
            for (var i = 0; i < 8; i++)
            {
                frame[7 + i] = (byte)(_interruptData >> (8 * i));
                frame[15 + i] = (byte)(_interruptData2 >> (8 * i));
            }
            frame[23] = (byte)_mainLoopResponseId;
            frame[24] = (byte)(_mainLoopResponseId >> 8);
            var numRecords = Math.Min(_records.Count, RecordsPerFrame);
            frame[26] = (byte)(numRecords == 0 ? 1 : 0);
            var readPoint = _sramPointer;
            _sramPointer = (_sramPointer + (uint)(numRecords * RecordSize)) % (SramCapacity + 1);
            PutUInt32(frame, 28, SramCapacity);
            PutUInt32(frame, 32, 0);
            PutUInt32(frame, 36, _sramPointer);
            PutUInt32(frame, 40, readPoint);
            for (var i = 0; i < numRecords; i++)
            {
                Array.Copy(_records.Dequeue(), 0, frame, 44 + i * RecordSize, RecordSize);
            }
            frame[509] = 0x1A;

            var tail = (_rxHead + _rxCount) % RxCapacity;
            for (var i = 0; i < FrameSize; i++)
            {
                _rx[(tail + i) % RxCapacity] = frame[i];
            }
            _rxCount += FrameSize;
        }

        private static void PutUInt32(byte[] frame, int offset, uint value)
        {
            for (var i = 0; i < 4; i++)
            {
                frame[offset + i] = (byte)(value >> (8 * i));
            }
        }

        private readonly object _lock = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly byte[] _rx = new byte[RxCapacity];
        private int _rxHead;
        private int _rxCount;
        private long _lastFrameTicks;
        private bool _isOpen;
        private bool _inTaskRunning;

        private readonly Target _target = new Target();
        private ushort _interruptResponseId;
        private byte _interruptErrorFlag;
        private ulong _interruptData;
        private ulong _interruptData2;
        private ushort _mainLoopResponseId;
        private uint _divider = DefaultDivider;
        private uint _pollingTimeout;
        private readonly List<uint> _uartSent = new List<uint>();

        private readonly List<Channel> _channels = new List<Channel>();
        private readonly Dictionary<int, uint> _lastSamples = new Dictionary<int, uint>();
        private readonly Queue<byte[]> _records = new Queue<byte[]>();
        private uint _sramPointer;
    }
}
