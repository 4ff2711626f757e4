/*
 * Numbers the step kinds of a command sequence, from End at 0 to BufferToWithOffset at 9.
 */
namespace Branoria.MtLoader.DebugAdapter
{
    enum CommandSequence
    {
        End = 0,
        Read = 1,
        Write = 2,
        Polling = 3,
        BufferTo = 4,
        ToBuffer = 5,
        Loop = 6,
        Error = 7,
        AddressTo = 8,
        BufferToWithOffset = 9
    }
}
