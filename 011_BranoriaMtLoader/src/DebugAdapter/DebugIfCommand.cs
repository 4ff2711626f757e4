/*
 * Numbers the debug-interface targets that HostRead and HostWrite address; MtProxy passes them on
 * as unsigned command codes.
 */
namespace Branoria.MtLoader.DebugAdapter
{
    enum DebugIfCommand
    {
        ID = 0,
        Status = 1,
        AddressLow = 2,
        AddressHigh = 3,
        DebugRegister = 4,
        CpuRegister = 5,
        TargetMemory = 6,
        ExtendedMemory = 7,
        Control = 1
    }
}
