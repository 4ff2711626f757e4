/*
 * Routes built-in API calls to handler objects that the interface controller supplies at
 * construction. Single and stream calls each take the first handler in the matching list whose
 * IsMyApi accepts the caller's interface type, the call kind and the id, then pass it the token
 * and arguments. IsMyApi answers the same question without dispatching. An unmatched single call
 * throws InvalidApiIdException, while an unmatched stream call is logged and gets an
 * already-closed queue. Special calls are always rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Branoria.MtProxy.Common;
using Branoria.RapidScope.Plugin;
using Branoria.Util;

namespace Branoria.MtProxy.Api
{
    public class BuiltinApi :IMtProxyApi
    {
        /// <summary>
        /// Handler order matters: if several handlers accept the same id, the earlier one wins.
        /// </summary>
        private readonly List<IMtProxySingleApiHandler> _singleApiHandlerList;
        private readonly List<IMtProxyStreamApiHandler> _streamApiHandlerList;
        public BuiltinApi(IInterfaceController interfaceController)
        {
            // The lists are stored as returned, not copied, so Dispose clears those same list
            // objects.
            _singleApiHandlerList = interfaceController.GetBuiltinSingleApiHandlers();
            _streamApiHandlerList = interfaceController.GetBuiltinStreamApiHandlers();
        }

        public void Initialize()
        {
        }

        public SpecialResultQueue SpecialApi(IInterfaceController interfaceController, uint apiId, uint apiToken, IArgStream args)
        {
            throw new InvalidApiIdException($"Specified id of BuiltinSpecialApi is invalid: {apiId}");
        }

        public SingleResultQueue SingleApi(IInterfaceController interfaceController, uint apiId, uint apiToken, IArgStream args)
        {
            IMtProxySingleApiHandler handler = _singleApiHandlerList.FirstOrDefault(h => h.IsMyApi(interfaceController.GetInterfaceType(), ApiType.Single, apiId));
            if (handler != null)
            {
                // The enum cast only names the id in the log; an id with no named member prints as
                // its number.
                Logger.InfoFormat("Builtin single API called. API ID:{0} \"{1}\"", apiId, ((BuiltinSingleApiId)(int)apiId).ToString());
                return handler.HandleSingleApi(interfaceController, apiToken, args);
            }
            else
            {
                throw new InvalidApiIdException($"Specified id of BuiltinSingleApi is invalid: {apiId}");
            }
        }

        public StreamResultQueue StreamApi(IInterfaceController interfaceController, uint apiId, uint apiToken, IArgStream args)
        {
            IMtProxyStreamApiHandler handler = _streamApiHandlerList.FirstOrDefault(h => h.IsMyApi(interfaceController.GetInterfaceType(), ApiType.Stream, apiId));
            if (handler != null)
            {
                Logger.InfoFormat("Builtin stream API called. API ID:{0} \"{1}\"", apiId, ((BuiltinStreamApiId)(int)apiId).ToString());
                return handler.HandleStreamApi(interfaceController, apiToken, args);
            }

            Logger.Info($"Specified id of BuiltinStreamApi is invalid: {apiId}");
            // Setting WriteClosed tells the reader that no results will follow.
            var result = new StreamResultQueue();
            result.WriteClosed = true;
            return result;
        }

        public bool IsMyApi(InterfaceType interfaceType, ApiType apiType, uint apiId)
        {
            bool result = false;
            // Any other ApiType, such as Special, falls through and reports false.
            if (apiType == ApiType.Single)
            {
                result = _singleApiHandlerList.Any(h => h.IsMyApi(interfaceType, apiType, apiId));

            }
            else if (apiType == ApiType.Stream)
            {
                result = _streamApiHandlerList.Any(h => h.IsMyApi(interfaceType, apiType, apiId));
            }
            return result;
        }


        #region IDisposable Support
        private bool disposedValue = false; //<-to detect redundant calls

        /// <summary>
        /// Clearing happens once, and only on explicit disposal; Dispose(false) just sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _singleApiHandlerList.Clear();
                    _streamApiHandlerList.Clear();
                }

                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);

        }
        #endregion
    }

}
