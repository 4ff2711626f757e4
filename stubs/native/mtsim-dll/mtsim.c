/*
 * Stand-in for the target's native simulator and board library, mtsim-dll (mtsim_sharp.cs in
 * sylatia loads it through DllImport; Mono finds it as libmtsim-dll.so). The real library emulates
 * the CPU, or drives a board through MtProxy; this one is a plain simulator of the board that does
 * not decode the instruction set. Only the entry points that sylatia reaches are here.
 *
 * Memory: the flat image (objcopy's binary output) is loaded from address 0. The program area is
 * [0, programAreaSize), the data area follows it for dataAreaSize bytes, and the extended program
 * area is [0x10000, 0x10000 + exProgramAreaSize). Image bytes outside these areas are dropped, data
 * bytes that the image does not cover start at 0, and any access outside the areas fails.
 *
 * Registers: sixteen byte registers R0..R15; the extended register ERn is the pair R(n+1):Rn, low
 * byte in Rn. The PC is ER0 (R1:R0) and the SP is ER2 (R3:R2). Reset reloads the image, clears the
 * registers, the flags and the instruction count, and sets PC = 0 (the reset vector) and SP to its
 * initial value.
 *
 * Execution: one instruction is one 16-bit word, so a step moves the PC to the next word
 * (PC + 2). Nothing is executed: registers and memory change only when the debugger writes them,
 * and no opcode counts as a call, return or software interrupt. Running past the end of the
 * program's code (the last word of the program area that is not erased, 0xffff) is taken as main
 * returning: the PC goes to the exit address, and a later step goes on from there. Continue steps
 * until the PC lands on an enabled breakpoint (its index is returned), until main returns to the
 * exit address, or until MtsimSetContinueFlag(0) stops it (-1 then). Stepping past a breakpoint's
 * address always takes at least one step first.
 *
 * Breakpoints are kept by position: MtsimAddBreakpoint appends and returns the index, and deleting
 * one moves those above it down by one. In board mode (mode 1) they are software breakpoints: the
 * word at the address holds 0xfffb while the breakpoint is set, and the program area is writable,
 * as on a board in RAM. In simulator mode (mode 0) memory is left as it is, and the debugger may
 * write the program area only when programAreaWritable is set.
 *
 * Board mode also needs MtProxy: MtsimInit fails with -12 unless a TCP connection to the given
 * address and port can be opened. Calls that run the target before MtsimInit return -10.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dlfcn.h>
#include <netdb.h>
#include <unistd.h>
#include <sys/socket.h>

#define MODE_SIMULATOR 0
#define MEMORY_SIZE 0x20000u
#define EX_PROGRAM_START 0x10000u
#define RESET_ADDRESS 0u
#define SW_BREAK_OPCODE 0xfffbu
#define MAX_BREAKPOINTS 256
#define DISASM_LINE_LENGTH 32
#define FAILED 0xffffffffu
#define ERR_UNINITIALIZED (-10)
#define ERR_LOAD_HOOK (-11)
#define ERR_SERVER_CONNECTION (-12)

typedef struct
{
    uint32_t address;
    uint16_t opcode; /* the instruction word that was at the address when the breakpoint was set */
} Breakpoint;

static int initialized;
static int mode;
static uint8_t memory[MEMORY_SIZE];
static uint8_t *image;
static long imageSize;
static uint32_t programAreaSize, dataAreaSize, exProgramAreaSize;
static uint32_t codeEnd;
static uint16_t spInitialValue;
static uint16_t exitAddress;
static int programAreaWritable;
static uint8_t registers[16];
static int flags;
static int count;
static volatile int continueFlag;
static uint32_t debugIfClock;
static Breakpoint breakpoints[MAX_BREAKPOINTS];
static int breakpointCount;
static void *hook;

static int IsMapped(uint32_t address)
{
    return address < programAreaSize + dataAreaSize
        || (EX_PROGRAM_START <= address && address < EX_PROGRAM_START + exProgramAreaSize);
}

static int IsProgramAddress(uint32_t address)
{
    return address < programAreaSize
        || (EX_PROGRAM_START <= address && address < EX_PROGRAM_START + exProgramAreaSize);
}

static uint16_t ReadWord(uint32_t address)
{
    return (uint16_t)(memory[address] | memory[address + 1] << 8);
}

static void WriteWord(uint32_t address, uint16_t value)
{
    memory[address] = (uint8_t)value;
    memory[address + 1] = (uint8_t)(value >> 8);
}

