using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Branoria.sylatia;
using Xunit;

namespace Branoria.Tests
{
    /// <summary>sylatia run from bin/ on a program that mtcc builds, then the rules its jobs rest on.</summary>
    public class SylatiaTests
    {
        /// <summary>
        /// Breakpoint lines in the tests count from the first line of this text: 16 is the add call
        /// in the loop, 14 is the pointer set to &amp;g, 19 is the store to pt.x, and 4 is empty.
        /// </summary>
        const string ProgC = "struct point { int x; int y; };\nint g = 5;\nstruct point pt = { 1, 2 };\n\nint add(int a, int b)\n{\n    int r = a + b;\n    return r;\n}\n\n"
            + "int main(void)\n{\n    int s = 0;\n    int *p = &g;\n    for (int i = 0; i < 3; i++) {\n        s = add(s, i);\n    }\n    *p = s;\n    pt.x = s;\n    return 0;\n}\n";

        /// <summary>prog.c built once with debug information into prog.elf and the flat image prog.</summary>
        static readonly Lazy<string> Prog = new Lazy<string>(() =>
        {
            var dir = Run.NewDir();
            File.WriteAllText(Path.Combine(dir, "prog.c"), ProgC);
            // -g gives the debug information the tests rely on, and -O0 keeps the code as written,
            // so the local r and the lines and addresses the tests check stay in place.
            var r = Run.Program("mtcc.exe", "-g -O0 prog.c -o prog", dir);
            // The run's exit code and output go into the failure message, so a build that fails
            // shows why.
            Assert.True(r.ExitCode == 0, r.ToString());
            return dir;
        });

        /// <summary>An MI session; each command carries a token and waits for its result (or its stop).</summary>
        class Mi : IDisposable
        {
            public readonly Session S;
            int token;
            /// <summary>
            /// Waits for the first (gdb) prompt so that no command is sent before the debugger is
            /// ready to read it.
            /// </summary>
            public Mi(string args) { S = new Session("sylatia.exe", "--interpreter=mi " + args, Prog.Value); S.WaitFor(@"^\(gdb\)"); }
            /// <summary>
            /// The token goes before the command, and the reply is the first line that starts with
            /// the token and a caret, as in "3^done". Output from earlier commands is read past and
            /// skipped.
            /// </summary>
            public string Cmd(string c) { token++; return S.Send(token + c, "^" + token + @"\^"); }
            /// <summary>
            /// Run and step commands are waited on until their *stopped record instead of their
            /// ^running reply.
            /// </summary>
            public string Exec(string c) { token++; return S.Send(token + c, @"^\*stopped"); }
            public void Dispose() => S.Dispose();
        }

