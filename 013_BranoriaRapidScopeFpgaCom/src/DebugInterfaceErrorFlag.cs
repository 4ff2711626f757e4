/*
 * Error codes for the debug interface, zero meaning no error; 0x03 equals 0x01 | 0x02, so the
 * values are single codes, not independent bits.
 */
namespace Branoria.RapidScope.FpgaCom
{
    public enum DebugInterfaceErrorFlag
    {
        NoError = 0x00,
        InterfaceNotFound = 0x01,
        CommandCycleWaitOver200 = 0x02,
        DataCycleWaitOver200 = 0x03,
        CommandError = 0x04,
        WriteDataError = 0x05,
        ReadDataParityError = 0x06,
        DataPollingTimeout = 0x08,
        CommandCycleWaitOver256 = 0x10,
        DataCycleWaitOver256 = 0x11,
    }
}
