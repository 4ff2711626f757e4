/*
 * Numbers the programmer-control operations, from status reading and erasing through storing and
 * reading program and protocol data.
 */
namespace Branoria.MtLoader.DebugAdapter
{
    enum ProgrammerControlCode
    {
        ReadStatus = 0,
        Erase = 1,
        Verify = 2,
        StartProgramming = 3,
        Abort = 4,
        StartReading = 5,
        NextReading = 6,
        StoreProgramData = 7,
        StoreProtocolData = 8,
        ReadProgramData = 9,
        ReadProtocolData = 10
    }
}
