/*
 * Takes decoded argument streams for the three API kinds and hands them to an MtProxyApiManager
 * built over the same interface controller. Each entry reads the API id as the first value; the
 * manager then reads the token and the API-specific arguments, in that order.
 */
using Branoria.MtProxy.Api;
using Branoria.MtProxy.Common;
using Branoria.RapidScope.Plugin;
using Branoria.Util;

namespace Branoria.MtProxy.Server
{
    public class MtProxyApiInvoker
    {
        readonly IInterfaceController _interfaceController;
        readonly MtProxyApiManager _apiManager;

        public bool Initialzed { get; private set; }

        public MtProxyApiInvoker(IInterfaceController interfaceController)
        {
            _interfaceController = interfaceController;
            // Initialzed becomes true only when the controller raises InitCompleted, and nothing
            // here resets it.
            _interfaceController.InitCompleted += () => { Initialzed = true; Logger.Info("MtProxy initialization completed"); };
            _apiManager = new MtProxyApiManager(_interfaceController);
        }

        public StreamResultQueue InvokeStreamApi(IArgStream args)
        {
            var apiToken = args.ReadUInt();
            return _apiManager.StreamApi(apiToken, args);
        }

        public SpecialResultQueue InvokeSpecialApi(IArgStream args)
        {
            // Special and single calls are serialized by locking the shared controller; stream
            // calls take no lock.
            lock (_interfaceController)
            {
                var apiId = checked((uint)args.ReadUInt());
                return _apiManager.SpecialApi(apiId, args);
            }
        }

        public SingleResultQueue InvokeSingleApi(IArgStream args)
        {
            lock (_interfaceController)
            {
                var apiId = checked((uint)args.ReadUInt());
                return _apiManager.SingleApi(apiId, args);
            }
        }
    }
}
