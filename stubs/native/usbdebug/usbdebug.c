/*
 * Stand-in for usbdebug.dll, the driver library of the USB debug adapter, and for the board
 * behind it (loaded by Mono as libusbdebug.so). Every entry point that UsbDebugInterface
 * (MtProxy's debug interface and the downloader plug-in) imports is here, cdecl, returning 0 on
 * success and otherwise a DebugIfError code.
 *
 * Environment: USBDEBUG_BOARD=none means that no adapter is plugged in: every call then fails
 * with UsbError (2) and the board checks fail, so MtProxy goes on to the FPGA board. Any other
 * value, or none, means that the adapter and its target board are attached.
 *
 * The board, kept per process:
 * - board information: board type 1, firmware type 2, firmware version 10; target id 1;
 * - the debug interface's host registers as the adapter reaches them: 0 id, 1 status (read) and
 *   control (write: 0x01 reset CPU, 0x02 break, 0x04 resume, 0x08 step, 0x10 run instruction),
 *   2 and 3 the access address (low, high byte), 4 debug register, 5 CPU register, 6 target
 *   memory, 7 extended memory, each at the access address;
 * - CPU status 2 (FETCH) while running, 7 (BREAK) once broken or stepped; the PC is CPU
 *   registers 0 and 1, and a step moves it on by one 16-bit instruction word; instructions are
 *   not decoded;
 * - memory: 64 KB of target memory and 64 KB of extended memory, flat addresses 0x00000 and
 *   0x10000 on; memory reads return what was written;
 * - an I2C controller in target memory at 0x9600 (control and status) and 0x9601 (data), with an
 *   I2C EEPROM of the 24C512 kind on its bus: device address 0x50, two address bytes, 64 KB,
 *   128-byte pages, ready at once after each write. Control bits: 0x01 transfer a byte,
 *   0x02 start first, 0x04 stop after, 0x08 receive (else send the data register),
 *   0x10 answer the received byte with NACK. Status: 0x10 when the device did not acknowledge;
 *   the busy bits (0x0F) are always clear, as each transfer ends at once;
 * - the downloader's sequencer: sequence memory, write buffer and read buffer of 1 KB each.
 *   A sequence is a list of steps, a byte holding the step kind (low nibble) and host register
 *   (high nibble), followed by its operands: 0 end, 1 read, 2 write (data), 3 poll (data, mask:
 *   read until value & mask == data), 4 write the next write-buffer byte, 5 read into the next
 *   read-buffer byte, 6 loop (count, steps: run the next steps count times, then go past them),
 *   7 check (data, mask: read, fail unless value & mask == data). StartSequence runs the list
 *   the given number of times from the start of both buffers.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

enum
{
    NO_ERROR = 0x00,
    USB_ERROR = 0x02,
    OPERATION_ERROR = 0x06,
    COMMAND_ERROR = 0x14,
    DATA_POLLING_TIMEOUT = 0x18
};

enum { CMD_ID, CMD_STATUS, CMD_ADDRESS_LOW, CMD_ADDRESS_HIGH, CMD_DEBUG_REGISTER, CMD_CPU_REGISTER,
       CMD_TARGET_MEMORY, CMD_EXTENDED_MEMORY };

enum { SEQ_END, SEQ_READ, SEQ_WRITE, SEQ_POLLING, SEQ_BUFFER_TO, SEQ_TO_BUFFER, SEQ_LOOP, SEQ_ERROR };

#define BOARD_TYPE 1
#define FIRMWARE_TYPE 2
#define FIRMWARE_VERSION 10
#define TARGET_ID 1
#define STATUS_RUNNING 2
#define STATUS_BREAK 7

#define MEMORY_SIZE 0x20000
#define EXTENDED_MEMORY_START 0x10000
#define I2C_CONTROL 0x9600
#define I2C_DATA 0x9601
#define EEPROM_DEVICE_ADDRESS 0x50
#define EEPROM_SIZE 0x10000
#define EEPROM_PAGE_SIZE 128
#define SEQUENCER_SIZE 1024
#define MAX_POLLING 1000

static uint8_t memory[MEMORY_SIZE];
static uint8_t debug_registers[256];
static uint8_t cpu_registers[256];
static uint8_t address_low, address_high;
static uint32_t cpu_status = STATUS_RUNNING;
static uint32_t wait_parameter = 1;
static uint32_t last_instruction;

static uint8_t i2c_data, i2c_status;
static int i2c_state; /* 0 idle, 1 device address, 2 word address high, 3 low, 4 write, 5 read */
static uint8_t eeprom[EEPROM_SIZE];
static uint16_t eeprom_pointer;