        [Fact]
        public void MiSessionRunsStepsAndInspectsTheProgram()
        {
            using (var mi = new Mi("--sim-mode=true --debug-port=0"))
            {
                Assert.Contains("^done", mi.Cmd("-file-exec-and-symbols prog.elf"));
                Assert.Contains("func=\"add\",file=\"prog.c\"", mi.Cmd("-break-insert add"));
                Assert.Contains("line=\"16\"", mi.Cmd("-break-insert prog.c:16"));
                Assert.Contains("^error,msg=\"No line 4 in file", mi.Cmd("-break-insert prog.c:4"));
                // The first stop is breakpoint 1 at add's entry, address 0x20; the disassembly
                // check below starts from the same address.
                Assert.Contains("reason=\"breakpoint-hit\",disp=\"keep\",bkptno=\"1\",frame={addr=\"0x00000020\",func=\"add\"", mi.Exec("-exec-run"));
                Assert.Contains("func=\"add@", mi.Cmd("-stack-list-frames"));
                Assert.Matches("name=\"a\".*name=\"b\".*name=\"r\"", mi.Cmd("-stack-list-variables 1"));
                // Finishing add stops on breakpoint 2, the line-16 call, instead of giving a plain
                // finish record.
                Assert.Contains("bkptno=\"2\"", mi.Exec("-exec-finish"));
                Assert.Contains("reason=\"end-stepping-range\",frame={addr=", mi.Exec("-exec-next"));
                Assert.Contains("func=\"main@", mi.Exec("-exec-step"));
                var at = mi.Exec("-exec-next-instruction");
                // Takes the hex pc from the stop record, so that the step below can be checked
                // against it.
                var pc = Convert.ToInt32(System.Text.RegularExpressions.Regex.Match(at, "addr=\"0x([0-9a-f]+)\"").Groups[1].Value, 16);
                // One instruction step moves pc on by 2, so the instruction at this address is 2
                // bytes long.
                Assert.Contains($"addr=\"0x{pc + 2:x8}\"", mi.Exec("-exec-step-instruction"));
                Assert.Contains("^done", mi.Cmd("-exec-interrupt"));
                Assert.Matches("\\^done,threads=\\[.*\\],current-thread-id=\"1\"\\s*$", mi.Cmd("-list-thread-groups i1"));
                Assert.Contains("^error,msg=\"lines=[]\"", mi.Cmd("-symbol-list-lines nosuch.c"));

                // Variable objects are named in the order they are created: var1 is g, var2 pt,
                // var3 s and var4 p. Values are shown as four hex digits followed by the decimal
                // in brackets.
                Assert.Contains("value=\"0x0005 (5)\",type=\"int\"", mi.Cmd("-var-create - * g"));
                // The assign reply gives the plain value, but evaluating the variable gives the
                // formatted value.
                Assert.Contains("^done,value=\"7\"", mi.Cmd("-var-assign var1 \"7\""));
                Assert.Contains("^done,value=\"0x0007 (7)\"", mi.Cmd("-var-evaluate-expression var1"));
                Assert.Contains("numchild=\"2\"", mi.Cmd("-var-create - * pt"));
                Assert.Matches("exp=\"x\".*value=\"0x0001 \\(1\\)\".*exp=\"y\".*value=\"0x0002 \\(2\\)\"", mi.Cmd("-var-list-children --all-values \"var2\" 0 2"));
                Assert.Contains("type=\"int\"", mi.Cmd("-var-create - * s"));
                // A pointer has one child, the object it points at, which is listed as *p below.
                Assert.Contains("numchild=\"1\",value=\"0x", mi.Cmd("-var-create - * p"));
                Assert.Contains("exp=\"*p\"", mi.Cmd("-var-list-children --all-values \"var4\" 0 1"));

                Assert.Contains("register-names=[\"pc\",\"sp\",\"flag\",\"r4\"", mi.Cmd("-data-list-register-names"));
                // Register 0 is pc, the first name in the list, and it holds the address reached
                // by the instruction step.
                Assert.Contains($"{{number=\"0\",value=\"0x{pc + 2:x8}", mi.Cmd("-data-list-register-values x 0 1"));
                // g is at 0x8000 and holds 7 after the assign above; memory is read as
                // little-endian bytes.
                Assert.Contains("contents=\"0700\"", mi.Cmd("-data-read-memory-bytes 0x8000 2"));
                Assert.Contains("^done", mi.Cmd("-data-write-memory 0x8002 1 9"));
                Assert.Contains("data=[\"0x09\"]", mi.Cmd("-data-read-memory 0x8002 x 1 1 1"));
                // Byte 0x8001 is the high byte of g, and the 09 written to 0x8002 shows up next to
                // it.
                Assert.Contains("contents=\"000900\"", mi.Cmd("-data-read-memory-bytes 0x8001 3"));
                Assert.Contains("{address=\"0x0020\",func-name=\"add\",offset=\"0\",inst=\"", mi.Cmd("-data-disassemble -s 0x20 -e 0x24 -- 0"));
                Assert.Contains("^error,msg=\"Undefined MI command: nosuch\"", mi.Cmd("-nosuch"));
                Assert.Contains("^error,msg=\"Undefined show command", mi.Cmd("-gdb-show foo"));
                Assert.Contains("(currently little endian)", mi.Cmd("-interpreter-exec console \"show endian\""));
                Assert.Contains("^error,msg=\"-interpreter-exec: Usage", mi.Cmd("-interpreter-exec console"));

                mi.Cmd("-break-delete 1");
                mi.Cmd("-break-delete 2");
                // With both breakpoints deleted, continuing runs main to its end with exit code 0.
                Assert.Contains("*stopped,reason=\"exited\",exit-code=\"0\"", mi.Exec("-exec-continue"));
                Assert.Contains("^exit", mi.Cmd("-gdb-exit"));
                Assert.Equal(0, mi.S.Close());
            }
        }