/* The instruction word at an address, as it was before any breakpoint patched it. */
static uint16_t InstructionAt(uint32_t address)
{
    if (address + 1 >= MEMORY_SIZE)
    {
        return 0xffff;
    }
    for (int i = 0; i < breakpointCount; i++)
    {
        if (breakpoints[i].address == address)
        {
            return breakpoints[i].opcode;
        }
    }
    return ReadWord(address);
}

static uint16_t GetPair(int low)
{
    return (uint16_t)(registers[low] | registers[low + 1] << 8);
}

static void SetPair(int low, uint16_t value)
{
    registers[low] = (uint8_t)value;
    registers[low + 1] = (uint8_t)(value >> 8);
}

static int BreakpointAt(uint32_t address)
{
    for (int i = 0; i < breakpointCount; i++)
    {
        if (breakpoints[i].address == address)
        {
            return i;
        }
    }
    return -1;
}

/* Loads the image into the mapped areas and puts the target in its reset state. */
static void ResetState(void)
{
    memset(memory, 0, sizeof(memory));
    memset(memory, 0xff, programAreaSize);
    memset(memory + EX_PROGRAM_START, 0xff, exProgramAreaSize);
    for (long a = 0; a < imageSize && a < (long)MEMORY_SIZE; a++)
    {
        if (IsMapped((uint32_t)a))
        {
            memory[a] = image[a];
        }
    }
    if (mode != MODE_SIMULATOR)
    {
        for (int i = 0; i < breakpointCount; i++)
        {
            WriteWord(breakpoints[i].address, SW_BREAK_OPCODE);
        }
    }
    memset(registers, 0, sizeof(registers));
    SetPair(0, RESET_ADDRESS);
    SetPair(2, spInitialValue);
    flags = 0;
    count = 0;
}

/* Opens and closes one TCP connection to MtProxy; 0 when it is there. */
static int CheckServer(const char *address, uint32_t port)
{
    struct addrinfo hints, *list, *ai;
    char service[16];
    int ok = -1;

    memset(&hints, 0, sizeof(hints));
    hints.ai_socktype = SOCK_STREAM;
    snprintf(service, sizeof(service), "%u", port);
    if (address == NULL || getaddrinfo(address, service, &hints, &list) != 0)
    {
        return -1;
    }
    for (ai = list; ai != NULL && ok != 0; ai = ai->ai_next)
    {
        int s = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
        if (s < 0)
        {
            continue;
        }
        ok = connect(s, ai->ai_addr, ai->ai_addrlen) == 0 ? 0 : -1;
        close(s);
    }
    freeaddrinfo(list);
    return ok;
}

/* One step: the PC moves to the next word; past the end of the code, main returns to the exit
   address. Returns 1 when main returned. */
static int Step(void)
{
    uint32_t pc = (uint32_t)GetPair(0) + 2;
    int returned = 0;

    if (pc >= codeEnd)
    {
        pc = exitAddress;
        returned = 1;
    }
    SetPair(0, (uint16_t)pc);
    count++;
    return returned;
}

int MtsimInitEx(int simMode, const char *mtProxyAddress, uint32_t mtProxyPort, const char *fileName,
    int inFormat, int programSize, int dataSize, int exProgramSize, int spInitial, int grnum,
    int includeMultiplier, int acceptCtrlC, int cacheEnabled, uint32_t exit, int writable)
{
    FILE *f;

    /* Only the first call loads and initialises; later calls keep the state. The image is read as
       the flat binary whatever inFormat says; the instruction-set options (grnum,
       includeMultiplier, acceptCtrlC, cacheEnabled) change nothing in a simulator that executes
       no instructions. */
    (void)inFormat; (void)grnum; (void)includeMultiplier; (void)acceptCtrlC; (void)cacheEnabled;
    if (initialized)
    {
        return 0;
    }
    if (programSize < 0 || dataSize < 0 || exProgramSize < 0
        || (uint32_t)programSize + (uint32_t)dataSize > EX_PROGRAM_START
        || (uint32_t)exProgramSize > MEMORY_SIZE - EX_PROGRAM_START)
    {
        return -1;
    }
    if (simMode != MODE_SIMULATOR && CheckServer(mtProxyAddress, mtProxyPort) != 0)
    {
        return ERR_SERVER_CONNECTION;
    }
    if (fileName == NULL || (f = fopen(fileName, "rb")) == NULL)
    {
        return -1;
    }
    fseek(f, 0, SEEK_END);
    imageSize = ftell(f);
    fseek(f, 0, SEEK_SET);
    image = malloc(imageSize > 0 ? (size_t)imageSize : 1);
    if (imageSize < 0 || image == NULL || fread(image, 1, (size_t)imageSize, f) != (size_t)imageSize)
    {
        fclose(f);
        free(image);
        image = NULL;
        return -1;
    }
    fclose(f);

    mode = simMode;
    programAreaSize = (uint32_t)programSize;
    dataAreaSize = (uint32_t)dataSize;
    exProgramAreaSize = (uint32_t)exProgramSize;
    spInitialValue = (uint16_t)spInitial;
    exitAddress = (uint16_t)exit;
    programAreaWritable = writable;
    breakpointCount = 0;
    ResetState();

    /* The code ends after the last word of the program area that is not erased. */
    codeEnd = 0;
    for (uint32_t a = 0; a + 1 < programAreaSize; a += 2)
    {
        if (ReadWord(a) != 0xffff)
        {
            codeEnd = a + 2;
        }
    }
    initialized = 1;
    return 0;
}

