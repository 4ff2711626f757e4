/*
 * Tests the checker in two ways: its form is loaded from the bin directory and run in this
 * process, and the executable is also run as a separate command-line program. A class fixture
 * starts one MtProxy process per test class, with a settings directory of its own and a free port,
 * and polls until the proxy answers an interface-type request. Window creates the form on its own
 * STA thread and sends every read, write and button press through BeginInvoke/EndInvoke. It finds
 * the form's private fields and handlers by reflection. Its constructor blocks until the form's
 * Shown event, so `_form` is set before any accessor uses it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Branoria.MtProxy.Client;
using Branoria.MtProxy.Common;
using Branoria.RapidScope.Plugin;
using Xunit;

namespace Branoria.Tests
{
    /// <summary>
    /// The checker (bin/MtChecker.exe) against MtProxy on the stand-in boards. The window is run in
    /// this process, from bin/, and its buttons are pressed through the form's own handlers; its
    /// file dialogs and message boxes are answered as a user answers them.
    /// </summary>
    public class CheckerTests : IClassFixture<CheckerTests.Proxy>
    {
        /// <summary>
        /// The fixture is shared by every test in the class, so board state written by one test can
        /// still be there in the next.
        /// </summary>
        readonly Proxy _proxy;
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// directory for files and for checker runs.
        /// </summary>
        readonly string _dir = Run.NewDir();

        public CheckerTests(Proxy proxy)
        {
            _proxy = proxy;
        }

        /// <summary>MtProxy with a settings file of its own on a free port; USB debug board, or the FPGA board.</summary>
        public class Proxy : IDisposable
        {
            /// <summary>
            /// The settings file and every client of this proxy use this port.
            /// </summary>
            public readonly int Port = Run.FreePort();
            readonly Process _process;

            public Proxy() : this(false)
            {
            }

            /// <summary>
            /// With fpga set, the proxy gets a USB description argument and USBDEBUG_BOARD is set
            /// to "none". Otherwise the variable is only removed.
            /// </summary>
            internal Proxy(bool fpga)
            {
                var config = Run.NewDir();
                Run.WriteMtProxySettings(config, Port);
                // The executable path is quoted so that spaces in the bin directory survive mono's
                // argument parsing.
                var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Run.Bin, "MtProxy.exe") + "\"" + (fpga ? " --usb-description=RapidScope_FPGA_A" : "")) { UseShellExecute = false };
                // The proxy reads its settings from this fresh directory, where
                // WriteMtProxySettings has just written them.
                psi.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
                // Removed first so that a value inherited from the test runner cannot choose the
                // board. Only the FPGA case sets it again.
                psi.EnvironmentVariables.Remove("USBDEBUG_BOARD");
                if (fpga)
                {
                    psi.EnvironmentVariables["USBDEBUG_BOARD"] = "none";
                }
                _process = Process.Start(psi);

                // Until the board is initialized MtProxy answers with a status only.
                for (var i = 0; i < 60 && !AnswersInterfaceType(); i++)
                {
                    // Up to 60 tries 500 ms apart, about 30 seconds. If the proxy never answers,
                    // the constructor still returns and the tests fail on their own assertions.
                    Thread.Sleep(500);
                }
            }

            /// <summary>
            /// Opens a new connection for each probe. Any special-API response within one second
            /// sets the event; its content is not checked.
            /// </summary>
            bool AnswersInterfaceType()
            {
                var client = new MtProxyClient(IPAddress.Loopback, Port);
                var api = new BuiltinApiAccessor();
                api.SetDataCom(client);
                var answered = new ManualResetEventSlim();
                api.SpecialApiResponseReceived += (ref ResponseData data, ref double time) => answered.Set();
                api.GetInterfaceType(Node.CommonApi, Node.CommonApi);
                var ok = answered.Wait(1000);
                // The client is disposed whether or not an answer came, so a failed probe leaves
                // no connection behind.
                client.Dispose();
                return ok;
            }

            public void Dispose()
            {
                // Process.Kill throws on a process that has already exited, hence the check.
                if (!_process.HasExited)
                {
                    _process.Kill();
                }
            }
        }

        /// <summary>The checker window on a UI thread of its own, shown and initialized.</summary>
        class Window : IDisposable
        {
            /// <summary>
            /// Assigned on the UI thread inside the thread's delegate. The test thread may read it
            /// only after the constructor's wait for Shown has returned.
            /// </summary>
            Form _form;
            readonly Thread _thread;

            /// <summary>
            /// The PATH change applies to the whole test process and stays in place. The Contains
            /// check keeps repeated windows from prepending the bin directory again.
            /// </summary>
            public Window(int port)
            {
                // The window looks for mtcc.exe on PATH.
                var path = Environment.GetEnvironmentVariable("PATH");
                if (!path.Split(Path.PathSeparator).Contains(Run.Bin))
                {
                    Environment.SetEnvironmentVariable("PATH", Run.Bin + Path.PathSeparator + path);
                }
                var shown = new ManualResetEventSlim();
                // The form is created and run on the same thread, so its handles belong to that
                // thread. WinForms needs STA for the file dialogs.
                _thread = new Thread(() =>
                {
                    // The type is resolved by name from the loaded assembly, so the tests need no
                    // compile-time reference to the checker.
                    var type = Assembly.LoadFrom(Path.Combine(Run.Bin, "MtChecker.exe")).GetType("Branoria.RapidScope.Lsi.MtCheckerForm");
                    _form = (Form)Activator.CreateInstance(type, IPAddress.Loopback, port);
                    // Raised after the form's own Shown handler, which reads the information.
                    _form.Shown += (s, e) => shown.Set();
                    // Runs the message loop until the form closes.
                    Application.Run(_form);
                });
                _thread.SetApartmentState(ApartmentState.STA);
                // A background thread cannot keep the test process alive if the window hangs.
                _thread.IsBackground = true;
                _thread.Start();
                Assert.True(shown.Wait(60000), "the window did not open");
            }

            /// <summary>
            /// A private instance field is not returned for a base type, so the loop walks up
            /// BaseType until one declares the name. If no type declares it, the walk passes object
            /// and ends in a NullReferenceException.
            /// </summary>
            object Field(object owner, string name)
            {
                var type = owner.GetType();
                while (type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) == null)
                {
                    type = type.BaseType;
                }
                return type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
            }

            /// <summary>
            /// Runs func on the form's thread and waits up to 60 seconds. EndInvoke returns func's
            /// result and rethrows on the test thread any exception func raised.
            /// </summary>
            T OnUi<T>(Func<T> func)
            {
                var call = _form.BeginInvoke(func);
                Assert.True(call.AsyncWaitHandle.WaitOne(60000), "the window does not answer");
                return (T)_form.EndInvoke(call);
            }

            public string this[string control]
            {
                // The status label is a ToolStripItem, not a Control, so it is read through
                // ToolStripItem.Text. Every other name is cast to Control.
                get { return OnUi(() => Field(_form, control) is ToolStripItem item ? item.Text : ((Control)Field(_form, control)).Text); }
                // The assignment expression yields the string, which gives OnUi its type argument.
                set { OnUi(() => ((Control)Field(_form, control)).Text = value); }
            }

            public void Select(string comboBox, int index)
            {
                // Setting SelectedIndex raises the combo box's SelectedIndexChanged handlers, as a
                // user's choice would.
                OnUi(() => ((ComboBox)Field(_form, comboBox)).SelectedIndex = index);
            }

            public string[] Items(string comboBox)
            {
                return OnUi(() => ((ComboBox)Field(_form, comboBox)).Items.Cast<object>().Select(item => item.ToString()).ToArray());
            }

            /// <summary>Presses a button: runs its Click handler on the UI thread and waits for it.</summary>
            public void Click(string handler)
            {
                // The handler gets a null sender and EventArgs.Empty, and this call waits until it
                // returns. A handler that shows a modal dialog would block here, so those go
                // through ClickAndChoose.
                OnUi(() => _form.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_form, new object[] { null, EventArgs.Empty }));
            }

            /// <summary>
            /// Presses a button that opens a file dialog, chooses FILE in it, and returns the text of the
            /// message box that follows (closing it).
            /// </summary>
            public string ClickAndChoose(string handler, string fileDialog, string file)
            {
                // Posted without waiting, because the handler blocks in the file dialog. The
                // dialog's modal loop keeps pumping messages, so the OnUi calls below still run on
                // the same thread.
                _form.BeginInvoke((MethodInvoker)(() => _form.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_form, new object[] { null, EventArgs.Empty })));
                var dialog = OnUi(() => Field(_form, fileDialog));
                // "form", "fileNameComboBox" and "openSaveButton" are private fields of the
                // runtime's FileDialog, read the same way as the form's own fields.
                WaitFor(() => ((Form)Field(dialog, "form")).Visible);
                OnUi(() =>
                {
                    ((Control)Field(dialog, "fileNameComboBox")).Text = file;
                    ((Button)Field(dialog, "openSaveButton")).PerformClick();
                    // A dummy result, because OnUi takes a Func<T>.
                    return 0;
                });
                Form box = null;
                // The condition runs on the UI thread, so !InvokeRequired selects only message
                // boxes created by this window's thread. The lambda assigns the box it finds to
                // box.
                WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible && !f.InvokeRequired)) != null);
                return OnUi(() =>
                {
                    // Setting DialogResult closes the modal box. This lets the handler return, and
                    // the handler posted at the start of this method then finishes.
                    box.DialogResult = DialogResult.OK;
                    return (string)Field(box, "msgbox_text");
                });
            }

            /// <summary>
            /// Polls the condition on the UI thread every 100 ms. It fails the test after 30
            /// seconds, and an exception in the condition reaches the caller through OnUi.
            /// </summary>
            void WaitFor(Func<bool> condition)
            {
                for (var end = DateTime.Now.AddSeconds(30); !OnUi(condition); Thread.Sleep(100))
                {
                    Assert.True(DateTime.Now < end, "timed out");
                }
            }

            public void Dispose()
            {
                // Close is posted to the UI thread, which ends Application.Run. The join is
                // bounded at 10 seconds because the thread is a background thread anyway.
                _form.BeginInvoke((MethodInvoker)_form.Close);
                _thread.Join(10000);
            }
        }

        /// <summary>
        /// The proxy address and port go before the test's own arguments, and the program runs in
        /// the test's directory.
        /// </summary>
        Run Checker(string args, int port)
        {
            return Run.Program("MtChecker.exe", "--mtproxy-address=127.0.0.1 --mtproxy-port=" + port + " " + args, _dir);
        }

        [Fact]
        public void WindowInfoTabShowsCpuCompilerAndAdapterInformation()
        {
            using (var window = new Window(_proxy.Port))
            {
                // The form fills these boxes in its own Shown handler, which runs before the event
                // the constructor waits for. So they are already set when the constructor returns.
                Assert.Equal("0x01", window["versionIdTextBox"]);
                Assert.Equal("1.0", window["versionNumberTextBox"]);
                Assert.Equal("V1.00.00", window["installedMtccTextBox"]);
                Assert.Equal("OK!!", window["mtccCompatiblityTextBox"]);
                Assert.Equal("4", window["cpuSettingNumRegistersTextBox"]);
                Assert.Equal("0x0000 - 0x7FFF", window["cpuSettingProgramAreaTextBox"]);
                Assert.Equal("0x0000", window["spInitialTextBox"]);
                Assert.Equal("1", window["boardTypeTextBox"]);
                Assert.Equal("2", window["firmwareTypeTextBox"]);
                Assert.Equal("10", window["firmwareVersionTextBox"]);
                Assert.Equal("Connected to matiseye-adapter", window["boardInfoToolStripStatusLabel"]);
            }
        }

        [Fact]
        public void WindowDebugTabOperationsReachTheBoard()
        {
            var program = Path.Combine(_dir, "program.bin");
            var dump = Path.Combine(_dir, "dump.bin");
            var restore = Path.Combine(_dir, "restore.bin");
            // Eight distinct bytes, so that a dump compared byte by byte shows any byte out of
            // place.
            File.WriteAllBytes(program, new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 });
            File.WriteAllBytes(restore, new byte[] { 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6, 0xA7, 0xA8 });
            using (var window = new Window(_proxy.Port))
            {
                // Memory: a 1-byte write keeps the low byte of the data.
                window["addressTextBox"] = "0200";
                window["dataTextBox"] = "1234";
                window.Click("MemoryWriteButton_Click");
                // Cleared before the read, so 0x34 can only come from the board.
                window["dataTextBox"] = "";
                window.Click("MemoryReadButton_Click");
                Assert.Equal("0x34", window["dataTextBox"]);

                // Selects index 3 of the register list, then writes a value and reads it back
                // through the separate read box.
                window.Select("registerNameComboBox", 3);
                window["registerWriteTextBox"] = "5A";
                window.Click("RegisterWriteButton_Click");
                window.Click("RegisterReadButton_Click");
                Assert.Equal("0x5A", window["registerReadTextBox"]);

                window["hbpWriteTextBox"] = "0123";
                window.Click("HbpWriteButton_Click");
                window.Click("HbpReadButton_Click");
                Assert.Equal("0x0123", window["hbpReadTextBox"]);
                window["hbpEnableWriteTextBox"] = "1";
                window.Click("HbpEnableWriteButton_Click");
                window.Click("HbpEnableReadButton_Click");
                Assert.Equal("1", window["hbpEnableReadTextBox"]);

                // A break gives BREAK and a continue gives FETCH. A reset after a break also gives
                // FETCH.
                window.Click("BreakButton_Click");
                window.Click("StateReadButton_Click");
                Assert.Equal("BREAK", window["stateTextBox"]);
                window.Click("ContinueButton_Click");
                window.Click("StateReadButton_Click");
                Assert.Equal("FETCH", window["stateTextBox"]);
                window.Click("BreakButton_Click");
                window.Click("RestButton_Click");
                window.Click("StateReadButton_Click");
                Assert.Equal("FETCH", window["stateTextBox"]);

                // Program files: load and verify, dump the loaded bytes, restore others and dump again.
                Assert.Equal("Load Finished", window.ClickAndChoose("LoadProgramButton_Click", "openBinFileDialog", program));
                Assert.Equal("Verify Ok", window.ClickAndChoose("VerifyButton_Click", "openBinFileDialog", program));
                // The range 0000 to 0007 is inclusive: eight bytes, the whole program file, so the
                // dump must equal it.
                window["dumpStartAddressTextBox"] = "0000";
                window["dumpEndAddressTextBox"] = "0007";
                Assert.Equal("Dump Finished", window.ClickAndChoose("DumpButton_Click", "dumpFileDialog", dump));
                Assert.Equal(File.ReadAllBytes(program), File.ReadAllBytes(dump));
                window["restoreStartAddressTextBox"] = "0000";
                window["restoreEndAddressTextBox"] = "0007";
                // The restore puts 0xA1..0xA8 in place of 0x11..0x88, so verifying against the
                // program fails at its first byte, address 0x0000.
                Assert.Equal("Restore Finished", window.ClickAndChoose("restoreButton_Click", "openBinFileDialog", restore));
                Assert.Equal("Verify Failed at address 0x0000", window.ClickAndChoose("VerifyButton_Click", "openBinFileDialog", program));
                // Written to a second file, so the comparison cannot pass on the first dump.
                Assert.Equal("Dump Finished", window.ClickAndChoose("DumpButton_Click", "dumpFileDialog", dump + "2"));
                Assert.Equal(File.ReadAllBytes(restore), File.ReadAllBytes(dump + "2"));
            }
        }

        [Fact]
        public void SingleApiCallsOneBuiltinApi()
        {
            // Token, sender and receivers come first: the answer goes to the receivers.
            var r = Checker("--single-api=READ_MATISSE_ID,0,1024,1024", _proxy.Port);
            // The receivers are 1024, so the response comes back to this caller and is printed as
            // "1,0".
            Assert.True(r.Out.Contains("Call Api -> READ_MATISSE_ID") && r.Out.Contains("Response -> 1,0"), r.ToString());
        }

        [Fact]
        public void WithoutMtProxyTheConnectionFailureIsReported()
        {
            // A free port has no listener, so the connection fails and no response is printed.
            var r = Checker("--single-api=READ_MATISSE_ID,0,1024,0", Run.FreePort());
            Assert.True(r.Err.Contains("Unable to connect to the MtProxy server."), r.ToString());
            Assert.DoesNotContain("Response ->", r.Out);
        }

        [Fact]
        public void SingleApiIdsItemsAndErrorResponses()
        {
            var r = Checker("--single-api=NO_SUCH_API,0,1024,1024", _proxy.Port);
            Assert.True(r.Err.Contains("Error. Invalid ApiId specified: NO_SUCH_API"), r.ToString());

            // With only the token and sender given, the program exits with code 0 and writes
            // nothing to standard output.
            r = Checker("--single-api=READ_MATISSE_ID,0", _proxy.Port);
            Assert.True(r.ExitCode == 0 && r.Out == "", r.ToString());

            // The id by number; a string argument is packed into words, and the server's error
            // response is shown with the arguments.
            r = Checker("--single-api=1023,0,1024,1024," + Path.Combine(_dir, "missing.bin"), _proxy.Port);
            // The path names a file that does not exist, and the server rejects the call. The
            // error echoes the first three arguments followed by the words packed from the path.
            Assert.True(r.Out.Contains("Response -> Error: Specified parameters for API(LOAD_PROGRAM_SRAM) are incorrect: 0,1024,1024,"), r.ToString());
        }

        [Fact]
        public void FpgaBoardShowsTheProAdapterInformation()
        {
            // A second proxy just for this test. The usings dispose the window before the proxy.
            using (var proxy = new Proxy(true))
            using (var window = new Window(proxy.Port))
            {
                Assert.Equal("Connected to matiseye-adapter Pro", window["boardInfoToolStripStatusLabel"]);
                Assert.Equal("0x01", window["versionIdTextBox"]);
                Assert.Equal("20210716", window["rtlVersionTextBox"]);
                Assert.Equal("BR000001", window["targetModelTextBox"]);
                // From this RTL version on the target's own clock is offered first.
                Assert.Equal("MATISSE", window.Items("debugClockRatioComboBox")[0]);
            }
        }

        [Fact]
        public void CompilerCompatibilityFollowsTheVersionTable()
        {
            // Tab-separated columns of id, version and mtcc patterns, after a header line starting
            // with '#'. Ids are written in hex or decimal, and one line lists two patterns
            // separated by a comma.
            var file = Path.Combine(_dir, "versions.txt");
            File.WriteAllText(file, "# id\tversion\tmtcc\n0x02\tA\t2.XX\n3\tB\t1.2,5.3\n3\tC\t4.XX.7\n");
            // Loaded by reflection. The dynamic calls below are bound at run time to the type's
            // own members.
            var type = Assembly.LoadFrom(Path.Combine(Run.Bin, "MtChecker.exe")).GetType("Branoria.RapidScope.Lsi.MatisseVersion");
            dynamic table = ((dynamic)Activator.CreateInstance(type, file)).GetVersionTable();
            // Id 0x02 is read as 2, and its pattern 2.XX accepts 2.00.00 but not 1.00.00.
            Assert.True(table.GetVersion(2u).IsMtccVersionCompatible("2.00.00"));
            Assert.False(table.GetVersion(2u).IsMtccVersionCompatible("1.00.00"));
            // A later line of the same id wins; XX matches any number, but a listed one must match.
            Assert.Equal("C", table.GetVersion(3u).MatisseVersion);
            // Against 4.XX.7: 4 matches, 9 fits XX, 7 matches, and the extra trailing .1 is
            // accepted. In 4.9.8 the third number 8 differs from 7.
            Assert.True(table.GetVersion(3u).IsMtccVersionCompatible("4.9.7.1"));
            Assert.False(table.GetVersion(3u).IsMtccVersionCompatible("4.9.8"));
            // An id missing from the table is unknown and compatible with nothing.
            Assert.Equal("unknown", table.GetVersion(9u).MatisseVersion);
            Assert.False(table.GetVersion(9u).IsMtccVersionCompatible("1.00.00"));
        }
    }
}
