// Stand-in for the target board that the RapidScope FPGA board reaches through the target's debug
// interface: the same board as behind the USB debug adapter stand-in (stubs/native/usbdebug).
// - debug interface host registers: 0 id, 1 status (read) and control (write: 0x01 reset CPU,
//   0x02 break, 0x04 resume, 0x08 step, 0x10 run instruction), 2 and 3 the access address (low,
//   high byte), 4 debug register, 5 CPU register, 6 target memory, 7 extended memory;
// - CPU status 2 (FETCH) while running, 7 (BREAK) once broken or stepped; the PC is CPU registers
//   0 and 1 and a step moves it on by one 16-bit instruction word; instructions are not decoded;
// - 64 KB of target memory and 64 KB of extended memory (flat addresses 0x10000 on);
// - an I2C controller in target memory at 0x9600 (control and status) and 0x9601 (data), with an
//   I2C EEPROM of the 24C512 kind on its bus (device address 0x50, two address bytes, 64 KB,
//   128-byte pages, ready at once). Control bits: 0x01 transfer a byte, 0x02 start first, 0x04
//   stop after, 0x08 receive (else send the data register), 0x10 answer with NACK. Status 0x10:
//   the device did not acknowledge; the busy bits (0x0F) are always clear.
using System;

namespace FTD2XX_NET
{
    internal class Target
    {
        public const uint TargetId = 1;
        public const uint StatusRunning = 2;
        public const uint StatusBreak = 7;
        public const uint ExtendedMemoryStart = 0x10000;

        private const uint MemorySize = 0x20000;
        private const uint I2cControl = 0x9600;
        private const uint I2cData = 0x9601;
        private const int EepromDeviceAddress = 0x50;
        private const int EepromPageSize = 128;

        private enum HostRegister
        {
            Id = 0,
            Status = 1,
            AddressLow = 2,
            AddressHigh = 3,
            DebugRegister = 4,
            CpuRegister = 5,
            TargetMemory = 6,
            ExtendedMemory = 7
        }

        private enum I2cState
        {
            Idle,
            DeviceAddress,
            WordAddressHigh,
            WordAddressLow,
            Write,
            Read
        }

        public byte ReadMemory(uint address)
        {
            address %= MemorySize;
            if (address == I2cControl)
            {
                return _i2cStatus;
            }
            if (address == I2cData)
            {
                return _i2cData;
            }
            return _memory[address];
        }

        public void WriteMemory(uint address, byte data)
        {
            address %= MemorySize;
            if (address == I2cControl)
            {
                I2cTransfer(data);
            }
            else if (address == I2cData)
            {
                _i2cData = data;
            }
            else
            {
                _memory[address] = data;
            }
        }

        /// <summary>
        /// Reads a host register of the debug interface; false for a register that does not exist.
        /// </summary>
        public bool HostRead(uint register, out uint data)
        {
            switch ((HostRegister)register)
            {
                case HostRegister.Id: data = TargetId; break;
                case HostRegister.Status: data = _cpuStatus; break;
                case HostRegister.AddressLow: data = _addressLow; break;
                case HostRegister.AddressHigh: data = _addressHigh; break;
                case HostRegister.DebugRegister: data = _debugRegisters[_addressLow]; break;
                case HostRegister.CpuRegister: data = _cpuRegisters[_addressLow]; break;
                case HostRegister.TargetMemory: data = ReadMemory(AccessAddress); break;
                case HostRegister.ExtendedMemory: data = ReadMemory(ExtendedMemoryStart + AccessAddress); break;
                default: data = 0; return false;
            }
            return true;
        }

