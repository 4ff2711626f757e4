/*
 * Single-bit debug control flags, Reset 0x01 through RunInstruction 0x10, which can be combined
 * with bitwise OR.
 */
namespace Branoria.MtLoader.DebugAdapter
{
    static class DebugControl
    {
        public const int Reset = 0x01;
        public const int Break = 0x02;
        public const int Resume = 0x04;
        public const int Step = 0x08;
        public const int RunInstruction = 0x10;
    }
}
