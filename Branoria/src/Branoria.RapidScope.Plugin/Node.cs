using System;

namespace Branoria.RapidScope.Plugin
{
    /// <summary>
    /// Parties of an API call. Requests and responses carry a sender and receivers; receivers is
    /// a set, so each node is one bit and a client keeps the responses whose receivers hold its
    /// own bit.
    /// </summary>
    [Flags]
    public enum Node : uint
    {
        None = 0x0000,
        /// <summary>The FPGA board's interrupt (request/response) side.</summary>
        RxIf = 0x0001,
        /// <summary>The FPGA board's main loop (sampling) side.</summary>
        RxMainLoop = 0x0002,
        UserAppPc = 0x0004,
        Application = 0x0008,
        /// <summary>Sender of the error responses that the server makes itself.</summary>
        Proxy = 0x0010,
        MtProxy = 0x0020,
        MtProxyServer = 0x0040,
        DownloaderApi = 0x0080,
        INSTRUMENT_CONTROLLER = 0x0100,
        ReactProtoPlugin = 0x0200,
        CommonApi = 0x0400,
        Debugger = 0x0800,
    }
}