        public bool HostWrite(uint register, uint data)
        {
            switch ((HostRegister)register)
            {
                case HostRegister.Id: break;
                case HostRegister.Status: Control(data); break;
                case HostRegister.AddressLow: _addressLow = (byte)data; break;
                case HostRegister.AddressHigh: _addressHigh = (byte)data; break;
                case HostRegister.DebugRegister: _debugRegisters[_addressLow] = (byte)data; break;
                case HostRegister.CpuRegister: _cpuRegisters[_addressLow] = (byte)data; break;
                case HostRegister.TargetMemory: WriteMemory(AccessAddress, (byte)data); break;
                case HostRegister.ExtendedMemory: WriteMemory(ExtendedMemoryStart + AccessAddress, (byte)data); break;
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// A debug interface reset clears the debug registers and the access address.
        /// </summary>
        public void ResetDebugInterface()
        {
            Array.Clear(_debugRegisters, 0, _debugRegisters.Length);
            _addressLow = 0;
            _addressHigh = 0;
        }

        private uint AccessAddress
        {
            get { return (uint)(_addressHigh << 8 | _addressLow); }
        }

        private void Control(uint command)
        {
            if ((command & 0x01) != 0)
            {
                Array.Clear(_cpuRegisters, 0, _cpuRegisters.Length);
                _cpuStatus = StatusRunning;
            }
            if ((command & 0x02) != 0)
            {
                _cpuStatus = StatusBreak;
            }
            if ((command & 0x04) != 0)
            {
                _cpuStatus = StatusRunning;
            }
            if ((command & 0x08) != 0)
            {
                var pc = (ushort)(_cpuRegisters[0] | _cpuRegisters[1] << 8);
                pc += 2;
                _cpuRegisters[0] = (byte)pc;
                _cpuRegisters[1] = (byte)(pc >> 8);
                _cpuStatus = StatusBreak;
            }
        }

        /// <summary>
        /// One byte over the I2C bus, after an optional start; the control bits are described at
        /// the top of the file.
        /// </summary>
        private void I2cTransfer(byte control)
        {
            if ((control & 0x01) == 0)
            {
                return;
            }
            _i2cStatus = 0;
            if ((control & 0x02) != 0)
            {
                _i2cState = I2cState.DeviceAddress;
            }
            if ((control & 0x08) != 0)
            {
                _i2cData = _i2cState == I2cState.Read ? _eeprom[_eepromPointer++] : (byte)0xFF;
                if ((control & 0x10) != 0)
                {
                    _i2cState = I2cState.Idle;
                }
            }
            else
            {
                var acknowledged = true;
                switch (_i2cState)
                {
                    case I2cState.DeviceAddress:
                        acknowledged = (_i2cData >> 1) == EepromDeviceAddress;
                        _i2cState = !acknowledged ? I2cState.Idle : (_i2cData & 1) != 0 ? I2cState.Read : I2cState.WordAddressHigh;
                        break;
                    case I2cState.WordAddressHigh:
                        _eepromPointer = (ushort)(_i2cData << 8);
                        _i2cState = I2cState.WordAddressLow;
                        break;
                    case I2cState.WordAddressLow:
                        _eepromPointer |= _i2cData;
                        _i2cState = I2cState.Write;
                        break;
                    case I2cState.Write:
                        // Within a page the pointer wraps round, as the device's page buffer does.
                        _eeprom[_eepromPointer] = _i2cData;
                        _eepromPointer = (ushort)((_eepromPointer & ~(EepromPageSize - 1)) | ((_eepromPointer + 1) & (EepromPageSize - 1)));
                        break;
                    default:
                        acknowledged = false;
                        break;
                }
                if (!acknowledged)
                {
                    _i2cStatus |= 0x10;
                }
            }
            if ((control & 0x04) != 0)
            {
                _i2cState = I2cState.Idle;
            }
        }

        private readonly byte[] _memory = new byte[MemorySize];
        private readonly byte[] _debugRegisters = new byte[256];
        private readonly byte[] _cpuRegisters = new byte[256];
        private byte _addressLow;
        private byte _addressHigh;
        private uint _cpuStatus = StatusRunning;

        private byte _i2cData;
        private byte _i2cStatus;
        private I2cState _i2cState = I2cState.Idle;
        private readonly byte[] _eeprom = new byte[0x10000];
        private ushort _eepromPointer;
    }
}