static uint8_t sequence[SEQUENCER_SIZE], write_buffer[SEQUENCER_SIZE], read_buffer[SEQUENCER_SIZE];
static int write_position, read_position;

static int board_attached(void)
{
    const char *board = getenv("USBDEBUG_BOARD");
    return board == NULL || strcmp(board, "none") != 0;
}

/* One byte over the I2C bus, after an optional start; the control bits are described above. */
static void i2c_transfer(uint8_t control)
{
    int acknowledged = 0;
    if (!(control & 0x01)) return;
    i2c_status = 0;
    if (control & 0x02) i2c_state = 1;
    if (control & 0x08)
    {
        if (i2c_state == 5)
        {
            i2c_data = eeprom[eeprom_pointer++];
            acknowledged = 1;
        }
        else
        {
            i2c_data = 0xFF;
        }
        if (control & 0x10) i2c_state = 0;
    }
    else
    {
        switch (i2c_state)
        {
        case 1:
            if ((i2c_data >> 1) == EEPROM_DEVICE_ADDRESS)
            {
                acknowledged = 1;
                i2c_state = (i2c_data & 1) ? 5 : 2;
            }
            else
            {
                i2c_state = 0;
            }
            break;
        case 2:
            eeprom_pointer = (uint16_t)(i2c_data << 8);
            i2c_state = 3;
            acknowledged = 1;
            break;
        case 3:
            eeprom_pointer |= i2c_data;
            i2c_state = 4;
            acknowledged = 1;
            break;
        case 4:
            /* Within a page the pointer wraps round, as the device's page buffer does. */
            eeprom[eeprom_pointer] = i2c_data;
            eeprom_pointer = (uint16_t)((eeprom_pointer & ~(EEPROM_PAGE_SIZE - 1))
                                        | ((eeprom_pointer + 1) & (EEPROM_PAGE_SIZE - 1)));
            acknowledged = 1;
            break;
        }
        if (!acknowledged) i2c_status |= 0x10;
    }
    if (control & 0x04) i2c_state = 0;
}

static uint8_t memory_read(uint32_t address)
{
    address %= MEMORY_SIZE;
    if (address == I2C_CONTROL) return i2c_status;
    if (address == I2C_DATA) return i2c_data;
    return memory[address];
}

static void memory_write(uint32_t address, uint8_t data)
{
    address %= MEMORY_SIZE;
    if (address == I2C_CONTROL)
        i2c_transfer(data);
    else if (address == I2C_DATA)
        i2c_data = data;
    else
        memory[address] = data;
}

static void reset_cpu(void)
{
    memset(cpu_registers, 0, sizeof cpu_registers);
    cpu_status = STATUS_RUNNING;
}

static void control(uint32_t command)
{
    if (command & 0x01) reset_cpu();
    if (command & 0x02) cpu_status = STATUS_BREAK;
    if (command & 0x04) cpu_status = STATUS_RUNNING;
    if (command & 0x08)
    {
        uint16_t pc = (uint16_t)(cpu_registers[0] | cpu_registers[1] << 8);
        pc += 2;
        cpu_registers[0] = (uint8_t)pc;
        cpu_registers[1] = (uint8_t)(pc >> 8);
        cpu_status = STATUS_BREAK;
    }
}