        [Fact]
        public void ConsoleInterpreterAnswersEveryCommand()
        {
            // Runs without --interpreter=mi. Each stdin line is one command: an empty line, p with
            // no expression, two set commands, shows, info frame, a cast printed in hex, an
            // unknown command and kill.
            var r = Run.Program("sylatia.exe", "--debug-file=prog.elf --bin-file=prog --sim-mode=true --debug-port=0", Prog.Value,
                "\np\nset foo bar\nset lonely\nshow endian\nshow configuration\ninfo frame\np/x (char)-1\nbogus\nkill\n");
            Assert.Contains("Flag: 0 PC: 0x0000, SP:0x8fff", r.Out);
            Assert.Contains("=cmd-param-changed,param=\"foo\",value=\"bar\"", r.Out);
            Assert.Contains("^error,msg=\"Argument required (expression to compute).\"", r.Out);
            Assert.Contains("(currently little endian)", r.Out);
            Assert.Contains("^error,msg=\"Undefined show command: \\\"configuration\\\"", r.Out);
            // (char)-1 printed with /x gives 0xff and becomes value history entry $1.
            Assert.Contains("~\"$1 = 0xff\\n\"", r.Out);
            Assert.Contains("^error,msg=\"Undefined command: \\\"bogus\\\".\"", r.Out);
            // kill reports that thread group i1 has exited.
            Assert.Contains("=thread-group-exited,id=\"i1\"", r.Out);
            // Pins how many of these commands answer ^done, so a command that gains or loses its
            // ^done fails the test.
            Assert.Equal(6, r.Out.Split('\n').Count(l => l.Contains("^done")));
            // With no debug file loaded, quit still answers ^done.
            Assert.Contains("^done", Run.Program("sylatia.exe", "--debug-port=0", Prog.Value, "quit\n").Out);
        }

        [Fact]
        public void CommandFileVersionAndUsage()
        {
            File.WriteAllText(Path.Combine(Prog.Value, "cmds.gdb"), "-file-exec-and-symbols prog.elf\n-break-insert main\n");
            // -x runs the commands in cmds.gdb before the debugger reads stdin, and stdin then
            // ends the session.
            var r = Run.Program("sylatia.exe", "--interpreter=mi --sim-mode=true --debug-port=0 -x cmds.gdb", Prog.Value, "-gdb-exit\n");
            // Carriage returns are removed before matching, so the echoed command line and the
            // reply that follows it match whichever line ending was used.
            Assert.Matches("-break-insert main\n\\^done,bkpt=\\{number=\"1\".*func=\"main\"", r.Out.Replace("\r", ""));
            Assert.Contains("^exit", r.Out);

            r = Run.Program("sylatia.exe", "-v", Prog.Value);
            Assert.StartsWith("GNU gdb (GDB) 7.6.1\nsylatia Version ", r.Out);

            r = Run.Program("sylatia.exe", "--help", Prog.Value);
            // --help is not a known option, so the debugger reports it and then prints its usage
            // list.
            Assert.StartsWith("Unknown option: --help", r.Out);
            Assert.Contains("--debug-file=VALUE", r.Out);

            var dir = Run.NewDir();
            File.WriteAllText(Path.Combine(dir, "gone.c"), "int main(void) { return 0; }\n");
            // Built without -O0, in a fresh folder so that the shared build stays untouched.
            Assert.Equal(0, Run.Program("mtcc.exe", "-g gone.c -o gone", dir).ExitCode);
            File.Delete(Path.Combine(dir, "gone.c"));
            r = Run.Program("sylatia.exe", "--debug-file=gone.elf --debug-port=0", dir);
            // The source is deleted after the build, so loading the elf fails with E0002. The
            // message names the path under dir that the debug information records.
            Assert.Contains($"[E0002] Debug file not found in {dir}/gone.c line 0", r.Out);
            Assert.Equal(255, r.ExitCode);
        }