int MtsimInit(int simMode, const char *mtProxyAddress, uint32_t mtProxyPort, const char *fileName,
    int inFormat, int programSize, int dataSize, int spInitial, int grnum, int includeMultiplier,
    int acceptCtrlC, int cacheEnabled, uint32_t exit, int writable)
{
    return MtsimInitEx(simMode, mtProxyAddress, mtProxyPort, fileName, inFormat, programSize,
        dataSize, 0, spInitial, grnum, includeMultiplier, acceptCtrlC, cacheEnabled, exit, writable);
}

int MtsimDestroy(void)
{
    free(image);
    image = NULL;
    imageSize = 0;
    breakpointCount = 0;
    if (hook != NULL)
    {
        dlclose(hook);
        hook = NULL;
    }
    initialized = 0;
    return 0;
}

int MtsimReset(void)
{
    if (!initialized)
    {
        return ERR_UNINITIALIZED;
    }
    ResetState();
    return 0;
}

int MtsimAddBreakpoint(uint32_t address)
{
    if (!initialized)
    {
        return ERR_UNINITIALIZED;
    }
    if ((address & 1) != 0 || !IsProgramAddress(address) || breakpointCount == MAX_BREAKPOINTS)
    {
        return -1;
    }
    breakpoints[breakpointCount].opcode = InstructionAt(address);
    breakpoints[breakpointCount].address = address;
    if (mode != MODE_SIMULATOR)
    {
        WriteWord(address, SW_BREAK_OPCODE);
    }
    return breakpointCount++;
}

int MtsimDeleteBreakpoint(int number)
{
    if (number < 0 || number >= breakpointCount)
    {
        return -1;
    }
    Breakpoint deleted = breakpoints[number];
    memmove(&breakpoints[number], &breakpoints[number + 1],
        (size_t)(breakpointCount - number - 1) * sizeof(Breakpoint));
    breakpointCount--;
    /* The word goes back only when no other breakpoint is left at that address. */
    if (mode != MODE_SIMULATOR && BreakpointAt(deleted.address) < 0)
    {
        WriteWord(deleted.address, deleted.opcode);
    }
    return 0;
}

/* Steps count instructions, stopping early on a breakpoint; returns its index, or -1. */
int MtsimStepi(int stepCount)
{
    int hit = -1;

    if (!initialized)
    {
        return ERR_UNINITIALIZED;
    }
    for (int i = 0; i < stepCount && hit < 0; i++)
    {
        Step();
        hit = BreakpointAt(GetPair(0));
    }
    return hit;
}

int MtsimStepiAndGetInfo(uint32_t *pc, uint16_t *opcode)
{
    int hit = MtsimStepi(1);

    *pc = GetPair(0);
    *opcode = InstructionAt(*pc);
    return hit;
}

int MtsimContinue(void)
{
    int hit = -1;

    if (!initialized)
    {
        return ERR_UNINITIALIZED;
    }
    continueFlag = 1;
    while (continueFlag)
    {
        int returned = Step();
        hit = BreakpointAt(GetPair(0));
        if (hit >= 0 || returned)
        {
            break;
        }
    }
    return hit;
}

int MtsimSetContinueFlag(int flag)
{
    continueFlag = flag;
    return 0;
}

uint32_t MtsimSetRegister(int regNum, uint8_t value)
{
    if (regNum < 0 || regNum > 15)
    {
        return FAILED;
    }
    registers[regNum] = value;
    return 0;
}

