/*
 * Runs MtProxy under xvfb-run with a system tray and picks the board in its device dialog by
 * sending keys with xdotool. The tests then drive the proxy through a MtProxyClient, raw TCP
 * stream requests, and the mtcc and mtloader programs. Client puts single and special responses
 * into one blocking queue, and Call takes the first response whose API id matches, dropping
 * others. Words flattens mixed arguments into the uint words that CallFunction sends.
 * FpgaRuleTests works without a proxy, checking command packet bytes, the decoding of 510-byte
 * frames, and the controller's matching of responses to request ids through its private queue and
 * method.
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
using Branoria.RapidScope.FpgaCom;
using Branoria.RapidScope.Plugin;
using Xunit;

namespace Branoria.Tests
{
    /// <summary>
    /// bin/MtProxy.exe with the usbdebug stand-in set to no board, so that it falls back to the
    /// FPGA board behind the FTD2XX_NET stand-in; on a display of its own with a system tray, no
    /// device description saved (the board is picked in MtProxy's device dialog). mtloader runs
    /// here too, so these tests share the collection of the debugger's port.
    /// </summary>
    [Collection("Debugger port 11111")]
    public class FpgaTests : IClassFixture<FpgaTests.Board>
    {
        /// <summary>
        /// Used as sender and receiver in every call, so every response comes back to this client.
        /// </summary>
        const Node Me = Node.Debugger;
        readonly Board _board;

        public FpgaTests(Board board)
        {
            _board = board;
        }

        public class Board : IDisposable
        {
            /// <summary>
            /// The working directory of every process started here and its XDG_CONFIG_HOME, so the
            /// settings and the display file both live in it.
            /// </summary>
            public readonly string Config = Run.NewDir();
            public readonly int Port;
            public readonly string Balloon;
            readonly Process _process;
            readonly string[] _display;

            public Board()
            {
                Port = Run.FreePort();
                Run.WriteMtProxySettings(Config, Port);
                // The shell writes its display, auth file and PID to a temporary file and then
                // renames it, so the file never appears half written. trayer provides the tray,
                // and exec replaces the shell with mono, so the recorded PID is the proxy's.
                _process = Process.Start(StartInfo("xvfb-run", "-a sh -c 'echo \"$DISPLAY $XAUTHORITY $$\" > display.tmp; mv display.tmp display; trayer & sleep 1; exec mono \"" + Path.Combine(Run.Bin, "MtProxy.exe") + "\"'"));
                // Both streams are read asynchronously, so a full pipe cannot stall the proxy.
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                var display = Path.Combine(Config, "display");
                // Waits up to 300 × 100 ms, about 30 seconds, for the display file.
                for (var i = 0; i < 300 && !File.Exists(display); i++)
                {
                    Thread.Sleep(100);
                }
                // Split on whitespace into the display, the auth file and the PID. Only from here
                // on does StartInfo add them, because _display was still null when xvfb-run itself
                // started.
                _display = File.ReadAllText(display).Split();
                // The dialog may be mapped before it takes keys: Return is pressed again while it is shown and no balloon is.
                for (var i = 0; i < 60 && string.IsNullOrEmpty(Balloon); i++)
                {
                    // Focuses the dialog by its exact title and presses Return to accept the
                    // device shown, with a second's pause for the focus to take.
                    Exec("xdotool", "search --onlyvisible --name \"^Select USB Device$\" windowfocus %1 sleep 1 key Return");
                    Thread.Sleep(1000);
                    // The title of the connection notification. Empty output keeps the loop going,
                    // at most 60 rounds.
                    Balloon = Exec("xdotool", "search --name \"^MtProxy connected to\" getwindowname %1").Trim();
                }
            }

            /// <summary>
            /// Every child process gets the config directory, no usbdebug board and MONO_IOMAP=all.
            /// Once the display is known, it also gets DISPLAY and XAUTHORITY.
            /// </summary>
            ProcessStartInfo StartInfo(string program, string args)
            {
                var psi = new ProcessStartInfo(program, args) { WorkingDirectory = Config, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Config;
                psi.EnvironmentVariables["USBDEBUG_BOARD"] = "none";
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                if (_display != null)
                {
                    psi.EnvironmentVariables["DISPLAY"] = _display[0];
                    psi.EnvironmentVariables["XAUTHORITY"] = _display[1];
                }
                return psi;
            }

            /// <summary>
            /// Standard output is read before the wait, and standard error is drained by events, so
            /// neither pipe can fill and block the tool. After 60 seconds the tool is killed, and
            /// the second WaitForExit also waits for the output to end.
            /// </summary>
            string Exec(string program, string args)
            {
                using (var p = Process.Start(StartInfo(program, args)))
                {
                    var output = p.StandardOutput.ReadToEndAsync();
                    p.BeginErrorReadLine();
                    if (!p.WaitForExit(60000)) p.Kill();
                    p.WaitForExit();
                    return output.Result;
                }
            }

            public void Dispose()
            {
                if (!_process.HasExited)
                {
                    // The recorded PID is the mono process that exec put in place of the shell.
                    // Killing it ends xvfb-run's child, and the wait gives the session up to 10
                    // seconds to close.
                    Process.GetProcessById(int.Parse(_display[2])).Kill();
                    _process.WaitForExit(10000);
                }
            }
        }

        /// <summary>A client of the board's MtProxy collecting responses and error reports.</summary>
        class Client : IDisposable
        {
            public readonly MtProxyClient Proxy;
            public readonly BuiltinApiAccessor Api = new BuiltinApiAccessor();
            /// <summary>
            /// Filled only once StartReceivingErrorReport has been called on Proxy.
            /// </summary>
            public readonly BlockingCollection<ErrorReport> Errors = new BlockingCollection<ErrorReport>();
            /// <summary>
            /// Holds both single and special responses, so Call reads a single queue whatever kind
            /// of API it waits for.
            /// </summary>
            readonly BlockingCollection<ResponseData> _responses = new BlockingCollection<ResponseData>();

            public Client(int port)
            {
                Proxy = new MtProxyClient(IPAddress.Loopback, port);
                Proxy.ErrorReportReceived += (ErrorReport report, ref double time) => Errors.Add(report);
                Api.SetDataCom(Proxy);
                Api.SingleApiResponseReceived += (ref ResponseData data, ref double time) => _responses.Add(data);
                Api.SpecialApiResponseReceived += (ref ResponseData data, ref double time) => _responses.Add(data);
            }

            /// <summary>Makes the calls; the first response under the API id.</summary>
            public ResponseData Call(object apiId, Action<BuiltinApiAccessor> calls)
            {
                // Responses to earlier calls in the same batch, such as writes, are taken from the
                // queue and dropped until one has the wanted API id.
                calls(Api);
                ResponseData response;
                // Each take waits up to 20 seconds. Once a wait runs out, Call throws a
                // TimeoutException.
                while (_responses.TryTake(out response, 20000))
                {
                    // The API id sits in the top 16 bits of ParameterId. Enum ids and numbers both
                    // go through Convert.ToUInt32.
                    if (response.ParameterId >> 16 == Convert.ToUInt32(apiId)) return response;
                }
                throw new TimeoutException("no response to " + apiId);
            }

            public ulong Read(object apiId, params object[] args)
            {
                // The words are the API type, the API id, the built-in token, and then the
                // flattened arguments.
                return Call(apiId, a => a.CallFunction(Words(ApiType.SingleApi, apiId, MtProxyConstants.BuiltinApiToken, args))).Data;
            }

            public void Dispose()
            {
                Proxy.Dispose();
            }
        }

        static uint[] Words(params object[] items)
        {
            var words = new List<uint>();
            foreach (var item in items)
            {
                // Arrays nest recursively, so a params array passed as one item, like args in
                // Read, is flattened in place. For example, Words(ApiType.SingleApi, id, 0, Me)
                // gives four words.
                if (item is object[])
                    words.AddRange(Words((object[])item));
                else if (item is string)
                    words.AddRange(NetworkByteOrderBitConverter.StringToUInt32((string)item));
                else if (item is byte[])
                    words.AddRange(NetworkByteOrderBitConverter.ByteToUInt32((byte[])item, 0, ((byte[])item).Length));
                else
                    words.Add(Convert.ToUInt32(item));
            }
            return words.ToArray();
        }

        [Fact]
        public void ConnectsToTheBoardChosenInTheDialogAndReportsIt()
        {
            // The notification title appears only after Return has chosen the board in the dialog.
            Assert.Equal("MtProxy connected to RapidScopePro", _board.Balloon);
            using (var client = new Client(_board.Port))
            {
                Assert.Equal((ulong)InterfaceType.Fpga, client.Call(BuiltinSpecialApiId.GET_INTERFACE_TYPE, a => a.GetInterfaceType(Me, Me)).Data);
            }
        }

        [Fact]
        public void SingleApisAnswerWhatTheBoardHolds()
        {
            using (var c = new Client(_board.Port))
            {
                // The write and the read go in one batch. Only the READ_MEMORY response is
                // returned.
                Assert.Equal(0x11223344UL, c.Call(BuiltinSingleApiId.READ_MEMORY, a => { a.WriteMemory4Byte(Me, 0x200, 0x11223344); a.ReadMemory4Byte(Me, Me, 0x200); }).Data);
                // Read two bytes starting at 0x201 out of the four written at 0x200, 0x11223344,
                // gives the middle pair, 0x2233.
                Assert.Equal(0x2233UL, c.Call(BuiltinSingleApiId.READ_MEMORY, a => a.ReadMemory2Byte(Me, Me, 0x201)).Data);
                // The UART monitor writes and reads the target memory too.
                c.Api.CallFunction(Words(ApiType.SingleApi, BuiltinSingleApiId.WRITE_MEMORY, 0, Me, DataInterface.Uart, 0x300, 0x5A, 1));
                Assert.Equal(0x5AUL, c.Read(BuiltinSingleApiId.READ_MEMORY, Me, Me, DataInterface.Uart, 0x300, 1));
                // The default path reads the same byte, so both paths reach the same memory.
                Assert.Equal(0x5AUL, c.Call(BuiltinSingleApiId.READ_MEMORY, a => a.ReadMemory1Byte(Me, Me, 0x300)).Data);

                Assert.Equal(1UL, c.Call(BuiltinSingleApiId.READ_MATISSE_ID, a => a.ReadMatisseId(Me, Me)).Data);
                Assert.Equal(7UL, c.Call(BuiltinSingleApiId.READ_INTSTATE, a => { a.BreakMatisse(Me); a.ReadCpuStatus(Me, Me); }).Data);
                Assert.Equal(0xCDUL, c.Call(BuiltinSingleApiId.READ_REGISTER, a => { a.WriteCpuRegister(Me, 5, 0xCD); a.ReadCpuRegister(Me, Me, 5); }).Data);
                // Raw word form for a debug register write of value 2, read back through Read.
                c.Api.CallFunction(Words(ApiType.SingleApi, BuiltinSingleApiId.WRITE_DEBUG_REGISTER, 0, Me, MtDebugRegisterCommand.CpuSettingHigh, 2));
                Assert.Equal(0x02UL, c.Read(BuiltinSingleApiId.READ_DEBUG_REGISTER, Me, Me, MtDebugRegisterCommand.CpuSettingHigh));
                Assert.Equal(0x1234UL, c.Call(BuiltinSingleApiId.READ_HBPADDR, a => { a.WriteHbp(Me, 0x1234); a.ReadHbp(Me, Me); }).Data);
                Assert.Equal(1UL, c.Call(BuiltinSingleApiId.READ_HBPENABLE, a => { a.WriteHbpEnalbe(Me, 1); a.ReadHbpEnable(Me, Me); }).Data);
                // A debug interface reset clears the debug registers.
                c.Api.CallFunction(Words(ApiType.SingleApi, BuiltinSingleApiId.RESET_INTERFACE, 0, Me));
                // The enable was set to 1 just above and reads 0 after the reset.
                Assert.Equal(0UL, c.Call(BuiltinSingleApiId.READ_HBPENABLE, a => a.ReadHbpEnable(Me, Me)).Data);
                // A step moves the PC (extended register 0) on by one instruction word and breaks.
                c.Api.CallFunction(Words(ApiType.SingleApi, BuiltinSingleApiId.WRITE_EX_REGISTER, 0, Me, 0, 0x100));
                // STEP_IN returns the status in bits 16 and up and the PC below: 7 << 16 | 0x102,
                // from a PC of 0x100 moved on by two.
                Assert.Equal(7UL << 16 | 0x102, c.Read(BuiltinSingleApiId.STEP_IN, Me, Me));
                Assert.Equal(2UL, c.Call(BuiltinSingleApiId.READ_INTSTATE, a => { a.ResetMatisse(Me); a.ReadCpuStatus(Me, Me); }).Data);

                // Selectors 0 and 0x70 return different fixed words.
                Assert.Equal(0x20210716UL, c.Call(BuiltinSingleApiId.GET_INTERFACE_VERSION, a => a.GetInterfaceVersion(Me, Me, 0)).Data);
                Assert.Equal(0x456D756CUL, c.Call(BuiltinSingleApiId.GET_INTERFACE_VERSION, a => a.GetInterfaceVersion(Me, Me, 0x70)).Data);
                Assert.Equal(9UL, c.Call(BuiltinSingleApiId.GET_CLOCK_DIVIDER_RATIO, a => { a.SetClockDivisionRatio(Me, 9); a.GetClockDivisionRatio(Me, Me); }).Data);
                // The debug interface clock in Hz is 25 MHz over the divider plus one.
                c.Api.SetDebugIfClock(Me, Me, 1000000);
                Assert.Equal(24UL, c.Call(BuiltinSingleApiId.GET_CLOCK_DIVIDER_RATIO, a => a.GetClockDivisionRatio(Me, Me)).Data);
                Assert.Equal(1000000UL, c.Read(BuiltinSingleApiId.GET_DEBUG_IF_CLOCK, Me, Me));
            }
        }

        [Fact]
        public void ProgramsLoadVerifyDumpAndRestore()
        {
            var dir = Run.NewDir();
            // More than one packet's worth of 4-byte writes.
            var program = Enumerable.Range(0, 4000).Select(i => (byte)(i * 7 + 1)).ToArray();
            using (var c = new Client(_board.Port))
            {
                // Read waits for the load's response, so the whole 4000 bytes are written before
                // the checks below.
                c.Read(BuiltinSingleApiId.LOAD_PROGRAM_BYTES, Me, Me, 0, 0, MtProxyConstants.ExtmemStartAddress, program.Length, program);
                // The last word, at 3996, can only hold the program's bytes if every packet of the
                // load arrived.
                Assert.Equal(BitConverter.ToUInt32(program, 3996), c.Call(BuiltinSingleApiId.READ_MEMORY, a => a.ReadMemory4Byte(Me, Me, 3996)).Data);
                // The low 16 bits of ParameterId hold the verify result: 0 is a match, 1 a
                // mismatch.
                Assert.Equal(0U, c.Call(BuiltinSingleApiId.VERIFY_PROGRAM_BYTES, a => a.CallFunction(Words(ApiType.SingleApi, BuiltinSingleApiId.VERIFY_PROGRAM_BYTES, 0, Me, Me, program.Length, program))).ParameterId & 0xFFFF);
                // Flipping byte 2001 makes the mismatch report address 2000, the start of the
                // 4-byte word that holds byte 2001.
                program[2001] ^= 0xFF;
                var mismatch = c.Call(BuiltinSingleApiId.VERIFY_PROGRAM_BYTES, a => a.CallFunction(Words(ApiType.SingleApi, BuiltinSingleApiId.VERIFY_PROGRAM_BYTES, 0, Me, Me, program.Length, program)));
                Assert.Equal(1U, mismatch.ParameterId & 0xFFFF);
                Assert.Equal(2000UL, mismatch.Data);

                var file = Path.Combine(dir, "program.bin");
                File.WriteAllBytes(file, new byte[] { 9, 8, 7, 6, 5 });
                c.Call(BuiltinSingleApiId.LOAD_PROGRAM_SRAM, a => a.LoadProgramSram(Me, Me, file));
                Assert.Equal(0U, c.Call(BuiltinSingleApiId.VERIFY_PROGRAM_SRAM, a => a.VerifyProgramSram(Me, Me, file)).ParameterId & 0xFFFF);
                var dump = Path.Combine(dir, "dump.bin");
                // The dump range 0 to 6 is inclusive: seven bytes. The first five come from the
                // file, and bytes 5 and 6 are still those of the earlier load.
                c.Call(BuiltinSingleApiId.DUMP_MEMORY, a => a.DumpMemory(Me, Me, 0, 6, dump));
                Assert.Equal(new byte[] { 9, 8, 7, 6, 5, program[5], program[6] }, File.ReadAllBytes(dump));
                // Restoring 0x1400 to 0x1402 writes the file's first three bytes 9, 8, 7. The
                // 4-byte read shows them low byte first and a 0 in the fourth byte.
                c.Call(BuiltinSingleApiId.RESTORE_MEMORY, a => a.RestoreMemory(Me, Me, 0x1400, 0x1402, file));
                Assert.Equal(0x00070809UL, c.Call(BuiltinSingleApiId.READ_MEMORY, a => a.ReadMemory4Byte(Me, Me, 0x1400)).Data);
                // The range 0x1410 to 0x1411 takes two of the three bytes given, so the 3-byte
                // read gives 0x0201 with a 0 in its third byte.
                c.Read(BuiltinSingleApiId.RESTORE_MEMORY_BYTES, Me, Me, 0x1410, 0x1411, 3, new byte[] { 1, 2, 3 });
                Assert.Equal(0x0201UL, c.Call(BuiltinSingleApiId.READ_MEMORY, a => a.ReadMemory3Byte(Me, Me, 0x1410)).Data);
            }
        }

        [Fact]
        public void SampleStreamFollowsTheMemorySuspendsAndResumes()
        {
            using (var c = new Client(_board.Port))
            using (var stream = new TcpClient { ReceiveTimeout = 20000 })
            {
                // A separate raw connection carries the sample stream, apart from the client's
                // connection.
                stream.Connect(IPAddress.Loopback, _board.Port);
                // Reversing BitConverter's bytes for each word gives network byte order on a
                // little-endian host.
                var request = Words(ApiType.StreamApi, BuiltinStreamApiId.SAMPLING_DATA, 0).SelectMany(w => BitConverter.GetBytes(w).Reverse()).ToArray();
                stream.GetStream().Write(request, 0, request.Length);
                var reader = new BinaryReader(stream.GetStream());
                // The stream answers the request with a 4-byte error code before any samples.
                Assert.Equal((uint)ErrorCode.NoError, NetworkByteOrderBitConverter.ByteToUInt32(reader.ReadBytes(4), 0));
                // Channel 0 samples the 4 bytes at 0x600: a record at the start and at each change.
                c.Api.WriteMemory4Byte(Me, 0x600, 0xCAFE);
                // Arguments 0x600 and size 4 select the four bytes sampled, as the comment above
                // says.
                c.Api.CallFunction(Words(ApiType.SingleApi, BuiltinSingleApiId.SET_MAIN_LOOP_RECEIVING_STATE, 0, Me, Me, 0x600, 0, 0, 0, 4, 0, 0, 0));
                c.Api.WriteMemory4Byte(Me, 0x600, 0xBEEF);
                var samples = new List<SamplingData>();
                // Records can arrive across several lists, so reading goes on until the changed
                // value appears. The 20-second ReceiveTimeout bounds each read.
                while (!samples.Any(s => s.Data == 0xBEEF))
                {
                    samples.AddRange(SamplingDataList.Read(reader));
                }
                // Every record so far carries Ch 1.
                Assert.All(samples, s => Assert.Equal(1U, s.Ch));
                Assert.False(c.Call(BuiltinSingleApiId.SUSPEND_RAPIDSCOPE, a => a.SuspendRapidScope(Me, Me)).IsErrorData());
                Assert.False(c.Call(BuiltinSingleApiId.RESUME_RAPIDSCOPE, a => a.ResumeRapidScope(Me, Me)).IsErrorData());
                c.Api.WriteMemory4Byte(Me, 0x600, 0xF00D);
                // Reads until the value written after the resume appears, which shows the stream
                // runs again.
                while (!SamplingDataList.Read(reader).Any(s => s.Data == 0xF00D))
                {
                }
            }
        }

        [Fact]
        public void ErrorReportStreamTellsOfDebugInterfaceErrors()
        {
            using (var c = new Client(_board.Port))
            {
                // Error reports are delivered only after this call, so it comes before the failing
                // request.
                c.Proxy.StartReceivingErrorReport();
                // Registering the plugin returns its token in Data2. That token is sent as the
                // token word of the plugin's API 2 below.
                var plugin = c.Call(BuiltinSpecialApiId.REGISTER_PLUGIN, a => a.CallFunction(Words(ApiType.SpecialApi, BuiltinSpecialApiId.REGISTER_PLUGIN, 0, Me, Me, 0, Path.Combine(Run.Bin, "BranoriaMtProxyApi.dll"))));
                // The downloader's control register read (API 2) of register 9, which the debug
                // interface does not have.
                c.Api.CallFunction(Words(ApiType.SingleApi, 2, (uint)plugin.Data2, Me, Me, 9));
                ErrorReport report;
                // Waits up to 10 seconds for the report.
                Assert.True(c.Errors.TryTake(out report, 10000));
                Assert.Equal((uint)ErrorCode.DebugIfError, report.ErrorCode);
                Assert.Contains("ErrorFlag:4(CommandError)", report.Message);
            }
        }

        [Fact]
        public void MtLoaderDownloadsThroughThePluginOnTheBoard()
        {
            var dir = Run.NewDir();
            File.WriteAllText(Path.Combine(dir, "main.c"), "int counter = 5;\nint main(void)\n{\n    while (1) { counter++; }\n    return 0;\n}\n");
            // -g builds prog.elf from the small counting program, for mtloader to download.
            var cc = Run.Program("mtcc.exe", "-g main.c -o prog", dir);
            Assert.True(cc.ExitCode == 0, cc.ToString());
            // The built-in I2C EEPROM path with its page size of 64 sends sequences of several
            // hundred commands in one packet.
            var eeprom = Run.Program("mtloader.exe", "prog.elf --mtproxy-port=" + _board.Port, dir);
            Assert.True(eeprom.ExitCode == 0 && eeprom.Out.Contains("Elapssed time:"), eeprom.ToString());
            // With target_memory settings, mtloader also writes the image it loads to image.bin.
            var memory = Run.Program("mtloader.exe", "prog.elf --settings=target_memory --out=image.bin --mtproxy-port=" + _board.Port, dir);
            Assert.True(memory.ExitCode == 0 && memory.Out.Contains("Elapssed time:"), memory.ToString());
            using (var c = new Client(_board.Port))
            {
                // The first word of the image must match what the board holds at address 0.
                Assert.Equal(BitConverter.ToUInt32(File.ReadAllBytes(Path.Combine(dir, "image.bin")), 0), c.Call(BuiltinSingleApiId.READ_MEMORY, a => a.ReadMemory4Byte(Me, Me, 0)).Data);
            }
        }
    }

    /// <summary>The packets and frames the FPGA board's jobs rest on.</summary>
    public class FpgaRuleTests
    {
        [Fact]
        public void CommandPacketsHaveTheBoardsByteLayout()
        {
            // The packet is a 13-byte header, two 8-byte commands and 0x1A. Byte 1 holds the
            // length, 13 + 16 + 1 = 30, and bytes 11 and 12 hold the command count, 2.
            var read = new CommandPacketDirector(new MtInterruptReadMemoryCommandPacketBuilder()).Construct((uint)Node.Debugger, (uint)Node.Debugger, 0x10002, 6);
            Assert.Equal(new byte[]
            {
                0x02, 30, 0, 0x05, 0x35, 0, 0, 2, 1, 1, 1, 2, 0,
                0x30, 0xC7, 0x02, 0, 0, 0, 0, 0,
                0x30, 0xC3, 0x06, 0, 0, 0, 0, 0,
                0x1A,
            }, read.ToBinary());
            var write = new CommandPacketDirector(new MtInterruptWriteMemoryCommandPacketBuilder()).Construct((uint)Node.Debugger, 0x200, 0x11223344, 3);
            // Past the header there are two 8-byte command slots and the terminator. The data
            // 0x11223344 appears low byte first as 44 33 22 11.
            Assert.Equal(new byte[] { 0x30, 0x44, 0x00, 0x02, 0x44, 0x33, 0x22, 0x11, 0x10, 0, 0, 0, 0, 0, 0, 0, 0x1A }, write.ToBinary().Skip(13));

            // A merged packet of 1000 commands counts them in two bytes.
            var merged = write;
            // The write packet plus 499 merges gives 500 × 2 = 1000 commands. The length is 13 +
            // 8000 + 1 = 8014 = 0x1F4E, stored as 4E 1F, and the count 1000 = 0x3E8 is stored as
            // E8 03.
            for (var i = 0; i < 499; i++) merged = merged.Merge(write);
            Assert.True(merged.IsValid);
            Assert.Equal(new byte[] { 0x4E, 0x1F }, merged.ToBinary().Skip(1).Take(2));
            Assert.Equal(new byte[] { 0xE8, 0x03 }, merged.ToBinary().Skip(11).Take(2));
            // 8191 commands would need 13 + 65528 + 1 = 65542 bytes, more than two bytes can hold,
            // so the packet is not valid.
            merged.BatchCommands = new BatchCommand[8191];
            Assert.False(merged.IsValid);
        }

        /// <summary>
        /// Builds a 510-byte frame: start byte 0x02, the length 0x01FE = 510 in bytes 1 and 2, and
        /// the interrupt id at 4. The error flag is at 6, the data at 7 and a fixed word at 28. The
        /// record byte count is at 36, 16-byte records start at 44, and 0x1A is the last byte.
        /// </summary>
        static byte[] Frame(ushort interruptId, byte errorFlag, ulong data, params byte[][] records)
        {
            var frame = new byte[510];
            frame[0] = 0x02;
            frame[1] = 0xFE;
            frame[2] = 0x01;
            BitConverter.GetBytes(interruptId).CopyTo(frame, 4);
            frame[6] = errorFlag;
            BitConverter.GetBytes(data).CopyTo(frame, 7);
            BitConverter.GetBytes(0x3FFFFU).CopyTo(frame, 28);
            BitConverter.GetBytes((uint)(records.Length * 16)).CopyTo(frame, 36);
            for (var i = 0; i < records.Length; i++) records[i].CopyTo(frame, 44 + i * 16);
            frame[509] = 0x1A;
            return frame;
        }

        static DataPacket[] Load(params byte[][] frames)
        {
            var packets = new DataPacket[frames.Length];
            // The frames are joined into one byte list, and the loader is told how many there are.
            new DataPacketLoader(new NormalInterruptDataLoader(), new NormalMainLoopDataLoader()).Load(frames.SelectMany(f => f).ToList(), ref packets, (uint)frames.Length);
            return packets;
        }

        [Fact]
        public void FramesDecodeResponsesAndSamplesAndABrokenFrameStops()
        {
            // Each record is 0x55, the time count in bytes 1-4, the channel at 5, the size at 6
            // and the offset at 7, with data from byte 8. The first record takes 2 bytes from
            // offset 1, CC BB, giving 0xBBCC. The second takes 04 03 02 01, giving 0x1020304.
            var packets = Load(Frame(0x0102, 0, 0x1122334455667788,
                new byte[] { 0x55, 0x10, 0, 0, 0, 1, 2, 1, 0xDD, 0xCC, 0xBB, 0xAA, 0, 0, 0, 0 },
                new byte[] { 0x55, 0x20, 0, 0, 0, 2, 4, 0, 4, 3, 2, 1, 0, 0, 0, 0 }));
            Assert.Equal(0x0102, packets[0].InterruptResponse.ResponseId);
            Assert.Equal(0x1122334455667788UL, packets[0].InterruptResponse.Data);
            // A record's data is its size bytes from its offset.
            Assert.Equal(new[] { "1:16:BBCC", "2:32:1020304" }, packets[0].MainLoopDataList.Select(d => d.Ch + ":" + d.TimeCount + ":" + d.Data.ToString("X")));

            // After an overflow, records that begin at the frame's first byte are all kept.
            var overflow = Frame(1, 0, 0, new byte[] { 0x55, 1, 0, 0, 0, 1, 1, 0, 7, 0, 0, 0, 0, 0, 0, 0 }, new byte[] { 0x55, 2, 0, 0, 0, 1, 1, 0, 8, 0, 0, 0, 0, 0, 0, 0 });
            // Byte 27 set to 1 marks the frame as following an overflow.
            overflow[27] = 1;
            Assert.Equal(new uint[] { 7, 8 }, Load(overflow)[0].MainLoopDataList.Select(d => d.Data));

            // Only the terminator is changed. Loading a good frame followed by this one throws for
            // the whole load.
            var broken = Frame(1, 0, 0);
            broken[509] = 0;
            Assert.Throws<FpgaDataBrokenException>(() => Load(Frame(1, 0, 0), broken));
        }

        [Fact]
        public void ResponsesGoByRequestIdAndAnUnknownIdIsAMismatch()
        {
            using (var controller = new RapidScopeIfController())
            {
                // The private queue of packets waiting for responses, filled directly so no board
                // is needed.
                var waiting = (Queue<CommandPacket>)typeof(RapidScopeIfControllerBase).GetField("_responseWaitQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
                var process = typeof(RapidScopeIfControllerBase).GetMethod("ProcessReceivedPackets", BindingFlags.NonPublic | BindingFlags.Instance);
                var responses = new List<ResponseData>();
                // Each waiting packet carries its request id and the API id in the top 16 bits of
                // AdditionalUserData. Its callback collects the responses.
                Action<ushort, uint> wait = (requestId, apiId) => waiting.Enqueue(new CommandPacket
                {
                    CommandType = (CommandType)0x3505,
                    RequestId = requestId,
                    AdditionalUserData = apiId << 16,
                    Receivers = Node.Debugger,
                    InterruptResponseCallback = (ref ResponseData r) => responses.Add(r),
                });

                // Frames with the previous id are passed over; the awaited id answers with the
                // frame's data, an error flag with an error response.
                wait(2, 5);
                wait(3, 6);
                // Frame 0 is passed over, and the first frame 2 answers API 5 with 0xAB. The
                // repeat of 2 is passed over. Frame 3, with error flag 4, answers API 6 with 5 in
                // Data and the flag 4 in Data2.
                process.Invoke(controller, new object[] { Load(Frame(0, 0, 0), Frame(2, 0, 0xAB), Frame(2, 0, 0xAB), Frame(3, 4, 0)) });
                Assert.Equal(new[] { "5:AB:0", "6:5:4" }, responses.Select(r => (r.ParameterId >> 16) + ":" + r.Data.ToString("X") + ":" + r.Data2));
                Assert.Equal((uint)ErrorCode.DebugIfError, responses[1].ErrorCode);
                // Both waiting packets were answered and taken off the queue.
                Assert.Empty(waiting);

                wait(4, 5);
                // Id 9 arrives while 4 is awaited. Reflection wraps the exception thrown inside in
                // a TargetInvocationException.
                var mismatch = Assert.Throws<TargetInvocationException>(() => process.Invoke(controller, new object[] { Load(Frame(9, 0, 0)) }));
                Assert.IsType<RequestIdMismatchException>(mismatch.InnerException);
            }
        }
    }
}
