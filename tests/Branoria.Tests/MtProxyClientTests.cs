/*
 * Exercises the MtProxy client library against a live MtProxy process. The Server fixture starts
 * MtProxy once for the class on a free port, drains its redirected output, and waits until a
 * GET_INTERFACE_TYPE request is answered. Each test opens its own Session, which wires an
 * MtProxyClient to a BuiltinApiAccessor. The Session funnels single-API and special-API responses
 * into one queue and error reports into another. Requests go out either through the accessor's
 * typed methods or as raw word arrays built by Words, and answers are picked from the queue by the
 * API id in the high half of ParameterId.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Branoria.MtProxy.Client;
using Branoria.MtProxy.Common;
using Branoria.RapidScope.Plugin;
using Xunit;

namespace Branoria.Tests
{
    /// <summary>
    /// The MtProxy client library against bin/MtProxy.exe on the usbdebug stand-in board, started
    /// once for these tests on a free port written into its settings file.
    /// </summary>
    public class MtProxyClientTests : IClassFixture<MtProxyClientTests.Server>
    {
        /// <summary>
        /// Passed as both sender and receiver node on every call; InterfaceTypeIsTheUsbDebugAdapter
        /// checks that it comes back as the receivers.
        /// </summary>
        const Node Me = Node.CommonApi;
        readonly Server _server;

        public MtProxyClientTests(Server server)
        {
            _server = server;
        }

        public class Server : IDisposable
        {
            public readonly int Port = Run.FreePort();
            readonly Process _process;

            public Server()
            {
                var dir = Run.NewDir();
                Run.WriteMtProxySettings(dir, Port);
                var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Run.Bin, "MtProxy.exe") + "\"")
                {
                    WorkingDirectory = dir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                psi.EnvironmentVariables["XDG_CONFIG_HOME"] = dir;
                _process = Process.Start(psi);
                // Output and error streams are redirected and read asynchronously by handlers that
                // discard them, so the child can keep writing without its pipes filling up.
                _process.OutputDataReceived += (s, e) => { };
                _process.ErrorDataReceived += (s, e) => { };
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();

                // Until the target is initialized MtProxy answers with a status only.
                for (var i = 0; i < 60; i++)
                {
                    // Each attempt opens a new session and waits up to 1 s for the answer. After
                    // 60 unanswered attempts the TimeoutException below fails the fixture.
                    using (var session = new Session(Port))
                    {
                        session.Api.GetInterfaceType(Me, Me);
                        // Only a GET_INTERFACE_TYPE answer counts; TryResponse consumes and drops
                        // any other response already queued.
                        if (session.TryResponse(BuiltinSpecialApiId.GET_INTERFACE_TYPE, 1000).HasValue)
                        {
                            return;
                        }
                    }
                }
                throw new TimeoutException("MtProxy did not start");
            }

            public void Dispose()
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                }
            }
        }

        /// <summary>A client with the built-in accessor, collecting responses and error reports.</summary>
        class Session : IDisposable
        {
            public readonly MtProxyClient Client;
            public readonly BuiltinApiAccessor Api = new BuiltinApiAccessor();
            /// <summary>
            /// Filled from ErrorReportReceived; the tests that rely on it call
            /// StartReceivingErrorReport first.
            /// </summary>
            public readonly BlockingCollection<ErrorReport> Errors = new BlockingCollection<ErrorReport>();
            readonly BlockingCollection<ResponseData> _responses = new BlockingCollection<ResponseData>();

            public Session(int port)
            {
                Client = new MtProxyClient(IPAddress.Loopback, port);
                Client.ErrorReportReceived += (ErrorReport report, ref double time) => Errors.Add(report);
                // SetDataCom connects the accessor to the client; the handlers registered after it
                // only enqueue.
                Api.SetDataCom(Client);
                Api.SingleApiResponseReceived += (ref ResponseData data, ref double time) => _responses.Add(data);
                Api.SpecialApiResponseReceived += (ref ResponseData data, ref double time) => _responses.Add(data);
            }

            /// <summary>
            /// Takes responses in arrival order, discarding any whose ParameterId high 16 bits
            /// differ from apiId, and returns null once nothing arrives within timeoutMs. A steady
            /// stream of unrelated responses can therefore stretch the total wait. apiId may be an
            /// enum or a number, since it goes through Convert.ToUInt32.
            /// </summary>
            public ResponseData? TryResponse(object apiId, int timeoutMs = 10000)
            {
                ResponseData response;
                while (_responses.TryTake(out response, timeoutMs))
                {
                    if (response.ParameterId >> 16 == Convert.ToUInt32(apiId))
                    {
                        return response;
                    }
                }
                return null;
            }

            /// <summary>
            /// Turns a missing answer into an assertion failure after the default 10 s wait.
            /// </summary>
            public ResponseData Response(object apiId)
            {
                var response = TryResponse(apiId);
                Assert.True(response.HasValue, "no response to " + apiId);
                return response.Value;
            }

            public void Dispose()
            {
                Client.Dispose();
            }
        }

        /// <summary>
        /// Flattens arguments into the uint array that CallFunction takes. Strings and byte arrays
        /// go through NetworkByteOrderBitConverter, and anything else, enums included, becomes one
        /// word. The calls below use API type, API id and token first, then the request's own
        /// arguments.
        /// </summary>
        static uint[] Words(params object[] items)
        {
            var words = new List<uint>();
            foreach (var item in items)
            {
                if (item is string)
                    words.AddRange(NetworkByteOrderBitConverter.StringToUInt32((string)item));
                else if (item is byte[])
                    words.AddRange(NetworkByteOrderBitConverter.ByteToUInt32((byte[])item, 0, ((byte[])item).Length));
                else
                    words.Add(Convert.ToUInt32(item));
            }
            return words.ToArray();
        }

        [Fact]
        public void InterfaceTypeIsTheUsbDebugAdapter()
        {
            using (var session = new Session(_server.Port))
            {
                session.Api.GetInterfaceType(Me, Me);
                var response = session.Response(BuiltinSpecialApiId.GET_INTERFACE_TYPE);
                Assert.Equal(InterfaceType.UsbDebugIf, (InterfaceType)response.Data);
                Assert.Equal(Me, response.Receivers);
            }
        }

        [Fact]
        public void QueryInitCompleteRaisesInitCompleted()
        {
            using (var session = new Session(_server.Port))
            {
                var completed = new ManualResetEventSlim();
                session.Client.InitCompleted += () => completed.Set();
                session.Api.QueryInitCompleted();
                Assert.True(completed.Wait(10000));
            }
        }

        [Fact]
        public void ServerVersionIsTheLibraryVersion()
        {
            var v = AssemblyName.GetAssemblyName(Path.Combine(Run.Bin, "Branoria.dll")).Version;
            using (var session = new Session(_server.Port))
            {
                session.Api.CallFunction(Words(ApiType.SpecialApi, BuiltinSpecialApiId.GET_SERVER_VERSION, MtProxyConstants.BuiltinApiToken, Me, Me));
                var response = session.Response(BuiltinSpecialApiId.GET_SERVER_VERSION);
                // Each part is kept to two decimal digits, and Revision sits before Build. For
                // example, Major 1, Minor 2, Build 3, Revision 4 gives 1·1000000 + 2·10000 + 4·100
                // + 3 = 1020403.
                Assert.Equal((ulong)(v.Major % 100 * 1000000 + v.Minor % 100 * 10000 + v.Revision % 100 * 100 + v.Build % 100), response.Data);
            }
        }

        [Fact]
        public void WriteLogIsAnswered()
        {
            using (var session = new Session(_server.Port))
            {
                session.Api.CallFunction(Words(ApiType.SpecialApi, BuiltinSpecialApiId.WRITE_LOG, MtProxyConstants.BuiltinApiToken, 0, "log line from a client"));
                Assert.False(session.Response(BuiltinSpecialApiId.WRITE_LOG).IsErrorData());
            }
        }

        [Fact]
        public void PluginRegistersByPathAndByBytesAndUnregisters()
        {
            var plugin = Path.Combine(Run.Bin, "BranoriaMtProxyApi.dll");
            var bytes = File.ReadAllBytes(plugin);
            using (var session = new Session(_server.Port))
            {
                // The downloader's Open (API id 0) answers only under the token of its registration.
                session.Api.CallFunction(Words(ApiType.SpecialApi, BuiltinSpecialApiId.REGISTER_PLUGIN, MtProxyConstants.BuiltinApiToken, Me, Me, 1, plugin));
                // Data2 of the registration answer carries the plugin's token; the 1 before the
                // path selects registration by path.
                var token = (uint)session.Response(BuiltinSpecialApiId.REGISTER_PLUGIN).Data2;
                session.Api.CallFunction(Words(ApiType.SingleApi, 0, token, Me, Me));
                Assert.False(session.Response(0).IsErrorData());

                // Unregistering is sent under the plugin's own token, set on the accessor first.
                session.Api.SetApiToken(token);
                session.Api.UnregisterApiPlugin(Me, Me);
                session.Response(BuiltinSpecialApiId.UNREGIST_PLUGIN);
                session.Api.CallFunction(Words(ApiType.SingleApi, 0, token, Me, Me));
                // After unregistering, the same call under the old token must come back as an
                // error.
                Assert.True(session.Response(0).IsErrorData());

                // Registration from bytes: 2, then the length, then the file content packed into
                // words.
                session.Api.CallFunction(Words(ApiType.SpecialApi, BuiltinSpecialApiId.REGISTER_PLUGIN2, MtProxyConstants.BuiltinApiToken, Me, Me, 2, bytes.Length, bytes));
                token = (uint)session.Response(BuiltinSpecialApiId.REGISTER_PLUGIN2).Data2;
                session.Api.CallFunction(Words(ApiType.SingleApi, 0, token, Me, Me));
                Assert.False(session.Response(0).IsErrorData());
            }
        }

        [Fact]
        public void MemoryWriteIsReadBack()
        {
            using (var session = new Session(_server.Port))
            {
                session.Api.WriteMemory4Byte(Me, 0x200, 0x11223344);
                session.Api.ReadMemory4Byte(Me, Me, 0x200);
                Assert.Equal(0x11223344UL, session.Response(BuiltinSingleApiId.READ_MEMORY).Data);
                session.Api.ReadMemory1Byte(Me, Me, 0x201);
                // A one-byte read at 0x201 giving 0x33, the second-lowest byte of 0x11223344,
                // shows the word is stored little-endian.
                Assert.Equal(0x33UL, session.Response(BuiltinSingleApiId.READ_MEMORY).Data);
            }
        }

        [Fact]
        public void ProgramFileLoadsVerifiesAndDumps()
        {
            var dir = Run.NewDir();
            var program = Path.Combine(dir, "prog.bin");
            var dump = Path.Combine(dir, "dump.bin");
            File.WriteAllBytes(program, new byte[] { 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xDE, 0xF0 });
            using (var session = new Session(_server.Port))
            {
                // LoadProgramSram returns the API id whose answer must be awaited, so it is passed
                // straight to Response.
                session.Response(session.Api.LoadProgramSram(Me, Me, program));
                // The verify counts as passed when the low 16 bits of ParameterId are 0.
                Assert.Equal(0U, session.Response(session.Api.VerifyProgramSram(Me, Me, program)).ParameterId & 0xFFFF);
                session.Api.DumpMemory(Me, Me, 0, 8, dump);
                session.Response(BuiltinSingleApiId.DUMP_MEMORY);
            }
            // Compared after the session is disposed; only the first 8 bytes of the dump are used.
            Assert.Equal(File.ReadAllBytes(program), File.ReadAllBytes(dump).Take(8).ToArray());
        }

        [Fact]
        public void UnknownApiGivesAnErrorResponseAndAnErrorReport()
        {
            using (var session = new Session(_server.Port))
            {
                session.Client.StartReceivingErrorReport();
                ErrorReport report = null;
                // The report stream may open after the first request is answered.
                for (var i = 0; i < 10 && report == null; i++)
                {
                    // Id 9999 under the built-in token; every try must also get an ApiFailed
                    // response.
                    session.Api.CallFunction(Words(ApiType.SingleApi, 9999, MtProxyConstants.BuiltinApiToken, Me, Me));
                    Assert.Equal((uint)ErrorCode.ApiFailed, session.Response(9999).ErrorCode);
                    // Drains reports for up to 1 s per take and keeps only one whose message names
                    // 9999, since other reports may be queued.
                    while (report == null && session.Errors.TryTake(out var r, 1000))
                        if (r.Message.Contains("9999")) report = r;
                }
                Assert.NotNull(report);
                Assert.Equal((uint)ErrorCode.ApiFailed, report.ErrorCode);
            }
        }

        [Fact]
        public void UnreachableMtProxyIsReported()
        {
            // Nothing listens on a fresh free port, so every connection attempt fails.
            using (var session = new Session(Run.FreePort()))
            {
                session.Client.StartReceivingErrorReport();
                session.Api.ReadCpuStatus(Me, Me);
                // Two reports are expected, each ConnectionFailed, each within 10 s.
                for (var i = 0; i < 2; i++)
                {
                    Assert.True(session.Errors.TryTake(out var report, 10000));
                    Assert.Equal((uint)ErrorCode.ConnectionFailed, report.ErrorCode);
                }
            }
        }
    }
}