static uint32_t access_address(void)
{
    return (uint32_t)(address_high << 8 | address_low);
}

static int host_read(uint32_t command, uint32_t *data)
{
    switch (command)
    {
    case CMD_ID: *data = TARGET_ID; break;
    case CMD_STATUS: *data = cpu_status; break;
    case CMD_ADDRESS_LOW: *data = address_low; break;
    case CMD_ADDRESS_HIGH: *data = address_high; break;
    case CMD_DEBUG_REGISTER: *data = debug_registers[address_low]; break;
    case CMD_CPU_REGISTER: *data = cpu_registers[address_low]; break;
    case CMD_TARGET_MEMORY: *data = memory_read(access_address()); break;
    case CMD_EXTENDED_MEMORY: *data = memory_read(EXTENDED_MEMORY_START + access_address()); break;
    default: return COMMAND_ERROR;
    }
    return NO_ERROR;
}

static int host_write(uint32_t command, uint32_t data)
{
    switch (command)
    {
    case CMD_ID: break;
    case CMD_STATUS: control(data); break;
    case CMD_ADDRESS_LOW: address_low = (uint8_t)data; break;
    case CMD_ADDRESS_HIGH: address_high = (uint8_t)data; break;
    case CMD_DEBUG_REGISTER: debug_registers[address_low] = (uint8_t)data; break;
    case CMD_CPU_REGISTER: cpu_registers[address_low] = (uint8_t)data; break;
    case CMD_TARGET_MEMORY: memory_write(access_address(), (uint8_t)data); break;
    case CMD_EXTENDED_MEMORY: memory_write(EXTENDED_MEMORY_START + access_address(), (uint8_t)data); break;
    default: return COMMAND_ERROR;
    }
    return NO_ERROR;
}

static int step_length(uint8_t kind)
{
    switch (kind)
    {
    case SEQ_WRITE: return 2;
    case SEQ_POLLING: case SEQ_LOOP: case SEQ_ERROR: return 3;
    default: return 1;
    }
}

/*
 * Runs the steps from *position: `steps` of them (a loop counts with the steps inside it), or
 * up to the end step when steps is negative. *position is left after the last step run.
 */
static int run_steps(int *position, int steps)
{
    while (steps != 0)
    {
        int p = *position, rc = NO_ERROR, i;
        uint32_t value;
        uint8_t kind, command;
        if (p >= SEQUENCER_SIZE) return COMMAND_ERROR;
        kind = sequence[p] & 0x0F;
        command = sequence[p] >> 4;
        if (p + step_length(kind) > SEQUENCER_SIZE) return COMMAND_ERROR;
        *position = p + step_length(kind);
        steps--;
        switch (kind)
        {
        case SEQ_END:
            return NO_ERROR;
        case SEQ_READ:
            rc = host_read(command, &value);
            break;
        case SEQ_WRITE:
            rc = host_write(command, sequence[p + 1]);
            break;
        case SEQ_POLLING:
            for (i = 0; rc == NO_ERROR; i++)
            {
                if (i == MAX_POLLING) return DATA_POLLING_TIMEOUT;
                rc = host_read(command, &value);
                if ((value & sequence[p + 2]) == sequence[p + 1]) break;
            }
            break;
        case SEQ_BUFFER_TO:
            if (write_position >= SEQUENCER_SIZE) return COMMAND_ERROR;
            rc = host_write(command, write_buffer[write_position++]);
            break;
        case SEQ_TO_BUFFER:
            if (read_position >= SEQUENCER_SIZE) return COMMAND_ERROR;
            rc = host_read(command, &value);
            read_buffer[read_position++] = (uint8_t)value;
            break;
        case SEQ_LOOP:
        {
            int count = sequence[p + 1], inside = sequence[p + 2], body = *position, end = body, n;
            /* The end of the body: the next `inside` steps, a loop among them counting apart from
               the steps inside it, which follow it and are counted too. */
            for (n = 0; n < inside; n++)
            {
                if (end >= SEQUENCER_SIZE) return COMMAND_ERROR;
                end += step_length(sequence[end] & 0x0F);
            }
            for (n = 0; n < count && rc == NO_ERROR; n++)
            {
                int q = body;
                rc = run_steps(&q, inside);
            }
            *position = end;
            if (steps > 0) steps = steps - inside > 0 ? steps - inside : 0;
            break;
        }
        case SEQ_ERROR:
            rc = host_read(command, &value);
            if (rc == NO_ERROR && (value & sequence[p + 2]) != sequence[p + 1]) rc = OPERATION_ERROR;
            break;
        default:
            return COMMAND_ERROR;
        }
        if (rc != NO_ERROR) return rc;
    }
    return NO_ERROR;
}