        [Fact]
        public void DebugPortAnswersMiCommandsFromTcpClients()
        {
            var port = Run.FreePort();
            using (var mi = new Mi($"--sim-mode=true --debug-port={port}"))
            {
                mi.Cmd("-file-exec-and-symbols prog.elf");
                // Each command uses a new connection. ReadToEnd returns only when the debugger
                // closes the connection, so the debugger must send one reply and then close.
                string Ask(string command)
                {
                    using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", port))
                    {
                        var stream = client.GetStream();
                        var bytes = System.Text.Encoding.UTF8.GetBytes(command + "\n");
                        stream.Write(bytes, 0, bytes.Length);
                        return new StreamReader(stream).ReadToEnd();
                    }
                }
                // Before any run, g at 0x8000 holds its start value 5, which reads as the
                // little-endian bytes 0500.
                Assert.Equal("^done,memory=[{begin=\"0x00008000\",offset=\"0x00000000\",end=\"0x00008002\",contents=\"0500\"}]", Ask("-data-read-memory-bytes 0x8000 2"));
                Assert.Equal("^done", Ask("-data-write-memory 0x8000 1 0x07"));
                Assert.Contains("data=[\"0x07\"]", Ask("-data-read-memory 0x8000 x 1 1 1"));
                // With no --debug-clock in simulator mode, the clock speed is 0.
                Assert.Equal("^done,clock-speed=\"0\"", Ask("-environment-get-debugif-clock"));
                mi.Cmd("-gdb-exit");
            }
        }

        [Fact]
        public void BoardModeRunsWhileMtProxyListensAndQuitsWithout()
        {
            var port = Run.FreePort();
            using (var mi = new Mi($"--sim-mode=false --mtproxy-port={port} --debug-port=0"))
                Assert.Contains("^error,msg=\"Couldn't connect to debug server. Debug start failed.\"", mi.Cmd("-file-exec-and-symbols prog.elf"));

            var proxy = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
            proxy.Start();
            System.Threading.Tasks.Task.Run(() => { try { while (true) proxy.AcceptTcpClient().Close(); } catch (Exception) { } });
            using (var mi = new Mi($"--sim-mode=false --mtproxy-port={port} --debug-port=0"))
            {
                // Both commands go in a single write, and the test does not wait for a reply.
                mi.S.Send("-file-exec-and-symbols prog.elf\n-gdb-exit", null);
                Assert.Equal(255, mi.S.Close(5000));       // input ends after -gdb-exit: the process ends as in the simulator
            }
            using (var mi = new Mi($"--sim-mode=false --mtproxy-port={port} --debug-port=0 --debug-clock=400kHz"))
            {
                // The same listener, this time with a clock option, lets the load answer ^done.
                Assert.Contains("^done", mi.Cmd("-file-exec-and-symbols prog.elf"));
                // 400kHz is reported in Hz, as 400000.
                Assert.Contains("clock-speed=\"400000\"", mi.Cmd("-environment-get-debugif-clock"));
                // The two replies are joined, so the breakpoint number can come from the run's
                // stop record.
                Assert.Contains("bkptno=\"1\"", mi.Cmd("-break-insert main") + mi.Exec("-exec-run"));
                proxy.Stop();
                // After the listener stops, the process must end by itself within 10 s; the
                // session log is shown if it does not.
                Assert.True(mi.S.WaitForExit(10000), mi.S.Log.ToString());
            }
        }

        [Fact]
        public void BreakpointsKeepTheirNumbersAcrossDeletesAndReruns()
        {
            using (var mi = new Mi("--sim-mode=true --debug-port=0"))
            {
                mi.Cmd("-file-exec-and-symbols prog.elf");
                mi.Cmd("-break-insert prog.c:14");
                mi.Cmd("-break-insert prog.c:16");
                mi.Cmd("-break-insert prog.c:19");
                mi.Cmd("-break-delete 1");
                // With breakpoint 1 deleted, the first stop is breakpoint 2 at 0xa2. Breakpoint 2
                // keeps its number and is not renumbered to 1.
                Assert.Contains("bkptno=\"2\",frame={addr=\"0x000000a2\",func=\"main\",args=[],file=\"prog.c\"", mi.Exec("-exec-run"));
                // The next stop is reported as the line-19 breakpoint, with a hit count of 1.
                Assert.Contains("times=\"1\",original-location=\"prog.c:19\"", mi.Exec("-exec-continue"));
                // Deleting a number a second time gives an error. The message has two spaces
                // before the number, as the code expects.
                Assert.Contains("No breakpoint number  1.", mi.Cmd("-break-delete 1"));
                mi.Cmd("-break-delete 3");
                Assert.Contains("reason=\"end-stepping-range\"", mi.Exec("-exec-next"));
                Assert.Contains("reason=\"exited\"", mi.Exec("-exec-continue"));
                mi.Cmd("-gdb-exit");
            }
        }

