/*
 * Entry point of the downloader API. The constructor asks MtProxyUtil for the handler list built
 * from this type, and SingleApi routes each call to the first handler that claims its interface
 * type and API id. Special and stream calls are not supported, and Dispose only empties the
 * handler list.
 */
using Branoria.RapidScope.Plugin;
using System;
using System.Collections.Generic;
using System.Linq;
using Branoria.MtProxy.Common;
using Branoria.Util;

namespace Branoria.MtProxy.Api
{
    public partial class DownloaderApi : IMtProxyApi
    {
        public DownloaderApi() {
            _singleApiHandlerList = MtProxyUtil.CreateSingleApiHandlerList(this.GetType());
        }

        public SingleResultQueue SingleApi(IInterfaceController interfaceController, uint apiId, uint apiToken, IArgStream args) {
            // Matching uses the controller's interface type, so the same API id reaches either the
            // RapidScope or the USB debug handler; an id no handler claims throws
            // InvalidApiIdException.
            var handler = _singleApiHandlerList.FirstOrDefault(h => h.IsMyApi(interfaceController.GetInterfaceType(), ApiType.Single, apiId));
            if (handler != null) {
                Logger.InfoFormat("Downloader API called. API ID:{0} \"{1}\"", apiId, (DownloaderApiId)apiId);
                
                return handler.HandleSingleApi(interfaceController, apiToken, args);
            }
            else {
                throw new InvalidApiIdException("Specified id of SingleApi is invalid: " + apiId);
            }
        }

        public SpecialResultQueue SpecialApi(IInterfaceController interfaceController, uint apiId, uint apiToken, IArgStream args) {
            throw new NotSupportedException();
        }

        public StreamResultQueue StreamApi(IInterfaceController interfaceController, uint apiId, uint apiToken, IArgStream args) {
            throw new NotSupportedException();
        }

        public void Initialize() {
        }

        public bool IsMyApi(InterfaceType interfaceType, ApiType apiType, uint apiId) {
            // Only single APIs are claimed, and only for ids that some handler accepts.
            return (apiType == ApiType.Single) && _singleApiHandlerList.Any(handler => handler.IsMyApi(interfaceType, apiType, apiId));
        }


        #region IDisposable Support
        private List<IMtProxySingleApiHandler> _singleApiHandlerList;

        private bool disposedValue = false; // 重複する呼び出しを検出するには

        /// <summary>
        /// Runs once; later calls do nothing because disposedValue is already set.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                if (disposing) {
                    _singleApiHandlerList.Clear();
                }

                disposedValue = true;
            }
        }

        public void Dispose() {
            Dispose(true);
        }
        #endregion
    }
}
