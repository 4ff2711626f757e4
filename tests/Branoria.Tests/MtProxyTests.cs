/*
 * Starts MtProxy under xvfb-run next to a trayer tray, using a new settings folder and a free
 * port, and waits until the init-complete special API gets a full reply. It shuts MtProxy down by
 * killing the shell PID that the shell wrote to a file. Tests talk to the server in two ways:
 * through the client library's built-in accessor (Call), or as raw big-endian word requests over
 * TCP (Raw), built by Words and Single. Exec runs helper tools on MtProxy's display with its
 * environment. MtProxyRuleTests checks argument decoding, handler dispatch, the allow list and
 * settings in-process, with no server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Branoria.MtProxy.Api;
using Branoria.MtProxy.Client;
using Branoria.MtProxy.Common;
using Branoria.MtProxy.Settings;
using Branoria.RapidScope.Plugin;
using Xunit;

namespace Branoria.Tests
{
    /// <summary>
    /// bin/MtProxy.exe on the usbdebug stand-in board, on a display of its own with a system tray
    /// (trayer), its settings on a free port in a folder of its own. The client library's tests
    /// cover the special APIs, plug-ins, memory, program files by path and the error reports.
    /// </summary>
    public class MtProxyTests : IClassFixture<MtProxyTests.Server>
    {
        /// <summary>
        /// Every call below uses this node as both the target and the requesting node.
        /// </summary>
        const Node Me = Node.Debugger;
        /// <summary>
        /// xUnit builds one Server for the whole class and hands the same instance to every test,
        /// so all tests but the tray test share one MtProxy process.
        /// </summary>
        readonly Server _server;

        public MtProxyTests(Server server)
        {
            _server = server;
        }

        public class Server : IDisposable
        {
            /// <summary>
            /// This folder is both the working directory and XDG_CONFIG_HOME of every process that
            /// StartInfo builds. MtProxy finds its settings here, and the shell writes its
            /// "display" file here.
            /// </summary>
            public readonly string Config = Run.NewDir();
            public readonly int Port;
            public readonly Process Process;
            /// <summary>
            /// Holds the display name, the X authority file and the shell's PID, split from the
            /// "display" file. It stays null while MtProxy itself is being started, so StartInfo
            /// only adds DISPLAY and XAUTHORITY for later Exec calls.
            /// </summary>
            readonly string[] _display;

            public Server()
            {
                // The port is chosen before the settings are written, so MtProxy listens on the
                // port the tests connect to.
                Port = Run.FreePort();
                Run.WriteMtProxySettings(Config, Port);
                // The shell records its display, authority file and own PID ($$), starts trayer in
                // the background, and gives the tray a second to appear. It then execs mono, so
                // MtProxy keeps the recorded PID that Dispose kills. The -a flag lets xvfb-run
                // pick a free display number.
                Process = Process.Start(StartInfo("xvfb-run", "-a sh -c 'echo \"$DISPLAY $XAUTHORITY $$\" > display; trayer & sleep 1; exec mono \"" + Path.Combine(Run.Bin, "MtProxy.exe") + "\"'"));
                // Reading both redirected streams asynchronously keeps the pipes drained, so
                // MtProxy never blocks on a full output buffer.
                Process.BeginOutputReadLine();
                Process.BeginErrorReadLine();
                // Until the target is initialized MtProxy answers with a status only.
                for (var i = 0; i < 300 && !Served(); i++)
                {
                    // There are up to 300 tries 100 ms apart, which gives MtProxy about 30 seconds
                    // to finish initializing.
                    Thread.Sleep(100);
                }
                // Split() with no arguments splits on whitespace, giving [display, authority file,
                // PID]. By the time this runs, the shell has already written the file.
                _display = File.ReadAllText(Path.Combine(Config, "display")).Split();
            }

            bool Served()
            {
                try
                {
                    // A reply longer than the 4-byte status word means the target is initialized.
                    // A refused connection, before MtProxy listens, counts as not served yet.
                    return 4 < Raw(Port, "127.0.0.1", (uint)ApiType.SpecialApi, (uint)BuiltinSpecialApiId.QUERY_INIT_COMPLETE, 0).Length;
                }
                catch (SocketException)
                {
                    return false;
                }
            }

            ProcessStartInfo StartInfo(string program, string args)
            {
                // UseShellExecute must be false for the output redirection and the environment
                // variables below to take effect.
                var psi = new ProcessStartInfo(program, args) { WorkingDirectory = Config, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Config;
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                // Only set after the constructor has read the display file, that is, for programs
                // started through Exec.
                if (_display != null)
                {
                    psi.EnvironmentVariables["DISPLAY"] = _display[0];
                    psi.EnvironmentVariables["XAUTHORITY"] = _display[1];
                }
                return psi;
            }

            /// <summary>Runs a program on MtProxy's display with its settings; its exit code and output.</summary>
            public Tuple<int, string> Exec(string program, string args)
            {
                using (var p = Process.Start(StartInfo(program, args)))
                {
                    // Standard output is collected to its end while standard error is drained by
                    // events, so neither pipe fills up and stalls the child. Item1 is the exit
                    // code and Item2 is the standard output.
                    var output = p.StandardOutput.ReadToEndAsync();
                    p.BeginErrorReadLine();
                    // A child still running after 30 seconds is killed. The untimed wait that
                    // follows makes sure it has exited before ExitCode is read.
                    if (!p.WaitForExit(30000)) p.Kill();
                    p.WaitForExit();
                    return Tuple.Create(p.ExitCode, output.Result);
                }
            }

            public void Dispose()
            {
                // The shell PID from the display file became MtProxy through exec, so killing it
                // stops MtProxy. The wait gives it up to 10 seconds to go.
                if (!Process.HasExited)
                {
                    Process.GetProcessById(int.Parse(_display[2])).Kill();
                    Process.WaitForExit(10000);
                }
            }
        }

        /// <summary>
        /// Binds the client to the FROM address with port 0 (any free port), so MtProxy sees that
        /// source address. The allow-list test relies on this to connect from 127.0.0.2.
        /// </summary>
        static byte[] Raw(int port, string from, params uint[] words)
        {
            using (var client = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
            {
                client.Connect(IPAddress.Loopback, port);
                // BitConverter gives the host's byte order; reversing it gives big-endian on a
                // little-endian host. For example, 0x01020304 becomes 04 03 02 01 and then 01 02
                // 03 04.
                var request = words.SelectMany(w => BitConverter.GetBytes(w).Reverse()).ToArray();
                client.GetStream().Write(request, 0, request.Length);
                var reply = new MemoryStream();
                // CopyTo only returns once MtProxy closes the connection, so Raw depends on the
                // server closing after a single reply.
                client.GetStream().CopyTo(reply);
                return reply.ToArray();
            }
        }

        /// <summary>
        /// Strings and byte arrays are packed into words by NetworkByteOrderBitConverter. Numbers
        /// and enum values go through Convert.ToUInt32 as a single word each.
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

        /// <summary>Makes the calls through the built-in accessor; the first response under API id.</summary>
        ResponseData Call(object apiId, Action<BuiltinApiAccessor> calls)
        {
            // Each Call opens its own client connection and disposes it, so no responses carry
            // over from one test to the next.
            using (var client = new MtProxyClient(IPAddress.Loopback, _server.Port))
            {
                var api = new BuiltinApiAccessor();
                var responses = new BlockingCollection<ResponseData>();
                api.SetDataCom(client);
                // Single and special API responses go into one queue, so the same loop can wait
                // for either kind.
                api.SingleApiResponseReceived += (ref ResponseData data, ref double time) => responses.Add(data);
                api.SpecialApiResponseReceived += (ref ResponseData data, ref double time) => responses.Add(data);
                calls(api);
                ResponseData response;
                // Waits up to 10 seconds for each response. Responses whose ParameterId does not
                // carry APIID in its high 16 bits are skipped. For example, the reply to
                // WriteCpuRegister is dropped while waiting for READ_REGISTER.
                while (responses.TryTake(out response, 10000))
                {
                    if (response.ParameterId >> 16 == Convert.ToUInt32(apiId)) return response;
                }
                throw new TimeoutException("no response to " + apiId);
            }
        }

        static uint[] Single(BuiltinSingleApiId apiId, params object[] args)
        {
            // Word order: API type, API id, built-in token, then ARGS as packed by Words.
            return Words(new object[] { ApiType.SingleApi, apiId, MtProxyConstants.BuiltinApiToken }.Concat(args).ToArray());
        }

        [Fact]
        public void StartsWithItsTrayIconOnTheSettingsPortOnlyOnce()
        {
            // The panel is trayer's window. Its children should include the 24x24 tray icon.
            var panel = _server.Exec("xdotool", "search --classname panel").Item2.Trim();
            Assert.Contains("24x24", _server.Exec("xwininfo", "-children -id " + panel).Item2);
            // A second MtProxy started with the same XDG_CONFIG_HOME must exit with code 0, while
            // the first keeps serving.
            Assert.Equal(0, _server.Exec("mono", "\"" + Path.Combine(Run.Bin, "MtProxy.exe") + "\"").Item1);
            // An invalid value for the respawn option ends with exit code 255 and an "option
            // error" message.
            var bad = Run.Program("MtProxy.exe", "--respawn-as-another-process=maybe", Run.NewDir());
            Assert.Equal(255, bad.ExitCode);
            Assert.Contains("option error", bad.Out);
        }

        [Fact]
        public void BoardRegistersControlAndClockAnswerWhatTheBoardHolds()
        {
            Assert.Equal(1UL, Call(BuiltinSingleApiId.READ_MATISSE_ID, a => a.ReadMatisseId(Me, Me)).Data);
            Assert.Equal(0x0A0201UL, Call(BuiltinSingleApiId.READ_DEBUG_BOARD_INFO, a => a.ReadBoardInformation(Me, Me)).Data);
            // After BreakMatisse the CPU status is 7. After ResetMatisse (further down) it is 2.
            Assert.Equal(7UL, Call(BuiltinSingleApiId.READ_INTSTATE, a => { a.BreakMatisse(Me); a.ReadCpuStatus(Me, Me); }).Data);
            // The write's own response is skipped by Call, which waits for the read of the same
            // register 5.
            Assert.Equal(0xABUL, Call(BuiltinSingleApiId.READ_REGISTER, a => { a.WriteCpuRegister(Me, 5, 0xAB); a.ReadCpuRegister(Me, Me, 5); }).Data);
            Assert.Equal(0x1234UL, Call(BuiltinSingleApiId.READ_HBPADDR, a => { a.WriteHbp(Me, 0x1234); a.ReadHbp(Me, Me); }).Data);
            Assert.Equal(1UL, Call(BuiltinSingleApiId.READ_HBPENABLE, a => { a.WriteHbpEnalbe(Me, 1); a.ReadHbpEnable(Me, Me); }).Data);
            Assert.Equal(0x0201UL, Call(BuiltinSingleApiId.READ_CPUCONST, a =>
            {
                // Writes the low and high halves of the CPU setting as raw single API calls, then
                // reads both back as one value: 1 and 2 give 0x0201.
                a.CallFunction(Single(BuiltinSingleApiId.WRITE_DEBUG_REGISTER, Me, MtDebugRegisterCommand.CpuSettingLow, 1));
                a.CallFunction(Single(BuiltinSingleApiId.WRITE_DEBUG_REGISTER, Me, MtDebugRegisterCommand.CpuSettingHigh, 2));
                a.ReadCpuSetting(Me, Me);
            }).Data);
            // A step moves the PC (extended register 0) on by one instruction word and breaks.
            Assert.Equal(7UL << 16 | 0x102, Call(BuiltinSingleApiId.STEP_IN, a =>
            {
                // The PC starts at 0x100, and the expected step result is state 7 in the high half
                // and PC 0x102 in the low 16 bits.
                a.CallFunction(Single(BuiltinSingleApiId.WRITE_EX_REGISTER, Me, 0, 0x100));
                a.CallFunction(Single(BuiltinSingleApiId.STEP_IN, Me, Me));
            }).Data);
            // This call and the next only check that the answer is not an error.
            Assert.False(Call(BuiltinSingleApiId.EXEC_INSTRUCTION, a => a.CallFunction(Single(BuiltinSingleApiId.EXEC_INSTRUCTION, Me, 0x1234))).IsErrorData());
            Assert.False(Call(BuiltinSingleApiId.RESET_INTERFACE, a => a.CallFunction(Single(BuiltinSingleApiId.RESET_INTERFACE, Me))).IsErrorData());
            Assert.Equal(2UL, Call(BuiltinSingleApiId.READ_INTSTATE, a => { a.ResetMatisse(Me); a.ReadCpuStatus(Me, Me); }).Data);
            // 1 MHz is wait parameter 2, which is 833333 Hz.
            Assert.Equal(2UL, Call(BuiltinSingleApiId.READ_DEBUG_BOARD_WAIT, a => { a.SetDebugIfClock(Me, Me, 1000000); a.GetDebugIfWaitParameter(Me, Me); }).Data);
            Assert.Equal(833333UL, Call(BuiltinSingleApiId.GET_DEBUG_IF_CLOCK, a => a.CallFunction(Single(BuiltinSingleApiId.GET_DEBUG_IF_CLOCK, Me, Me))).Data);
            // The USB debug interface has no waiting state to rescue from: an error answer.
            Assert.True(Call(BuiltinSpecialApiId.RESCUE_FROM_WAITING_STATE, a => a.CallFunction(Words(ApiType.SpecialApi, BuiltinSpecialApiId.RESCUE_FROM_WAITING_STATE, 0, Me, Me))).IsErrorData());
        }

        [Fact]
        public void MemoryRestoresUpToTheEndAddressAndProgramBytesLoadAndVerify()
        {
            var file = Path.Combine(Run.NewDir(), "memory.bin");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4, 5 });
            // The restore range 0x300 to 0x303 takes the first four file bytes, 1 to 4, and leaves
            // out the fifth. A 4-byte read at 0x301 gets 02 03 04 and a zero at 0x304, which is
            // 0x040302 with the lowest address lowest.
            Assert.Equal(0x040302UL, Call(BuiltinSingleApiId.READ_MEMORY, a => { a.RestoreMemory(Me, Me, 0x300, 0x303, file); a.ReadMemory4Byte(Me, Me, 0x301); }).Data);
            Assert.Equal(0x0809UL, Call(BuiltinSingleApiId.READ_MEMORY, a =>
            {
                // Three bytes are given, but the range 0x310 to 0x311 only takes 9 and 8. The
                // 3-byte read sees 0x312 as zero, giving 0x0809.
                a.CallFunction(Single(BuiltinSingleApiId.RESTORE_MEMORY_BYTES, Me, Me, 0x310, 0x311, 3, new byte[] { 9, 8, 7 }));
                a.ReadMemory3Byte(Me, Me, 0x310);
            }).Data);
            var program = new byte[] { 0x21, 0x43, 0x65, 0x87, 0xA9 };
            Assert.Equal(0U, Call(BuiltinSingleApiId.VERIFY_PROGRAM_BYTES, a =>
            {
                // The program is loaded at the start of external memory. The verify that follows
                // reports a match as 0 in the low 16 bits of ParameterId.
                a.CallFunction(Single(BuiltinSingleApiId.LOAD_PROGRAM_BYTES, Me, Me, 0, 0, MtProxyConstants.ExtmemStartAddress, program.Length, program));
                a.CallFunction(Single(BuiltinSingleApiId.VERIFY_PROGRAM_BYTES, Me, Me, program.Length, program));
            }).ParameterId & 0xFFFF);
            // Changing the last byte makes the verify report mismatch status 1, with Data holding
            // the differing offset, 4.
            program[4] = 0;
            var mismatch = Call(BuiltinSingleApiId.VERIFY_PROGRAM_BYTES, a => a.CallFunction(Single(BuiltinSingleApiId.VERIFY_PROGRAM_BYTES, Me, Me, program.Length, program)));
            Assert.Equal(1U, mismatch.ParameterId & 0xFFFF);
            Assert.Equal(4UL, mismatch.Data);
        }

        [Fact]
        public void AddressOutsideTheAllowListIsRefused()
        {
            var request = Words(ApiType.SpecialApi, BuiltinSpecialApiId.GET_INTERFACE_TYPE, 0, Me, Me);
            var refused = Raw(_server.Port, "127.0.0.2", request);
            Assert.Equal((uint)ErrorCode.AccessDenied, NetworkByteOrderBitConverter.ByteToUInt32(refused, 0));
            Assert.Equal((uint)ErrorCode.AccessDenied, ResponseData.FromByteArray(refused, 4).ErrorCode);
            Assert.Equal((uint)ErrorCode.NoError, NetworkByteOrderBitConverter.ByteToUInt32(Raw(_server.Port, "127.0.0.1", request), 0));
        }

        [Fact]
        public void TrayMenuDumpsTheLogAndExits()
        {
            // Uses a server of its own, because choosing Exit from the menu ends the process and
            // would take down the shared fixture.
            using (var server = new Server())
            {
                // The menu opens above the icon: Dump Log, then Exit(E) at its foot.
                var log = Path.Combine(server.Config, "dump.log");
                // Right-clicks the middle of the 24x24 icon, waits for the menu, then clicks the
                // item at the given offset from the icon.
                server.Exec("xdotool", "search --classname panel mousemove --window %1 12 12 click 3 sleep 1 mousemove_relative -- 36 -35 click 1");
                // Waits for the Save As dialog, focuses it and types the log path. The next Exec
                // presses Return to save.
                server.Exec("xdotool", "search --sync --onlyvisible --name \"^Save As$\" windowfocus %1 sleep 1 type \"" + log + "\"");
                server.Exec("xdotool", "key Return");
                // Polls for up to about 10 seconds until the saved log holds the initialization
                // message.
                for (var i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("MtProxy initialization completed")); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Contains("MtProxy initialization completed", File.ReadAllText(log));
                // Same menu, with a smaller upward offset, to reach Exit. MtProxy must then end on
                // its own with exit code 0.
                server.Exec("xdotool", "search --classname panel mousemove --window %1 12 12 click 3 sleep 1 mousemove_relative -- 36 -13 click 1");
                Assert.True(server.Process.WaitForExit(30000));
                Assert.Equal(0, server.Process.ExitCode);
            }
        }
    }

    /// <summary>The rules MtProxy's jobs rest on: argument decoding, API dispatch, allow list, settings.</summary>
    public class MtProxyRuleTests
    {
        [Fact]
        public void ArgumentsDecodeWordsStringsAndBytes()
        {
            // Builds the argument words in order: a number, a node, a string, a byte count with
            // its bytes, and a final number. They are then laid out big-endian into bytes.
            var words = new List<uint> { 7, (uint)Node.Debugger };
            words.AddRange(NetworkByteOrderBitConverter.StringToUInt32("abcd"));
            words.Add(5);
            words.AddRange(NetworkByteOrderBitConverter.ByteToUInt32(new byte[] { 1, 2, 3, 4, 5 }, 0, 5));
            words.Add(9);
            var bytes = new byte[words.Count * 4];
            for (var i = 0; i < words.Count; i++) NetworkByteOrderBitConverter.UInt32ToByte(words[i], bytes, i * 4);
            // The stream is given the byte length, and reading past it throws
            // InvalidApiParameterException, as the reads after 9 show.
            var args = new ArgStream(new MemoryStream(bytes), bytes.Length);
            Assert.Equal(7U, args.ReadUInt());
            Assert.Equal(Node.Debugger, args.ReadNode());
            // Four characters fill a word, so the string ends in the next, zero word.
            Assert.Equal("abcd", args.ReadString());
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, args.ReadBytes((int)args.ReadUInt()));
            Assert.Equal(9U, args.ReadUInt());
            Assert.Throws<InvalidApiParameterException>(() => args.ReadUInt());
            // Rewind starts reading from the first word again. After ReadFinished no further read
            // is allowed.
            args.Rewind();
            Assert.Equal(7U, args.ReadUInt());
            args.ReadFinished();
            Assert.Throws<InvalidApiParameterException>(() => args.ReadUInt());
        }

        [Fact]
        public void UsbDebugHandlersAnswerTheirIdOnTheirInterfaceOnly()
        {
            // Both lists are built from the same USB debug handler type. Single handlers must
            // match by interface and API type as well as by id.
            var single = MtProxyUtil.CreateSingleApiHandlerList(typeof(BuiltinApiHandlerForUsbDebugIf));
            var stream = MtProxyUtil.CreateStreamApiHandlerList(typeof(BuiltinApiHandlerForUsbDebugIf));
            foreach (UsbDebugIfApiId id in Enum.GetValues(typeof(UsbDebugIfApiId)))
            {
                // Each USB debug API id must be claimed by exactly one single handler, so dispatch
                // is never ambiguous.
                Assert.Single(single, h => h.IsMyApi(InterfaceType.UsbDebugIf, ApiType.Single, (uint)id));
            }
            Assert.DoesNotContain(single, h => h.IsMyApi(InterfaceType.Fpga, ApiType.Single, (uint)BuiltinSingleApiId.READ_MEMORY));
            Assert.DoesNotContain(single, h => h.IsMyApi(InterfaceType.UsbDebugIf, ApiType.Stream, (uint)BuiltinSingleApiId.READ_MEMORY));
            Assert.Single(stream, h => h.IsMyApi(InterfaceType.UsbDebugIf, ApiType.Stream, (uint)MtProxyInternalApiId.ExtractErrorReport));
        }

        [Fact]
        public void AllowListTakesAddressesPrefixesAndMasks()
        {
            var list = new AccessAllowList();
            list.Add("192.168.1.5,10.0.0.0/8,172.16.0.0/255.255.0.0,host.example");
            Assert.True(list.Contains(IPAddress.Parse("192.168.1.5")));
            Assert.False(list.Contains(IPAddress.Parse("192.168.1.6")));
            Assert.True(list.Contains(IPAddress.Parse("10.200.3.4")));
            Assert.False(list.Contains(IPAddress.Parse("11.0.0.1")));
            Assert.True(list.Contains(IPAddress.Parse("172.16.9.9")));
            Assert.False(list.Contains(IPAddress.Parse("172.17.0.1")));
            Assert.Equal("192.168.1.5,10.0.0.0/255.0.0.0,172.16.0.0/255.255.0.0", list.ToString());
        }

        [Fact]
        public void SettingsGivePortAndAllowListWithLoopbackAlwaysAllowed()
        {
            var file = Path.Combine(Run.NewDir(), "Settings.ini");
            File.WriteAllText(file, "[MtProxy]\nAccessAllowList=10.1.0.0/16\n");
            // MtProxySettings is a single shared instance, so each RestoreSettings call replaces
            // what the previous file set.
            var settings = MtProxySettings.Instance;
            settings.RestoreSettings(file);
            Assert.Equal(MtProxySettings.DefaultPortNum, settings.PortNum);
            Assert.True(settings.IsAllowedAddress("127.0.0.1"));
            Assert.True(settings.IsAllowedAddress("10.1.2.3"));
            Assert.False(settings.IsAllowedAddress("10.2.0.1"));
            // The second file has only a Port, which RestoreSettings picks up as 23000.
            File.WriteAllText(file, "[MtProxy]\nPort=23000\n");
            settings.RestoreSettings(file);
            Assert.Equal(23000, settings.PortNum);
        }
    }
}