int UsbDebugInit(void)
{
    return board_attached() ? NO_ERROR : USB_ERROR;
}

int UsbDebugDestroy(void)
{
    return NO_ERROR;
}

int UsbDebugReadMemory(uint8_t *buffer, uint32_t address, uint32_t size)
{
    uint32_t i;
    if (!board_attached()) return USB_ERROR;
    for (i = 0; i < size; i++) buffer[i] = memory_read(address + i);
    return NO_ERROR;
}

int UsbDebugWriteMemory(const uint8_t *buffer, uint32_t address, uint32_t size)
{
    uint32_t i;
    if (!board_attached()) return USB_ERROR;
    for (i = 0; i < size; i++) memory_write(address + i, buffer[i]);
    return NO_ERROR;
}

int UsbDebugReset(int resetCpu, int resetDebugInterface)
{
    if (!board_attached()) return USB_ERROR;
    if (resetCpu) reset_cpu();
    if (resetDebugInterface)
    {
        memset(debug_registers, 0, sizeof debug_registers);
        address_low = address_high = 0;
    }
    return NO_ERROR;
}

int UsbDebugReadTargetId(uint32_t *targetId)
{
    if (!board_attached())
    {
        *targetId = 0xFFFFFFFF;
        return USB_ERROR;
    }
    return host_read(CMD_ID, targetId);
}

int UsbDebugReadTargetStatus(uint32_t *targetStatus)
{
    if (!board_attached())
    {
        *targetStatus = 0xFFFFFFFF;
        return USB_ERROR;
    }
    return host_read(CMD_STATUS, targetStatus);
}

int UsbDebugWriteControlCommand(uint32_t command)
{
    if (!board_attached()) return USB_ERROR;
    return host_write(CMD_STATUS, command);
}

int UsbDebugStepInto(void)
{
    if (!board_attached()) return USB_ERROR;
    control(0x08);
    return NO_ERROR;
}

int UsbDebugReadDebugRegister(uint32_t regNum, uint32_t *regVal)
{
    if (!board_attached()) return USB_ERROR;
    *regVal = debug_registers[regNum & 0xFF];
    return NO_ERROR;
}

int UsbDebugWriteDebugRegister(uint32_t regNum, uint32_t data)
{
    if (!board_attached()) return USB_ERROR;
    debug_registers[regNum & 0xFF] = (uint8_t)data;
    return NO_ERROR;
}

int UsbDebugReadCpuRegister(uint32_t regNum, uint32_t *regVal)
{
    if (!board_attached()) return USB_ERROR;
    *regVal = cpu_registers[regNum & 0xFF];
    return NO_ERROR;
}

/* An extended register is the pair of CPU registers exRegNum (low byte) and exRegNum + 1. */
int UsbDebugReadExCpuRegister(uint32_t exRegNum, uint32_t *regVal)
{
    if (!board_attached()) return USB_ERROR;
    *regVal = (uint32_t)(cpu_registers[exRegNum & 0xFF] | cpu_registers[(exRegNum + 1) & 0xFF] << 8);
    return NO_ERROR;
}

