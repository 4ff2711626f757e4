/*
 * Assigns the packet codes for adapter requests, covering memory reads and writes, buffer
 * transfers and sequences. Information uses the character code of 'I', and None is 0xFF.
 */
namespace Branoria.MtLoader.DebugAdapter
{
    enum PacketCode
    {
        Information = (int)'I',
        ReadTargetMemory = 0x06,
        WriteTargetMemory = 0x16,
        Reset = 0x20,
        SetTimeout = 0x29,
        HostRead = 0x2A,
        HostWrite = 0x2B,
        ReadBuffer = 0x2C,
        WriteBuffer = 0x2D,
        WriteSequence = 0x2E,
        StartSequence = 0x2F,
        SetDebugIFClock = 0x28,
        GetDebugIFClock = 0x30,
        ProgrammerControl = 0x31,
        None = 0xFF
    }
}
