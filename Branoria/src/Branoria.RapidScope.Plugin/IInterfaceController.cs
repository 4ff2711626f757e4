using System;
using System.Collections.Generic;
using Branoria.MtProxy.Common;

namespace Branoria.RapidScope.Plugin
{
    /// <summary>
    /// A connection to a debug adapter, as the server and the API handlers use it.
    /// </summary>
    public interface IInterfaceController : IDisposable
    {
        CommunicationInitCompletedEventHandler InitCompleted { get; set; }

        bool CanConnect();
        bool OpenUsbDevice();
        string[] GetDeviceList();
        void Initialize();
        void Reset();
        void QueryInitCompleted();
        SpecialResultQueue QueryInitCompleted(IArgStream args);
        void StartDataReceive();
        void StartCheckConnectivity();
        bool IsDisconnected();
        void RescueFromWaitingState();

        void RegisterCommand(ref CommandPacket commandPacket);
        SingleResultQueue RegisterCommandAndGetResultQueue(ref CommandPacket commandPacket);
        void ClearCommandQueue();
        StreamResultQueue GetStreamResultQueue();
        void ClearStreamResultQueue();
        void GetInterfaceVersion(Node sender, Node receivers, uint versionType);
        void WaitFpga(uint waitCycle);

        InterfaceType GetInterfaceType();
        List<IMtProxySingleApiHandler> GetBuiltinSingleApiHandlers();
        List<IMtProxyStreamApiHandler> GetBuiltinStreamApiHandlers();
    }

    /// <summary>
    /// The handlers pass packets they do not keep by value.
    /// </summary>
    public static class InterfaceControllerExtensions
    {
        public static void RegisterCommand(this IInterfaceController interfaceController, CommandPacket commandPacket)
        {
            interfaceController.RegisterCommand(ref commandPacket);
        }

        public static SingleResultQueue RegisterCommandAndGetResultQueue(this IInterfaceController interfaceController, CommandPacket commandPacket)
        {
            return interfaceController.RegisterCommandAndGetResultQueue(ref commandPacket);
        }
    }

    /// <summary>
    /// Marks the parts that plug into MtProxy.
    /// </summary>
    public interface IRapidScopePlugin
    {
    }

    /// <summary>
    /// A set of APIs the server serves under one token: the built-in APIs or a plug-in's.
    /// </summary>
    public interface IMtProxyApi : IDisposable
    {
        void Initialize();
        bool IsMyApi(InterfaceType interfaceType, ApiType apiType, uint apiId);
        SingleResultQueue SingleApi(IInterfaceController interfaceController, uint apiId, uint apiToken, IArgStream args);
        SpecialResultQueue SpecialApi(IInterfaceController interfaceController, uint apiId, uint apiToken, IArgStream args);
        StreamResultQueue StreamApi(IInterfaceController interfaceController, uint apiId, uint apiToken, IArgStream args);
    }

    /// <summary>
    /// The entry class of a plug-in assembly.
    /// </summary>
    public interface IMtProxyApiProvider
    {
        IMtProxyApi Load();
    }

    public interface IMtProxySingleApiHandler
    {
        bool IsMyApi(InterfaceType interfaceType, ApiType apiType, uint apiId);
        uint GetApiId();
        SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args);
    }

    public interface IMtProxyStreamApiHandler
    {
        bool IsMyApi(InterfaceType interfaceType, ApiType apiType, uint apiId);
        uint GetApiId();
        StreamResultQueue HandleStreamApi(IInterfaceController interfaceController, uint apiToken, IArgStream args);
    }
}
