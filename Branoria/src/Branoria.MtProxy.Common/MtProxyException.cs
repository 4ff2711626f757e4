using System;

namespace Branoria.MtProxy.Common
{
    /// <summary>
    /// A failure the server reports to the caller: the status word of the reply is StatusCode and
    /// the error response carries ErrorCode.
    /// </summary>
    public class MtProxyException : Exception
    {
        public ErrorCode ErrorCode { get; private set; }
        public ErrorCode StatusCode { get; private set; }

        public MtProxyException(string message, ErrorCode errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
            StatusCode = errorCode;
        }
    }

    public class MtProxyApiException : MtProxyException
    {
        public MtProxyApiException(string message, ErrorCode errorCode)
            : base(message, errorCode)
        {
        }
    }

    public class MtProxyConnectionException : MtProxyException
    {
        public MtProxyConnectionException(string message, ErrorCode errorCode)
            : base(message, errorCode)
        {
        }
    }

    public class InvalidApiIdException : MtProxyApiException
    {
        public InvalidApiIdException(string message)
            : base(message, ErrorCode.ApiFailed)
        {
        }
    }

    public class InvalidApiParameterException : MtProxyApiException
    {
        public InvalidApiParameterException(string message)
            : base(message, ErrorCode.ApiFailed)
        {
        }
    }

    public class ApiTokenNotRegisterdException : MtProxyApiException
    {
        public ApiTokenNotRegisterdException(string message)
            : base(message, ErrorCode.ApiFailed)
        {
        }
    }

    /// <summary>
    /// The adapter was lost; MtProxy has to be restarted before it can serve it again.
    /// </summary>
    public class ServerNotRestartedYetException : MtProxyConnectionException
    {
        public ServerNotRestartedYetException(string message)
            : base(message, ErrorCode.ConnectionFailed)
        {
        }
    }
}