        /// <summary>Opens the parser's steps on a dump, as the debugger reads llvm-dwarfdump's output.</summary>
        class Retriever : DebugInfoRetriever
        {
            /// <summary>
            /// Splits the dump on '\n' only, because the parsers take a list of lines.
            /// </summary>
            public DebugInfoTable Info(string dump) => ParseDebugInfo(dump.Split('\n').ToList());
            public DebugLineTable Lines(DebugInfoTable info, string dump) => ParseDebugLine(info, dump.Split('\n').ToList());
        }

        [Fact]
        public void DwarfLocationListsFrameBaseAndLineTable()
        {
            var r = new Retriever();
            // A small dump: unit t.c with comp_dir, function f using frame base R5R4, parameter a
            // with a location list of two ranges, and a global gone at DW_OP_addr 0x0.
            var info = r.Info(string.Join("\n",
                "0x00000000: Compile Unit: length = 0x00000050, format = DWARF32, version = 0x0004, abbr_offset = 0x0000, addr_size = 0x02 (next unit at 0x00000054)",
                "", "0x0000000b: DW_TAG_compile_unit",
                "              DW_AT_name\t(\"t.c\")", "              DW_AT_stmt_list\t(0x00000000)", "              DW_AT_comp_dir\t(\"/nonexistent\")",
                "", "0x00000024:   DW_TAG_subprogram",
                "                DW_AT_low_pc\t(0x0020)", "                DW_AT_high_pc\t(0x0040)",
                "                DW_AT_frame_base\t(DW_OP_reg4 R5R4)", "                DW_AT_name\t(\"f\")",
                "", "0x00000030:     DW_TAG_formal_parameter",
                "                  DW_AT_location\t(0x00000000: ",
                "                     [0x0020, 0x0024): DW_OP_reg14 R15R14",
                "                     [0x0024, 0x0030): DW_OP_fbreg +2)",
                "                  DW_AT_name\t(\"a\")",
                "", "0x00000040:     NULL",
                "", "0x00000041:   DW_TAG_variable", "                DW_AT_name\t(\"gone\")", "                DW_AT_location\t(DW_OP_addr 0x0)",
                "", "0x00000050:   NULL", ""));
            var f = info[0].DIES[0];
            Assert.Equal(ExRegister.R5R4, f.FrameBase);
            var a = f.DIES[0];
            // 0x22 falls in [0x20, 0x24), whose expression names reg14, so the target register is
            // ER14.
            Assert.Equal(ExRegisterNum.ER14, a.Location.GetCorrespondingLocationRange(0x22).DwarfExpression.GetTargetExRegisterNum());
            // 0x24 opens the fbreg +2 range, an offset from the frame base rather than a register,
            // so the result is None.
            Assert.Equal(ExRegisterNum.None, a.Location.GetCorrespondingLocationRange(0x24).DwarfExpression.GetTargetExRegisterNum());
            // 0x30 is the exclusive end of the last range, so no range covers it.
            Assert.Null(a.Location.GetCorrespondingLocationRange(0x30));
            // The variable at address 0 is flagged.
            Assert.True(info[0].DIES[1].IsGcTarget);

            // Two rows share address 0x20. The second sequence starts at address 0. The table
            // holds a single file, taken with Values.Single().
            var lines = r.Lines(info, string.Join("\n",
                "debug_line[0x00000000]", "file_names[  1]:", "           name: \"t.c\"", "      dir_index: 0",
                "Address            Line   Column File   ISA Discriminator Flags",
                "0x0000000000000020      3      0      1   0             0  is_stmt",
                "0x0000000000000020      3      5      1   0             0  is_stmt prologue_end",
                "0x0000000000000024      4      7      1   0             0 ",
                "0x0000000000000030      4      7      1   0             0  is_stmt end_sequence",
                "0x0000000000000000      9      0      1   0             0  is_stmt",
                "0x0000000000000004      9      0      1   0             0  is_stmt end_sequence", "")).Values.Single();
            // Six rows give five entries: only one entry is kept for the repeated address 0x20.
            Assert.Equal(new uint[] { 0x20, 0x24, 0x30, 0, 4 }, lines.Select(l => l.Address));
            // The entry kept for 0x20 is the later row, the one with prologue_end.
            Assert.Equal(DebugLineFlag.is_stmt | DebugLineFlag.prologue_end, lines[0].Flag);
            // The absolute path is comp_dir joined with the file name.
            Assert.Equal("/nonexistent/t.c", lines[0].AbsolutePath);
            // Only the lines of the sequence that starts at address 0 are flagged.
            Assert.Equal(new[] { false, false, false, true, true }, lines.Select(l => l.IsGcTarget));
        }