int UsbDebugReadCpuRegisters(uint8_t *registersValue)
{
    if (!board_attached()) return USB_ERROR;
    memcpy(registersValue, cpu_registers, 16);
    return NO_ERROR;
}

int UsbDebugWriteCpuRegister(uint32_t regNum, uint32_t data)
{
    if (!board_attached()) return USB_ERROR;
    cpu_registers[regNum & 0xFF] = (uint8_t)data;
    return NO_ERROR;
}

int UsbDebugWriteExCpuRegister(uint32_t exRegNum, uint32_t data)
{
    if (!board_attached()) return USB_ERROR;
    cpu_registers[exRegNum & 0xFF] = (uint8_t)data;
    cpu_registers[(exRegNum + 1) & 0xFF] = (uint8_t)(data >> 8);
    return NO_ERROR;
}

/* The instruction is taken by the debug interface; the stand-in does not decode it. */
int UsbDebugExecuteInstruction(uint32_t instruction)
{
    if (!board_attached()) return USB_ERROR;
    last_instruction = instruction;
    return NO_ERROR;
}

int UsbDebugSetDebugIfWaitParameter(uint32_t waitParameter)
{
    if (!board_attached()) return USB_ERROR;
    wait_parameter = waitParameter;
    return NO_ERROR;
}

int UsbDebugGetDebugIfWaitParameter(uint32_t *waitParameter)
{
    if (!board_attached()) return USB_ERROR;
    *waitParameter = wait_parameter;
    return NO_ERROR;
}

/* Fills board type, firmware type and firmware version; all zero without a board. */
int UsbDebugReadBoardInformation(uint32_t *boardInformation)
{
    if (!board_attached())
    {
        memset(boardInformation, 0, 3 * sizeof *boardInformation);
        return USB_ERROR;
    }
    boardInformation[0] = BOARD_TYPE;
    boardInformation[1] = FIRMWARE_TYPE;
    boardInformation[2] = FIRMWARE_VERSION;
    return NO_ERROR;
}

int UsbDebugHostWrite(uint32_t command, uint32_t data)
{
    if (!board_attached()) return USB_ERROR;
    return host_write(command, data);
}

static int copy_in(uint8_t *to, const uint8_t *buffer, uint32_t address, uint32_t bufferOffset, uint32_t size)
{
    if (!board_attached()) return USB_ERROR;
    if (address > SEQUENCER_SIZE || size > SEQUENCER_SIZE - address) return COMMAND_ERROR;
    memcpy(to + address, buffer + bufferOffset, size);
    return NO_ERROR;
}

int UsbDebugWriteSequence(const uint8_t *buffer, uint32_t address, uint32_t bufferOffset, uint32_t size)
{
    return copy_in(sequence, buffer, address, bufferOffset, size);
}

int UsbDebugWriteBuffer(const uint8_t *buffer, uint32_t address, uint32_t bufferOffset, uint32_t size)
{
    return copy_in(write_buffer, buffer, address, bufferOffset, size);
}

int UsbDebugStartSequence(uint32_t repeat)
{
    uint32_t r;
    int rc = NO_ERROR;
    if (!board_attached()) return USB_ERROR;
    write_position = read_position = 0;
    for (r = 0; r < repeat && rc == NO_ERROR; r++)
    {
        int position = 0;
        rc = run_steps(&position, -1);
    }
    return rc;
}

int UsbDebugReadBuffer(uint8_t *buffer, uint32_t address, uint32_t size)
{
    if (!board_attached()) return USB_ERROR;
    if (address > SEQUENCER_SIZE || size > SEQUENCER_SIZE - address) return COMMAND_ERROR;
    memcpy(buffer, read_buffer + address, size);
    return NO_ERROR;
}
