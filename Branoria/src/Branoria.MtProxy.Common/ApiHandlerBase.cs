/*
 * Four abstract bases for API handlers; a subclass supplies only its API id and its handling, and
 * IsMyApi matches a request on three things: the interface type, the API type (single or stream)
 * and that id. The USB debug interface bases match InterfaceType.UsbDebugIf, and the FPGA board
 * bases match InterfaceType.Usb.
 */
using Branoria.RapidScope.Plugin;

namespace Branoria.MtProxy.Common
{
    /// <summary>
    /// A single API of the USB debug interface. Handlers of both adapters share ids, so a handler
    /// answers only for its own interface.
    /// </summary>
    public abstract class MtProxySingleApiHandlerForUsbDebugIfBase : IMtProxySingleApiHandler
    {
        public bool IsMyApi(InterfaceType interfaceType, ApiType apiType, uint apiId)
        {
            // For example, a single request with id 5 on InterfaceType.Usb returns false here even
            // when GetApiId returns 5.
            return interfaceType == InterfaceType.UsbDebugIf && apiType == ApiType.Single && apiId == GetApiId();
        }

        /// <summary>
        /// IsMyApi reads this on every match.
        /// </summary>
        public abstract uint GetApiId();

        public abstract SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args);
    }

    public abstract class MtProxyStreamApiHandlerForUsbDebugIfBase : IMtProxyStreamApiHandler
    {
        public bool IsMyApi(InterfaceType interfaceType, ApiType apiType, uint apiId)
        {
            // Unlike the single API base, this matches only ApiType.Stream, so a single and a
            // stream handler may share one id.
            return interfaceType == InterfaceType.UsbDebugIf && apiType == ApiType.Stream && apiId == GetApiId();
        }

        public abstract uint GetApiId();

        public abstract StreamResultQueue HandleStreamApi(IInterfaceController interfaceController, uint apiToken, IArgStream args);
    }

    /// <summary>
    /// A single API of the RapidScope FPGA board.
    /// </summary>
    public abstract class MtProxySingleApiHandlerForRapidScopeIfBase : IMtProxySingleApiHandler
    {
        public bool IsMyApi(InterfaceType interfaceType, ApiType apiType, uint apiId)
        {
            // The FPGA board is InterfaceType.Usb, not UsbDebugIf.
            return interfaceType == InterfaceType.Usb && apiType == ApiType.Single && apiId == GetApiId();
        }

        public abstract uint GetApiId();

        public abstract SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args);
    }

    public abstract class MtProxyStreamApiHandlerForRapidScopeIfBase : IMtProxyStreamApiHandler
    {
        public bool IsMyApi(InterfaceType interfaceType, ApiType apiType, uint apiId)
        {
            // This needs both InterfaceType.Usb and ApiType.Stream.
            return interfaceType == InterfaceType.Usb && apiType == ApiType.Stream && apiId == GetApiId();
        }

        public abstract uint GetApiId();

        public abstract StreamResultQueue HandleStreamApi(IInterfaceController interfaceController, uint apiToken, IArgStream args);
    }
}

namespace Branoria.MtProxy.Registers
{
}
