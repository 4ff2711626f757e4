/*
 * Each GUI test makes its own Screen: an X display with main.c compiled by mtcc, sylatia started
 * in MI simulator mode with a debug port, and the memory window driven through On and Tool with
 * xdotool commands, its text read back via the clipboard with xclip. Mi writes token-numbered
 * commands to sylatia's standard input and reads lines until that token's result, so MI commands
 * go one at a time. The last two tests call CommandTransceiver directly against the debug port,
 * and load the window's nested settings class by reflection to check defaults and malformed files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using RaldeNo;
using Xunit;

namespace Branoria.Tests
{
    /// <summary>
    /// The memory window from bin/ beside sylatia (simulator) on an X screen of its own, driven with
    /// xdotool and xclip; then the rules its jobs rest on.
    /// </summary>
    public class RaldeNoTests
    {
        /// <summary>
        /// Globals whose addresses the tests look up. The endless loop keeps the program alive
        /// under the debugger.
        /// </summary>
        const string ProgC = "unsigned char buf[16];\nint counter;\n\nint main(void)\n{\n    while (1) {\n        counter++;\n    }\n    return 0;\n}\n";

        /// <summary>An Xvfb screen of the test's own, sylatia (MI, simulator) on it with main.c built, and the tools that drive the window.</summary>
        sealed class Screen : XScreen
        {
            public readonly int Port = Run.FreePort();
            Process sylatia;
            /// <summary>
            /// Increases with each MI command, so a result record can be matched to its command.
            /// </summary>
            int token;

            public Screen() : base(120000, "1", 120000)
            {
                File.WriteAllText(Path.Combine(Dir, "main.c"), ProgC);
                Directory.CreateDirectory(Path.Combine(Dir, "out"));
                // mtcc produces out/prog.elf from this, which Sylatia then loads as both debug
                // file and symbols.
                var r = Run.Program("mtcc.exe", "-g main.c -o out/prog", Dir);
                Assert.True(r.ExitCode == 0, r.ToString());
            }

            public Process Mono(string exe, string args) => Start("mono", "\"" + Path.Combine(Run.Bin, exe) + "\" " + args);

            /// <summary>Starts sylatia with the debug port and ARGS, loads the program and stops at main.</summary>
            public void Sylatia(string args = "")
            {
                // The program is given as --debug-file and the port as --debug-port. ARGS add
                // options such as the memory window switches.
                sylatia = Mono("sylatia.exe", $"--interpreter=mi --sim-mode=true --debug-file=out/prog.elf --debug-port={Port} " + args);
                Assert.Contains("^done", Mi("-file-exec-and-symbols out/prog.elf"));
                Mi("-break-insert main");
                // The run is over only when the stop at the main breakpoint arrives, so Mi waits
                // for the "*stopped" record, not for the result record.
                Mi("-exec-run", @"^\*stopped");
                // The debug port opens on a task of its own.
                for (int i = 0; i < 100; i++) { try { using (new TcpClient("127.0.0.1", Port)) break; } catch (SocketException) { Thread.Sleep(100); } }
            }

            /// <summary>Sends an MI command and returns the output up to its result (or UNTIL).</summary>
            public string Mi(string command, string until = null)
            {
                // The token goes in front of the command. For example, the third command is sent
                // as "3-break-insert main", and its result line starts with "3^".
                token++;
                sylatia.StandardInput.WriteLine(token + command);
                var text = "";
                while (true)
                {
                    var line = sylatia.StandardOutput.ReadLineAsync();
                    // Each line gets up to 30 seconds. On timeout the failure message shows
                    // everything read so far.
                    Assert.True(line.Wait(30000), "no answer to " + command + "\n" + text);
                    text += line.Result + "\n";
                    // A null line means sylatia closed its output, and what was read so far is
                    // returned.
                    if (line.Result == null || Regex.IsMatch(line.Result, until ?? "^" + token + @"\^")) return text;
                }
            }

            /// <summary>The address of VARIABLE as sylatia gives it.</summary>
            public string AddressOf(string variable) => Regex.Match(Mi("-var-create - * &" + variable), "value=\"(0x[0-9a-f]+)\"").Groups[1].Value;

            public void Quit()
            {
                Assert.Contains("^exit", Mi("-gdb-exit", @"\^exit"));
                Assert.True(sylatia.WaitForExit(120000));
            }

            /// <summary>Enters ADDRESS (hex or a variable) in the address box.</summary>
            public void Address(string address)
            {
                // Clicks into the address box, selects its text and types over it. Return then
                // waits 3 seconds for the window to reload.
                On("Memory Window", $"mousemove --window %1 150 15 click 1 sleep 1 key ctrl+a type --delay 50 {address}");
                Tool("xdotool", "key Return sleep 3");
            }

            /// <summary>The text of the address box.</summary>
            public string AddressText()
            {
                On("Memory Window", "mousemove --window %1 150 15 click 1 sleep 1 key ctrl+a ctrl+c sleep 0.5");
                return Tool("xclip", "-o -selection clipboard");
            }

            /// <summary>The value shown in the current cell (copied from its editor); VALUE, if given, is then typed over it.</summary>
            public string Cell(string value = "")
            {
                // A click on the column header gives the grid the focus and keeps its current cell.
                // Under load the editor may not open in time: then it is closed and tried again.
                string shown = "";
                // An empty clipboard means the editor did not open, so up to three attempts are
                // made, each after Escape.
                for (int i = 0; i < 3 && shown == ""; i++)
                {
                    if (i > 0) Tool("xdotool", "key Escape sleep 2");
                    On("Memory Window", "mousemove --window %1 97 47 click 1 sleep 1 key F2 sleep 1 key ctrl+a ctrl+c sleep 0.5");
                    shown = Tool("xclip", "-o -selection clipboard");
                }
                // With no VALUE nothing is typed, and Return just closes the editor. The returned
                // text is the value from before any edit.
                Tool("xdotool", $"type --delay 50 \"{value}\"");
                Tool("xdotool", "key Return sleep 2");
                return shown;
            }

            public string Read(string name) => File.ReadAllText(Path.Combine(Dir, name));
        }

        [Fact]
        public void SylatiaOpensTheWindowAfterLoadingAndClosesItWhenItQuits()
        {
            using (var s = new Screen())
            {
                // With these switches sylatia opens the window itself after loading the program.
                // On quit the window closes and the setting file is written with the default
                // address.
                s.Sylatia("--show-memory-window=true --memory-window-setting=mw.json");
                Assert.True(s.Shown("Memory Window"));
                s.Quit();
                Assert.True(s.Shown("Memory Window", false));
                Assert.Contains("\"AddressString\": \"0x0000\"", s.Read("mw.json"));
            }
        }

        [Fact]
        public void WindowShowsMemoryAtAnAddressOrVariableAndWritesEditedValues()
        {
            using (var s = new Screen())
            {
                s.Sylatia();
                string counter = s.AddressOf("counter");
                // Gives counter's first byte and address 0x8013 known values before the window
                // starts.
                s.Mi($"-data-write-memory {counter} 1 0x2a");
                s.Mi("-data-write-memory 0x8013 1 0xc4");
                // The arguments follow the usage text: VS Code process id (0 here), debug port and
                // setting file.
                s.Mono("RaldeNo.exe", $"0 {s.Port} mw.json");
                Assert.True(s.Shown("Memory Window"));

                s.Address("counter");
                // Typing the variable name makes the box show its hex address, as sylatia reports
                // it.
                Assert.Equal(counter, s.AddressText());
                // The cell shows 0x2a as "2A". Typing 5a writes it to the target, which the MI
                // read then confirms.
                Assert.Equal("2A", s.Cell("5a"));
                Assert.Contains("contents=\"5a\"", s.Mi($"-data-read-memory-bytes {counter} 1"));
                // Writes the byte after counter through MI, bypassing the window, so the cell can
                // only show it after reading the target.
                s.Mi($"-data-write-memory 0x{Convert.ToInt32(counter, 16) + 1:x} 1 0x77");
                Assert.Equal("77", s.Cell());                  // Enter moved right; read from the target

                s.Address("0x8013");
                Assert.Equal("C4", s.Cell());
                s.Address("nosuch");                           // unknown: the address stays
                Assert.Equal("0x8013", s.AddressText());
                s.Quit();
            }
        }

        [Fact]
        public void AddressListIsSavedAndRestored()
        {
            using (var s = new Screen())
            {
                File.WriteAllText(Path.Combine(s.Dir, "mw.json"),
                    "{\"AutoReload\":true,\"Location\":{\"x\":0,\"y\":0},\"SelectedTabIndex\":1,\"Size\":{\"height\":300,\"width\":460},\"TabInfoList\":[" +
                    "{\"AddressString\":\"0x8000\",\"ScrollIndex\":0,\"SelectedCellCol\":-1,\"SelectedCellRow\":-1,\"StartAddress\":32768}," +
                    "{\"AddressString\":\"0x8010\",\"ScrollIndex\":0,\"SelectedCellCol\":-1,\"SelectedCellRow\":-1,\"StartAddress\":32784}]}");
                s.Sylatia("--show-memory-window=true --memory-window-setting=mw.json");
                s.Mi("-data-write-memory 0x8010 1 0x3c");
                Assert.True(s.Shown("Memory Window"));
                Assert.Equal("0x8010", s.AddressText());
                s.Address("0x8010");
                Assert.Equal("3C", s.Cell());
                // Clicks the first tab, which sits at the bottom of the window.
                s.On("Memory Window", "mousemove --window %1 30 260 click 1 sleep 1");   // tab Memory1
                Assert.Equal("0x8000", s.AddressText());
                s.Address("0x8020");
                s.Quit();
                Assert.True(s.Shown("Memory Window", false));
                // On quit the file records the first tab as selected, with its new address 0x8020,
                // while the second tab keeps 0x8010.
                Assert.Matches("\"SelectedTabIndex\": 0,[^]]*\"AddressString\": \"0x8020\"[^]]*\"AddressString\": \"0x8010\"", s.Read("mw.json"));
            }
        }

        [Fact]
        public void WrongArgumentsPrintTheUsageAndAPortWithoutSylatiaIsReported()
        {
            using (var s = new Screen())
            {
                var p = s.Mono("RaldeNo.exe", "");
                // With no arguments RaldeNo only prints its usage and exits.
                Assert.Contains("RaldeNo.exe [Process ID of VSCode] [Debug port number (0<)] [setting file path]", p.StandardOutput.ReadToEnd());

                s.Sylatia();
                // Nothing listens on this free port, so the first memory reload fails and an error
                // dialog appears.
                p = s.Mono("RaldeNo.exe", $"0 {Run.FreePort()} mw.json");
                string message = "";
                // Copies the dialog text up to five times, in case the dialog is slow to appear.
                // Carriage returns are removed before comparing.
                for (int i = 0; i < 5 && message == ""; i++)
                {
                    s.On("Error", "mousemove --window %1 20 20 click 1 sleep 1 key ctrl+c sleep 0.5");
                    message = s.Tool("xclip", "-o -selection clipboard");
                }
                Assert.Contains("Memory reload failed.\nDetail: Connection refused", message.Replace("\r", ""));
                // Return closes the dialog, after which RaldeNo exits.
                s.Tool("xdotool", "key Return");
                Assert.True(p.WaitForExit(30000));
                s.Quit();
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task DebugPortAnswersAreReadAsValuesAddressesAndStates()
        {
            using (var s = new Screen())
            {
                s.Sylatia();
                Assert.Equal(1000, CommandTransceiver.GetTimeoutValue(s.Port));   // simulator: clock 0
                // Writes 0xa5 at 0x8011 and 0x0f at 0x8012, one call with an explicit timeout and
                // one without. A 3-word read from 0x8010 then gives 0, 0xa5 and 0x0f.
                CommandTransceiver.SetMemory(s.Port, 0x8011, 0xa5, 1000);
                CommandTransceiver.SetMemory(s.Port, 0x8012, 0x0f);
                Assert.Equal(new ushort[] { 0, 0xa5, 0x0f }, CommandTransceiver.GetMemory(s.Port, 0x8010, 3, 1000));
                Assert.Equal(new ushort[] { 0xa5 }, await CommandTransceiver.GetMemoryAsync(s.Port, 0x8011, 1, 1000));
                Assert.Empty(CommandTransceiver.GetMemory(s.Port, 0x20000, 2, 1000));  // "Unable to read memory."
                Assert.Equal(Convert.ToInt32(s.AddressOf("counter"), 16), CommandTransceiver.GetVariableAddress(s.Port, "counter"));
                // Unknown variables give -1 instead of throwing.
                Assert.Equal(-1, CommandTransceiver.GetVariableAddress(s.Port, "nosuch"));
                // While the target is stopped, this call makes the next continue stop again at
                // once, reported as end-stepping-range.
                Assert.True(CommandTransceiver.InvalidateNextContinue(s.Port));   // stopped: the next continue only stops
                Assert.Contains("*stopped,reason=\"end-stepping-range\"", s.Mi("-exec-continue", @"^\*stopped"));

                // A port with no listener makes the call fail with SocketException.
                Assert.Throws<SocketException>(() => CommandTransceiver.GetMemory(Run.FreePort(), 0, 1, 1000));
                // This listener accepts no connection and sends nothing, so the 300 ms read
                // timeout also surfaces as SocketException.
                var silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                Assert.Throws<SocketException>(() => CommandTransceiver.GetMemory(((IPEndPoint)silent.LocalEndpoint).Port, 0, 1, 300));
                silent.Stop();
            }
        }

        [Fact]
        public void SettingsFileGivesDefaultsWhenMissingOrMalformed()
        {
            // The settings class is nested and non-public, so it is found by name and created with
            // Activator's nonPublic flag.
            var type = Assembly.LoadFrom(Path.Combine(Run.Bin, "RaldeNo.exe")).GetType("RaldeNo.MemoryWindow").GetNestedType("MemoryWindowSetting", BindingFlags.NonPublic);
            string dir = Run.NewDir(), path = Path.Combine(dir, "mw.json");
            object Restore(string file)
            {
                var setting = Activator.CreateInstance(type, true);
                type.GetMethod("RestoreSettings").Invoke(setting, new object[] { file });
                return setting;
            }
            string Saved(object setting, string file)
            {
                type.GetMethod("SaveSettings").Invoke(setting, new object[] { file });
                return File.ReadAllText(file);
            }

            // The path does not exist yet, so Restore yields the defaults. Saving them fixes the
            // default text that later files are compared with.
            var defaults = Saved(Restore(path), path);
            Assert.Matches("\"AutoReload\": true,[^]]*\"height\": 300,\\s*\"width\": 460[^]]*\"AddressString\": \"0x0000\"", defaults);
            // A trailing comma after SelectedTabIndex makes the file invalid JSON, so the changed
            // address must not survive.
            File.WriteAllText(path, defaults.Replace("0x0000", "0x8000").Replace("\"SelectedTabIndex\": 0", "\"SelectedTabIndex\": 0,"));
            Assert.Equal(defaults, Saved(Restore(path), path));                          // malformed JSON
            File.WriteAllText(path, defaults.Replace("0x0000", "0x8000"));
            Assert.Contains("0x8000", Saved(Restore(path), path));
            // The call must complete without throwing.
            type.GetMethod("SaveSettings").Invoke(Restore(""), new object[] { "" });     // no file given: nothing written
        }
    }
}
