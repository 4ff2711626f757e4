namespace Branoria.MtProxy.Common
{
    /// <summary>
    /// First word of a request: which kind of API is called. A single API returns its results
    /// and closes, a special API is one of the server's own, a stream API keeps sending.
    /// </summary>
    public enum ApiType : uint
    {
        SingleApi = 1,
        Single = SingleApi,
        SINGLE_API = SingleApi,
        FuncBlockApi = SingleApi,

        SpecialApi = 2,
        Special = SpecialApi,

        StreamApi = 3,
        Stream = StreamApi,
    }

    /// <summary>
    /// Status word of a reply and error code of an error response or report.
    /// </summary>
    public enum ErrorCode : uint
    {
        NoError = 0,
        /// <summary>The server is not ready: the target's initialization has not completed.</summary>
        RuntimeError = 1,
        ApiFailed = 2,
        AccessDenied = 3,
        ExternalError = 4,
        DebugIfError = 5,
        ConnectionFailed = 6,
        RequestTimeout = 7,
        /// <summary>The checker's name for a failed connection to MtProxy.</summary>
        DataCommunicationError = ConnectionFailed,
        DebugBoardCommunicationError = 9,
        DebugBoardCommunicationReadError = 10,
        DebugBoardCommunicationTimeoutError = 11,
        SystemError = 12,
        WatchdogTimerExpired = 13,
    }

    /// <summary>
    /// Status word sent for failures that are not the server's own.
    /// </summary>
    public enum InternalMeasurementStatus : uint
    {
        NoError = ErrorCode.NoError,
        ExternalError = ErrorCode.ExternalError,
    }

    /// <summary>
    /// Status of the USB debug interface's native calls.
    /// </summary>
    public enum UsbDebugErrorCode : int
    {
        NO_ERROR = 0,
    }
}
