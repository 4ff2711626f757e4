using Branoria.MtProxy.Common;
using Branoria.MtProxy.Error;
using Branoria.RapidScope.Plugin;
using Branoria.Util;

namespace Branoria.RapidScope.FpgaCom
{
    public abstract partial class RapidScopeIfControllerBase
    {
        /// <summary>
        /// Hands the board's answer to an interrupt command to whoever waits for it: the command's
        /// callback and result queue. ParameterId is the command's AdditionalUserData (API id in
        /// the upper 16 bits). When the board reports a debug interface error, the answer is an
        /// error response, the error is reported to the error report streams, and the debug
        /// interface is reset with its hardware breakpoint restored.
        /// </summary>
        protected virtual void ProcessInterruptResponseData(ref InterruptResponseData interruptResponse, ref CommandPacket commandPacket)
        {
            var responseData = new ResponseData
            {
                Sender = Node.RxIf,
                Receivers = commandPacket.Receivers,
                ParameterId = commandPacket.AdditionalUserData,
                ApiToken = commandPacket.ApiToken,
                Data = interruptResponse.Data,
                Data2 = interruptResponse.Data2,
            };

            var errorFlag = (DebugInterfaceErrorFlag)interruptResponse.ErrorFlag;
            if (errorFlag != DebugInterfaceErrorFlag.NoError)
            {
                var message = string.Format("Debug interface error. ErrorFlag:{0}({1})", interruptResponse.ErrorFlag, errorFlag);
                Logger.Info(message);
                ErrorReporter.AddErrorReport((uint)ErrorCode.DebugIfError, message);
                responseData.Sender = Node.Proxy;
                responseData.Data = (uint)ErrorCode.DebugIfError;
                responseData.Data2 = interruptResponse.ErrorFlag;
                responseData.ErrorCode = (uint)ErrorCode.DebugIfError;
                ResetDebugInterfacesAndRestoreHbp();
            }

            if (commandPacket.InterruptResponseCallback != null)
            {
                commandPacket.InterruptResponseCallback(ref responseData);
            }
            if (commandPacket.InterruptResponseQueue != null)
            {
                commandPacket.InterruptResponseQueue.Add(responseData);
            }
        }
    }
}
