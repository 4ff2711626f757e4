/*
 * Keeps a table of API handlers keyed by a numeric token and routes single, special and stream
 * calls to the handler that owns the token and accepts the id for the controller's interface type.
 * The built-in handler sits under a fixed token, and special calls to that token are answered
 * here: init query, interface type, plugin registration from a path or from raw bytes,
 * unregistration, logging, server version and rescue. Registering loads a plugin from a temporary
 * file, maps its GUID to a token and returns that token, which callers put in later argument
 * streams. Unknown tokens and ids raise exceptions.
 */
using Branoria.MtProxy.Api;
using Branoria.MtProxy.Common;
using Branoria.RapidScope.FpgaCom;
using Branoria.RapidScope.Plugin;
using Branoria.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Branoria.MtProxy.Server
{
    public class MtProxyApiManager
    {
        /// <summary>
        /// Source of new plugin tokens; Next returns a non-negative int, so drawn tokens fall in 0
        /// to int.MaxValue.
        /// </summary>
        readonly Random _apiTokenGenerator;

        /// <summary>
        /// Token to handler; the built-in handler is added in the constructor and
        /// UnregisterApiPlugin does not remove it.
        /// </summary>
        readonly Dictionary<uint, IMtProxyApi> _apiTable;
        /// <summary>
        /// Plugin GUID to token, so loading a plugin whose GUID is already known reuses its token
        /// and replaces the old handler.
        /// </summary>
        readonly Dictionary<string, uint> _apiPluginGuidTable;

        readonly IInterfaceController _interfaceController;
        readonly CommandPacketDirector _queryInitCompleteDirector;

        public MtProxyApiManager(IInterfaceController interfaceController)
        {
            _interfaceController = interfaceController;
            _apiTokenGenerator = new Random();
            _queryInitCompleteDirector = new CommandPacketDirector(new QueryInitCompleteCommandPacketBuilder());
            _apiTable = new Dictionary<uint, IMtProxyApi>();
            _apiTable[MtProxyConstants.BuiltinApiToken] = new BuiltinApi(_interfaceController);
            _apiPluginGuidTable = new Dictionary<string, uint>();
        }

        public SingleResultQueue SingleApi(uint apiId, IArgStream args)
        {
            // The token follows the id already read by the invoker; each handler reads its own
            // arguments after it.
            var apiToken = args.ReadUInt();
            // Any token absent from the table is rejected before a handler runs.
            if (!IsValidToken(apiToken))
            {
                throw new ApiTokenNotRegisterdException(string.Format("Api token not registered: {0}", apiToken));
            }
            // The handler decides whether it serves this id for the current interface type and
            // call kind; otherwise the call fails with InvalidApiIdException.
            if (_apiTable[apiToken].IsMyApi(_interfaceController.GetInterfaceType(), ApiType.Single, apiId))
            {
                return _apiTable[apiToken].SingleApi(_interfaceController, apiId, apiToken, args);
            }
            else
            {
                throw new InvalidApiIdException(string.Format("Specified id of SingleApi is invalid: {0}", apiId));
            }
        }

        public SpecialResultQueue SpecialApi(uint apiId, IArgStream args)
        {
            // The cast is used for the switch and the log; an id with no matching member falls to
            // the default branch.
            var enumApiId = (BuiltinSpecialApiId)apiId;

            var apiToken = args.ReadUInt();
            if (!IsValidToken(apiToken))
            {
                throw new ApiTokenNotRegisterdException(string.Format("Api token not registered: {0}", apiToken));
            }

            // Built-in special ids are answered by this class instead of being passed to the
            // built-in handler's SpecialApi.
            if (apiToken == MtProxyConstants.BuiltinApiToken)
            {
                Logger.InfoFormat("Builtin Special API called. API ID:{0} \"{1}\"", enumApiId, enumApiId.ToString());
                switch (enumApiId)
                {
                    case BuiltinSpecialApiId.QUERY_INIT_COMPLETE:
                        {
                            return QueryInitCompleted(_interfaceController, args);
                        }

                    case BuiltinSpecialApiId.GET_INTERFACE_TYPE:
                        {
                            return GetInterfaceType(_interfaceController.GetInterfaceType(), args);
                        }
                    case BuiltinSpecialApiId.REGISTER_PLUGIN:
                        {
                            return RegisterApiPlugin(args);
                        }

                    case BuiltinSpecialApiId.REGISTER_PLUGIN2:
                        {
                            return RegisterApiPlugin2(args);
                        }

                    case BuiltinSpecialApiId.UNREGIST_PLUGIN:
                        {
                            return UnregisterApiPlugin(args);
                        }

                    case BuiltinSpecialApiId.WRITE_LOG:
                        {
                            return WriteLog(args);
                        }
                    case BuiltinSpecialApiId.GET_SERVER_VERSION:
                        {
                            return GetServerVersion(args);
                        }
                    case BuiltinSpecialApiId.RESCUE_FROM_WAITING_STATE:
                        return RescueFromWaitingState(args);

                    default:
                        throw new InvalidApiIdException(string.Format("Specified id of SpecialApi is invalid: {0}", apiId));
                }
            }
            else
            {
                // Plugin tokens go through the same ownership check as single calls.
                if (_apiTable[apiToken].IsMyApi(_interfaceController.GetInterfaceType(), ApiType.Special, apiId))
                {
                    return _apiTable[apiToken].SpecialApi(_interfaceController, apiId, apiToken, args);
                }
                else
                {
                    throw new InvalidApiIdException(string.Format("Specified id of SingleApi is invalid: {0}", apiId));
                }
            }
        
        }

        #region Builtin API
        /// <summary>
        /// Replies to the requested receiver with the interface type as Data and code 1 in the
        /// upper 16 bits of ParameterId.
        /// </summary>
        protected SpecialResultQueue GetInterfaceType(InterfaceType type, IArgStream args)
        {
            var sender = args.ReadNode();
            var receiver = args.ReadNode();
            var retVal = new SpecialResultQueue();
            retVal.Add(new ResponseData
            {
                Sender = sender,
                Receivers = receiver,
                ApiToken = MtProxyConstants.BuiltinApiToken,
                ParameterId = 1 << 16,
				Data = (uint)type
            });
            return retVal;
        }

        protected SpecialResultQueue RegisterApiPlugin(IArgStream args)
        {
            var sender = args.ReadNode();
            var receiver = args.ReadNode();
            var requestId = args.ReadUInt();
            String path = args.ReadString();
            args.ReadFinished();

            // A path that exists is used as given; otherwise only its last component is kept and
            // looked up in the application base directory, so plugins\Foo.dll becomes Foo.dll
            // under AppContext.BaseDirectory.
            var isAbsolutePath = File.Exists(path);
            if (!isAbsolutePath)
            {
                char sep;
                // The separator is picked by whether the path contains a backslash, so paths in
                // either style reduce to the file name.
                if (path.Contains('\\'))
                {
                    sep = '\\';
                }
                else
                {
                    sep = '/';
                }
                path = Path.Combine(AppContext.BaseDirectory, path.Split(sep).Last());
            }

            // ロードしたDLLをOS側でロックしないために一時フォルダにコピーする
            var tempPath = Path.GetTempFileName();
            File.Copy(path, tempPath, true);
            path = tempPath;

            // The plugin is loaded from the temporary copy, not from the requested path.
            var api = PluginLoader.LoadMtProxyApi(path);

            var pluginGuid = MtProxyUtil.GetPluginGuid(api);
            uint apiToken;
            // A new GUID gets a fresh token; a known GUID keeps its token and the previous handler
            // is disposed before being replaced, so clients holding that token reach the new code.
            if (!_apiPluginGuidTable.ContainsKey(pluginGuid))
            {
                apiToken = GenerateApiToken();
                _apiPluginGuidTable[pluginGuid] = apiToken;
            }
            else
            {
                apiToken = _apiPluginGuidTable[pluginGuid];
                _apiTable[apiToken].Dispose();
            }
            _apiTable[apiToken] = api;

            var retval = new SpecialResultQueue();
            // 1 << 17 equals 2 << 16, so this reply carries code 2; Data echoes the caller's
            // request id so the reply can be matched, and Data2 is the token for later calls.
            retval.Add(new ResponseData
            {
                Sender = sender,
                Receivers = receiver,
                ApiToken = MtProxyConstants.BuiltinApiToken,
                ParameterId = 1 << 17,
				Data = requestId,
				Data2 = apiToken
            });

            return retval;
        }

        protected SpecialResultQueue RegisterApiPlugin2(IArgStream args)
        {
            var sender = args.ReadNode();
            var receiver = args.ReadNode();
            var requestId = args.ReadUInt();
            // The byte count is read as a length prefix before the DLL image itself.
            int dllSize = (int)args.ReadUInt();
            byte[] dllBytes = args.ReadBytes(dllSize);
            args.ReadFinished();

            uint apiToken;

            // ロードしたDLLをOS側でロックしないために一時フォルダにコピーする
            string path = Path.GetTempFileName();
            // The received image is written to a new temporary file because the loader takes a
            // file path.
            using (var s = new FileStream(path, FileMode.Create))
            {
                s.Write(dllBytes, 0, dllSize);
            }

            var api = PluginLoader.LoadMtProxyApi(path);

            var pluginGuid = MtProxyUtil.GetPluginGuid(api);
            // Same GUID-to-token handling as the path-based registration.
            if (!_apiPluginGuidTable.ContainsKey(pluginGuid))
            {
                apiToken = GenerateApiToken();
                _apiPluginGuidTable[pluginGuid] = apiToken;
            }
            else
            {
                apiToken = _apiPluginGuidTable[pluginGuid];
                _apiTable[apiToken].Dispose();
            }
            _apiTable[apiToken] = api;

            var retval = new SpecialResultQueue();
            // Same reply shape as RegisterApiPlugin, but with code 7.
            retval.Add(new ResponseData
            {
                Sender = sender,
                Receivers = receiver,
                ApiToken = MtProxyConstants.BuiltinApiToken,
                ParameterId = 7 << 16,
				Data = requestId,
                Data2 = apiToken
            });

            return retval;
        }

        protected SpecialResultQueue UnregisterApiPlugin(IArgStream args)
        {
            var sender = args.ReadNode();
            var receiver = args.ReadNode();
            var apiToken = args.ReadUInt();
            // The reply's Data is fixed at UInt32.MaxValue rather than a request id read from the
            // stream.
            uint requestId = UInt32.MaxValue;

            // An unknown token is skipped and still gets the code 3 reply; the built-in token is
            // refused inside the overload below.
            if (_apiTable.ContainsKey(apiToken))
                UnregisterApiPlugin(apiToken);

            var retVal = new SpecialResultQueue();
            retVal.Add(new ResponseData
            {
                Sender = Node.MtProxyServer,
                Receivers = receiver,
                ApiToken = MtProxyConstants.BuiltinApiToken,
                ParameterId = 3 << 16,
				Data = requestId
            });
            return retVal;
        }
        /// <summary>
        /// Removes both table entries and disposes the handler; passing the GUID skips asking the
        /// handler for it. Returns false for the built-in token or an unregistered one.
        /// </summary>
        protected bool UnregisterApiPlugin(uint apiToken, string apiPluginGuid = null)
        {
            if (apiToken != MtProxyConstants.BuiltinApiToken && IsValidToken(apiToken))
            {
                var api = _apiTable[apiToken];
                if (apiPluginGuid == null)
                {
                    apiPluginGuid = MtProxyUtil.GetPluginGuid(api);
                }
                _apiPluginGuidTable.Remove(apiPluginGuid);
                _apiTable.Remove(apiToken);
                api.Dispose();
                return true;
            }
            return false;
        }

        protected uint GenerateApiToken()
        {
            var tmpApiToken = (uint)(_apiTokenGenerator.Next());
            // If the draw matches a registered token or one of the two reserved values, another
            // value is drawn.
            if (_apiTable.ContainsKey(tmpApiToken)
                || MtProxyConstants.InvalidApiTokenValue == tmpApiToken
                || MtProxyConstants.BuiltinApiToken == tmpApiToken)
            {
                tmpApiToken = (uint)(_apiTokenGenerator.Next());
            }
            return tmpApiToken;
        }

        protected bool IsValidToken(uint apiToken)
        {
            // Validity means presence in the table, so the built-in token always counts as valid.
            return _apiTable.ContainsKey(apiToken);
        }

        protected SpecialResultQueue QueryInitCompleted(IInterfaceController interfaceController, IArgStream args)
        {
            // FPGA interfaces answer through a command packet whose reply arrives on the
            // controller's result queue; PC interfaces are answered at once with ParameterId 0;
            // other types defer to the controller.
            if (interfaceController.GetInterfaceType() == InterfaceType.Fpga)
            {
                var packet = _queryInitCompleteDirector.Construct();
                return interfaceController.RegisterCommandAndGetResultQueue(ref packet);
            }
            else if (interfaceController.GetInterfaceType() == InterfaceType.PC)
            {
                var retval = new SpecialResultQueue();
                retval.Add(new ResponseData
                {
                    Sender = Node.MtProxyServer,
                    Receivers = Node.UserAppPc,
                    ParameterId = 0
                });
                return retval;
            }
            return interfaceController.QueryInitCompleted(args);
        }

        protected SpecialResultQueue WriteLog(IArgStream args)
        {
            var retval = new SpecialResultQueue();
            // This request carries no sender or receiver nodes: the level is read first, then the
            // message, which is logged at Info level.
            var logLevel = args.ReadUInt();
            Logger.Info(args.ReadString());
            // The acknowledgement always goes to Node.UserAppPc with code 4, since 1 << 18 equals
            // 4 << 16.
            retval.Add(new ResponseData
            {
                Sender = Node.MtProxyServer,
                Receivers = Node.UserAppPc,
                ApiToken = MtProxyConstants.BuiltinApiToken,
                ParameterId = 1 << 18,
            });
            return retval;
        }
        protected SpecialResultQueue GetServerVersion(IArgStream args)
        {
            var retval = new SpecialResultQueue();
            var sender = args.ReadNode();
            var receiver = args.ReadNode();
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            retval.Add(new ResponseData
            {
                Sender = Node.MtProxyServer,
                Receivers = receiver,
                ApiToken = MtProxyConstants.BuiltinApiToken,
                ParameterId = 5 << 16,
                Data = unchecked((ulong)(version.Major % 100 * 1000000 + (version.Minor % 100) * 10000 + (version.Revision % 100) * 100 + version.Build % 100))
            });
            return retval;
        }
        protected SpecialResultQueue RescueFromWaitingState(IArgStream args)
        {
            // The controller is released from waiting before the sender and receiver nodes are
            // read; the reply carries code 6 and Data 0.
            _interfaceController.RescueFromWaitingState();
            var retval = new SpecialResultQueue();
            var sender = args.ReadNode();
            var receiver = args.ReadNode();
            retval.Add(new ResponseData
            {
                Sender = Node.MtProxyServer,
                Receivers = receiver,
                ApiToken = MtProxyConstants.BuiltinApiToken,
                ParameterId = 6 << 16,
                Data = 0
            });
            return retval;
        }
        #endregion

        /// <summary>
        /// Unlike SpecialApi there is no built-in branch: the built-in token goes through the
        /// built-in handler's IsMyApi like any plugin.
        /// </summary>
        public StreamResultQueue StreamApi(uint apiId, IArgStream args)
        {
            var apiToken = args.ReadUInt();
            if (!IsValidToken(apiToken))
            {
                throw new ApiTokenNotRegisterdException(string.Format("Api token not registered: {0}", apiToken));
            }
            if (_apiTable[apiToken].IsMyApi(_interfaceController.GetInterfaceType(), ApiType.Stream, apiId))
            {
                return _apiTable[apiToken].StreamApi(_interfaceController, apiId, apiToken, args);
            }
            else
            {
                throw new InvalidApiIdException(string.Format("Specified id of StreamApi is invalid: {0}", apiId));
            }
        }
    }
}
