using System.Collections.Generic;

using Branoria.MtProxy.Client;
using Branoria.RapidScope.Plugin;

// In the Common namespace, not in Client: the plug-in accessors that derive from it (010's
// DownloaderApiAccessor) name it without a using of Branoria.MtProxy.Client.
namespace Branoria.MtProxy.Common
{
    /// <summary>
    /// Base of the client-side API accessors. An accessor turns its method calls into request
    /// words and hands them to the data communication; the responses come back through the
    /// events, which relay every response the data communication receives.
    /// </summary>
    public abstract class ApiAccessorBase
    {
        private IDataCommunication _dataCom;

        /// <summary>
        /// Token sent with the single APIs; the built-in one until a registered plug-in's token is
        /// set.
        /// </summary>
        private uint _apiToken = MtProxyConstants.BuiltinApiToken;

        public event SingleApiResponseReceivedEventHandler SingleApiResponseReceived;
        public event SpecialApiResponseReceivedEventHandler SpecialApiResponseReceived;

        public void SetDataCom(IDataCommunication dataCom)
        {
            if (_dataCom != null)
            {
                _dataCom.SingleApiResponseReceived -= OnSingleApiResponseReceived;
                _dataCom.SpecialApiResponseReceived -= OnSpecialApiResponseReceived;
            }
            _dataCom = dataCom;
            _dataCom.SingleApiResponseReceived += OnSingleApiResponseReceived;
            _dataCom.SpecialApiResponseReceived += OnSpecialApiResponseReceived;
        }

        public void SetApiToken(uint apiToken)
        {
            _apiToken = apiToken;
        }

        public uint GetApiToken()
        {
            return _apiToken;
        }

        /// <summary>
        /// Sends one request: [ApiType, API id, API token, arguments...].
        /// </summary>
        public void CallFunction(uint[] args)
        {
            _dataCom.CallFunction(args);
        }

        /// <summary>
        /// Registers the assembly this accessor is defined in as an API plug-in, by its path; MtProxy
        /// takes the file of the same name beside itself when the path does not exist on its host.
        /// The response carries the plug-in's API token in Data2.
        /// </summary>
        /// <returns>The special API id the response comes back under</returns>
        public BuiltinSpecialApiId RegisterApiPlugin(Node sender, Node receivers)
        {
            var args = new List<uint>();
            args.Add((uint)ApiType.SpecialApi);
            args.Add((uint)BuiltinSpecialApiId.REGISTER_PLUGIN);
            args.Add(MtProxyConstants.BuiltinApiToken);
            args.Add((uint)sender);
            args.Add((uint)receivers);
            // Request id, returned in Data of the response.
            args.Add(0);
            args.AddRange(NetworkByteOrderBitConverter.StringToUInt32(GetType().Assembly.Location));

            CallFunction(args.ToArray());
            return BuiltinSpecialApiId.REGISTER_PLUGIN;
        }

        /// <summary>
        /// Unregisters the plug-in whose token was set by SetApiToken.
        /// </summary>
        public void UnregisterApiPlugin(Node sender, Node receivers)
        {
            CallFunction(new uint[] {
                (uint)ApiType.SpecialApi,
                (uint)BuiltinSpecialApiId.UNREGIST_PLUGIN,
                MtProxyConstants.BuiltinApiToken,
                (uint)sender,
                (uint)receivers,
                _apiToken
            });
        }

        /// <summary>
        /// Asks for the type of the debug interface MtProxy is connected to; the response carries
        /// it in Data.
        /// </summary>
        public void GetInterfaceType(Node sender, Node receivers)
        {
            CallFunction(new uint[] {
                (uint)ApiType.SpecialApi,
                (uint)BuiltinSpecialApiId.GET_INTERFACE_TYPE,
                MtProxyConstants.BuiltinApiToken,
                (uint)sender,
                (uint)receivers
            });
        }

        /// <summary>
        /// Builds and sends a single API request with this accessor's token.
        /// </summary>
        protected void CallSingleApi(uint apiId, params uint[] apiArgs)
        {
            var args = new List<uint>();
            args.Add((uint)ApiType.SingleApi);
            args.Add(apiId);
            args.Add(GetApiToken());
            args.AddRange(apiArgs);

            CallFunction(args.ToArray());
        }

        private void OnSingleApiResponseReceived(ref ResponseData responseData, ref double receivedTime)
        {
            SingleApiResponseReceived?.Invoke(ref responseData, ref receivedTime);
        }

        private void OnSpecialApiResponseReceived(ref ResponseData responseData, ref double receivedTime)
        {
            SpecialApiResponseReceived?.Invoke(ref responseData, ref receivedTime);
        }
    }
}