uint32_t MtsimSetExRegister(int exRegNum, uint16_t value)
{
    if (exRegNum < 0 || exRegNum > 14 || (exRegNum & 1) != 0)
    {
        return FAILED;
    }
    SetPair(exRegNum, value);
    return 0;
}

uint32_t MtsimGetRegister(int regNum)
{
    if (regNum < 0 || regNum > 15)
    {
        return FAILED;
    }
    return registers[regNum];
}

uint32_t MtsimGetExRegister(int exRegNum)
{
    if (exRegNum < 0 || exRegNum > 14 || (exRegNum & 1) != 0)
    {
        return FAILED;
    }
    return GetPair(exRegNum);
}

uint32_t MtsimGetMemoryValue(uint32_t address, int dataSize, uint8_t *buf)
{
    if (!initialized || dataSize < 0)
    {
        return FAILED;
    }
    for (int i = 0; i < dataSize; i++)
    {
        if (!IsMapped(address + (uint32_t)i))
        {
            return FAILED;
        }
    }
    memcpy(buf, memory + address, (size_t)dataSize);
    return 0;
}

void MtsimSetMemoryValue(uint32_t address, uint8_t value)
{
    if (!initialized || !IsMapped(address))
    {
        return;
    }
    if (IsProgramAddress(address) && mode == MODE_SIMULATOR && !programAreaWritable)
    {
        return;
    }
    memory[address] = value;
}

uint32_t MtsimGetPc(void)
{
    return GetPair(0);
}

int MtsimGetFlags(void)
{
    return flags;
}

/* Instructions stepped since the last reset. */
int MtsimGetCount(void)
{
    return count;
}

/* No opcode is decoded, so none is a call, a return or a software interrupt. */
int MtsimIsCall(uint32_t opcode)
{
    (void)opcode;
    return 0;
}

int MtsimIsRet(uint32_t opcode)
{
    (void)opcode;
    return 0;
}

int MtsimIsSwi(uint32_t opcode)
{
    (void)opcode;
    return 0;
}

uint32_t MtsimGetCallDestination(uint32_t pc, uint32_t opcode)
{
    (void)pc; (void)opcode;
    return FAILED;
}

/* The return address on top of the stack: the big-endian word just above SP. */
uint32_t MtsimGetReturnAddress(void)
{
    uint32_t sp = GetPair(2);
    if (!IsMapped(sp + 1) || !IsMapped(sp + 2))
    {
        return FAILED;
    }
    return (uint32_t)(memory[sp + 1] << 8 | memory[sp + 2]);
}

/* Loads the hook library for a program address. Its entry is not known here, so reaching the
   address only stops there, at the breakpoint that sylatia sets. */
int MtsimLoadHook(uint32_t address, const char *hookDllPath)
{
    void *loaded;

    if (!initialized)
    {
        return ERR_UNINITIALIZED;
    }
    if (!IsProgramAddress(address) || hookDllPath == NULL || (loaded = dlopen(hookDllPath, RTLD_NOW)) == NULL)
    {
        return ERR_LOAD_HOOK;
    }
    if (hook != NULL)
    {
        dlclose(hook);
    }
    hook = loaded;
    return 0;
}

/* Fills one DISASM_LINE_LENGTH-character row per word from startAddress: mode 0 gives the
   instruction text, mode 2 the two bytes ("lo hi"), a space, then the text. The text is the
   word as data, since no instruction is decoded. Returns the number of rows filled. */
int MtsimDisassemble(uint32_t startAddress, uint32_t endAddress, int disasmMode, char *buf, int numLines)
{
    int line = 0;

    for (uint32_t a = startAddress; a < endAddress && line < numLines; a += 2, line++)
    {
        char *row = buf + line * DISASM_LINE_LENGTH;
        uint16_t word = InstructionAt(a);

        memset(row, 0, DISASM_LINE_LENGTH);
        if (disasmMode == 2)
        {
            snprintf(row, DISASM_LINE_LENGTH, "%02x %02x .word 0x%04x", word & 0xff, word >> 8, word);
        }
        else
        {
            snprintf(row, DISASM_LINE_LENGTH, ".word 0x%04x", word);
        }
    }
    return line;
}

int MtsimGetDebugIfClock(uint32_t *clock)
{
    *clock = debugIfClock;
    return 0;
}

int MtsimSetDebugIfClock(uint32_t clock)
{
    debugIfClock = clock;
    return 0;
}
