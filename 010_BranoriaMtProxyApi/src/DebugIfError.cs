/*
 * Error codes returned by the native USB debug calls; UsbDebugInterface casts each nonzero result
 * to this type to choose between retrying, resetting or exiting.
 */
namespace Branoria.MtProxy.Api
{
    internal enum DebugIfError
    {
        None,
        TargetError,
        UsbError,
        MemoryInterfaceError,
        ProgramInterfaceError,
        VerifyError,
        OperationError,
        CommandCycleWaitOver200 = 18,
        DataCycleWaitOver200,
        CommandError,
        WriteDataError,
        ReadDataParityError,
        DataPollingTimeout = 24,
        CommandCycleWaitOver256 = 32,
        DataCycleWaitOver256
    }
}
