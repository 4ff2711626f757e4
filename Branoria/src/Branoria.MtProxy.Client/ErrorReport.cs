namespace Branoria.MtProxy.Client
{
    /// <summary>
    /// One error report from MtProxy's error report stream, or from the client when it cannot
    /// reach MtProxy.
    /// </summary>
    public class ErrorReport
    {
        public ErrorReport(uint errorCode, string message)
        {
            ErrorCode = errorCode;
            Message = message;
        }

        /// <summary>
        /// Value of <see cref="Branoria.MtProxy.Common.ErrorCode"/>.
        /// </summary>
        public uint ErrorCode { get; private set; }

        public string Message { get; private set; }
    }
}
