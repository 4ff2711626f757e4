/*
 * Declares three public enums: identifiers for the downloader API operations, protocol constants
 * for read waits, final-data and address-direction flags, and EEPROM downloader result codes.
 */
namespace Branoria.MtProxy.Api
{
    public enum DownloaderApiId
    {
        Open,
        WriteControlCommand,
        ReadControlCommand,
        GetReadMemoryTimeout,
        SetReadMemoryTimeout,
        ReadMemoryWaitExpected,
        WriteSequence,
        WriteBuffer,
        StartSequence,
        ReadBuffer
    }

    public enum DownloaderApiConstants
    {
        WaitExpectedFailed = 0x8FF,
        /// <summary>
        /// NotFinalData and WriteDeviceAddressForWrite both equal 0, and FinalData and
        /// WriteDeviceAddressForRead both equal 1, so turning one of these values back into a name
        /// is ambiguous.
        /// </summary>
        NotFinalData = 0,
        FinalData = 1,
        WriteDeviceAddressForWrite = 0,
        WriteDeviceAddressForRead = 1
    }

    public enum EepromDownloaderErrorCode
    {
        Success,
        WriteDeviceAddressFailed,
        WriteWordAddressFailed,
        WriteDataFailed,
        WriteDataAndStopConditionFailed,
        DataComapreFailed,
        WaitForReadDataFailed,
        WaitForReadDataAndStopConditionFailed
    }
}