        [Fact]
        public void ExpressionEvaluatorTakesTheLongestOperationName()
        {
            // The variable's type is 4 bytes wide.
            var v = new Variable(0, null, null, "x", "x", null, null, 0) { TypeDie = new DebugInfoDIE { Size = 4 } };
            long Eval(params string[] ops) => new DwarfExpression(ops).EvaluateExpression(v, new DebugInfoDIE());
            // lit5 plus 3 gives 8. plus_uconst must not be read as the shorter name plus.
            Assert.Equal(8, Eval("DW_OP_lit5", "DW_OP_plus_uconst 0x3", "DW_OP_stack_value"));
            // shra must not be read as shr. -8 shifted right arithmetically by 40 gives -1, which
            // is reported as 0xffffffff.
            Assert.Equal(0xffffffffL, Eval("DW_OP_consts -8", "DW_OP_consts 40", "DW_OP_shra", "DW_OP_stack_value"));
            // A logical shift of the 64-bit -8 by 40 leaves 24 one bits, 0xffffff.
            Assert.Equal(0xffffff, Eval("DW_OP_consts -8", "DW_OP_consts 40", "DW_OP_shr", "DW_OP_stack_value"));
            // (9 - 3) * 2 / 2 = 6, with the operands taken off the stack in order.
            Assert.Equal(6, Eval("DW_OP_lit9", "DW_OP_lit3", "DW_OP_minus", "DW_OP_lit2", "DW_OP_mul", "DW_OP_lit2", "DW_OP_div", "DW_OP_stack_value"));
            // Without DW_OP_stack_value, the result is the address itself.
            Assert.Equal(0x8000, Eval("DW_OP_addr 0x8000"));
            var member = new Variable(0, null, null, "b", "b", null, null, 0) { TypeDie = new DebugInfoDIE { Size = 1 }, Parent = v };
            var pieces = new DwarfExpression(new[] { "DW_OP_constu 0x56", "DW_OP_piece 0x1", "DW_OP_constu 0x1234", "DW_OP_piece 0x2" });
            // The pieces put 0x56 in byte 0 and 0x1234 in bytes 1 and 2, low byte first. The
            // member at offset 2 and size 1 therefore reads 0x12.
            Assert.Equal(0x12, pieces.EvaluateExpression(member, new DebugInfoDIE { MemberOffset = 2 }));
        }

        [Fact]
        public void DebugClockOptionTakesHzKhzMhzGhz()
        {
            // ToDebugClock is a private static method, so the test reaches it by reflection.
            var toClock = typeof(DebugInfo).Assembly.GetType("Branoria.sylatia.Program").GetMethod("ToDebugClock", BindingFlags.NonPublic | BindingFlags.Static);
            uint Clock(string s) => (uint)toClock.Invoke(null, new object[] { s });
            Assert.Equal(1500000u, Clock("1.5MHz"));
            // Unit names are matched without regard to case.
            Assert.Equal(400000u, Clock("400khz"));
            Assert.Equal(2000000000u, Clock("2GHz"));
            Assert.Equal(100u, Clock("100Hz"));
            // A number without a unit gives the same 1000000 as no value at all.
            Assert.Equal(1000000u, Clock("12"));
            Assert.Equal(1000000u, Clock(null));
            // The method's own exception reaches the test wrapped by Invoke in a
            // TargetInvocationException.
            Assert.Throws<TargetInvocationException>(() => Clock("fastMHz"));
        }
    }
}
