using System.Collections.Generic;

using Branoria.MtProxy.Common;

namespace Branoria.MtProxy.Client
{
    /// <summary>
    /// A response frame of a single API arrived; receivedTime is in milliseconds.
    /// </summary>
    public delegate void SingleApiResponseReceivedEventHandler(ref ResponseData responseData, ref double receivedTime);

    /// <summary>
    /// A response frame of a special API arrived; receivedTime is in milliseconds.
    /// </summary>
    public delegate void SpecialApiResponseReceivedEventHandler(ref ResponseData responseData, ref double receivedTime);

    /// <summary>
    /// MtProxy or the connection to it reported an error; receivedTime is in milliseconds.
    /// </summary>
    public delegate void ErrorReportReceivedEventHandler(ErrorReport errorReport, ref double receivedTime);

    /// <summary>
    /// A single API request was handed to the client; the words of the request in decimal.
    /// </summary>
    public delegate void SingleApiCalledEventHandler(List<string> apiArgs);
}
