/*
 * Builds a debugger window for a target CPU that talks to an MtProxy server through an
 * MtProxyClient and a BuiltinApiAccessor. Each request is sent through the accessor. The client's
 * receive callbacks file the reply into a concurrent table keyed by API id. A WaitFor method then
 * polls that table on a pool thread while the UI thread blocks on .Result. On the first Shown
 * event the form asks for the interface type and, for either adapter kind, fills the Info tab with
 * CPU version, CPU setting bit fields, the installed mtcc.exe version and adapter details. Button
 * handlers on the Debug tab issue single reads or writes. Long operations show a loading form and
 * wait far longer.
 */
using System;
using System.Text;
using System.Net;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.IO;
using Branoria.MtProxy.Common;
using Branoria.MtProxy.Client;
using Branoria.UiComponents;
using Branoria.RapidScope.Plugin;

namespace Branoria.RapidScope.Lsi
{
    public partial class MtCheckerForm : Form, ILsiForm
    {
        /// <summary>
        /// When true, calls and responses are echoed to the console, but only after initialization
        /// has succeeded.
        /// </summary>
        public bool ShowLog { get; set; }

        /// <summary>
        /// Adds the composited extended style to the window's creation parameters, so the form and
        /// its child controls are painted together with double buffering.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams param = base.CreateParams;
                param.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
                return param;
            }
        }
        readonly MatisseVersion matisseVersion = new MatisseVersion();
        readonly BuiltinApiAccessor _builtinApiAccessor;
        /// <summary>
        /// Maps each selectable debug clock to the raw value sent to or read from the adapter. It
        /// is rebuilt by whichever adapter-info reader runs, and its sorted key order must match
        /// the order of the items in the visible clock combo box.
        /// </summary>
        readonly Dictionary<DebugIfClockSpeed, uint> _debugClockSpeedTable = new Dictionary<DebugIfClockSpeed, uint>();
        /// <summary>
        /// Compared numerically against the RTL version read from a Pro adapter. At or above this
        /// value, the CLOCK_MATISSE entry is offered. Below the second constant, the model, project
        /// and user-text queries are skipped.
        /// </summary>
        readonly uint DEBUG_CLOCK_25MHZ_SUPPORTED_VERSION = 0x20210716;
        readonly uint GET_INTERFACE_VERSION_SUPPORT_VERSION = 0x20200618;
        /// <summary>
        /// Stays null until Initialize runs, so ShowLoadingForm and HideLoadingForm rely on
        /// Initialize having been called first.
        /// </summary>
        LoadingForm _loadingForm;

        /// <summary>
        /// Set once from the INTERFACE_TYPE reply. It decides which adapter group box is shown and
        /// which clock table is built.
        /// </summary>
        InterfaceType _interfaceType;

        // Both response tables are written by the client's receiving thread while a waiting task reads them.
        readonly ConcurrentDictionary<BuiltinSpecialApiId, ResponseData?> _specialResponseTable = new ConcurrentDictionary<BuiltinSpecialApiId, ResponseData?>();
        /// <summary>
        /// Keys are API ids only, so each id holds at most one pending reply. A newer reply for the
        /// same id replaces one that has not been taken yet.
        /// </summary>
        readonly ConcurrentDictionary<BuiltinSingleApiId, ResponseData?> _singleResponseTable = new ConcurrentDictionary<BuiltinSingleApiId, ResponseData?>();
        /// <summary>
        /// Turns true only after the interface type was read, so traffic during initialization is
        /// never logged.
        /// </summary>
        bool _isInitializeDone = false;
        /// <summary>
        /// For calls whose trailing arguments are a packed string, this gives the index in the raw
        /// argument list (counting the two header entries) where the packed words start. The logger
        /// uses it to print those words back as text.
        /// </summary>
        readonly Dictionary<BuiltinSingleApiId, int> _stringArgPosition = new Dictionary<BuiltinSingleApiId, int>() {
            { BuiltinSingleApiId.WRITE_HBPADDR,         5},
            { BuiltinSingleApiId.RESTORE_MEMORY,        8},
            { BuiltinSingleApiId.DUMP_MEMORY,           7},
            { BuiltinSingleApiId.LOAD_PROGRAM_SDRAM,    5},
            { BuiltinSingleApiId.LOAD_PROGRAM_SRAM,     7}
        };
        /// <summary>
        /// Guards Initialize so it runs once; running it again would append duplicate items to the
        /// list and combo boxes.
        /// </summary>
        bool _initialized;

        /// <summary>
        /// The accessor must exist before SetDataCom, because SetDataCom hands the client to it.
        /// InitializeComponent must run before the combo indices are set to their first entries.
        /// </summary>
        public MtCheckerForm(IPAddress mtProxyAddress, int mtProxyPort)
        {
            ShowLog = false;
            InitializeComponent();

            dataSizeComboBox.SelectedIndex = 0;
            registerNameComboBox.SelectedIndex = 0;

            _builtinApiAccessor = new BuiltinApiAccessor();

            var dataCom = new MtProxyClient(mtProxyAddress, mtProxyPort);
            dataCom.Address = mtProxyAddress;
            dataCom.PortNum = mtProxyPort;
            SetDataCom(dataCom);
            dataCom.ErrorReportReceived += new ErrorReportReceivedEventHandler(OnErrorReportReceived);
            // Error reports are received from here on. The other handlers are attached afterwards,
            // before any API call is made in Initialize.
            dataCom.StartReceivingErrorReport();

            dataCom.SingleApiResponseReceived += new SingleApiResponseReceivedEventHandler(OnSingleApiResponseReceived);
            dataCom.SingleApiCalled += new SingleApiCalledEventHandler(OnSingleApiCalled);
            dataCom.InitCompleted += new CommunicationInitCompletedEventHandler(OnComInitComplete);
            dataCom.SpecialApiResponseReceived += new SpecialApiResponseReceivedEventHandler(OnSpecialApiResponseReceived);
        }

        /// <summary>
        /// Any interface type other than the two named ones leaves the status label unchanged.
        /// </summary>
        private void SetInterfaceType(InterfaceType type)
        {
            if (type == InterfaceType.RapidScopePro) {
                boardInfoToolStripStatusLabel.Text = "Connected to matiseye-adapter Pro";
            }
            else if (type == InterfaceType.RapidScope) {
                boardInfoToolStripStatusLabel.Text = "Connected to matiseye-adapter";
            }
        }

        /// <summary>
        /// Builds the message text from the error code. The first four codes also mark the
        /// application for exit once the user closes the box. All other codes show only the
        /// report's own message.
        /// </summary>
        private void OnErrorReportReceived(ErrorReport errorReport, ref double receivedTime)
        {
            var errorCode = (ErrorCode)(int)errorReport.ErrorCode;
            var message = new StringBuilder();
            bool terminate = false;

            if (errorCode == ErrorCode.DataCommunicationError) {
                message.AppendLine("Unable to connect to the MtProxy server.");
                message.AppendLine("Please restart MtProxy");
                terminate = true;
            }
            else if (errorCode == ErrorCode.DebugBoardCommunicationError) {
                message.AppendLine("Unable to connect to the debug board.");
                message.AppendLine("Please check the connection to the debug board and restart MtProxy");
                terminate = true;
            }
            else if (errorCode == ErrorCode.DebugBoardCommunicationTimeoutError) {
                message.AppendLine("MtProxy has not recovered from the last error. Please restart MtProxy.");
                terminate = true;
            }
            else if (errorCode == ErrorCode.SystemError) {
                message.AppendLine("System error occurred on MtProxy. Please restart MtProxy.");
                message.AppendLine("If you see this error again and again, please contuct support.");
                message.AppendLine(errorReport.Message);
                terminate = true;
            } 
            else if (errorCode == ErrorCode.DebugBoardCommunicationError ||
                errorCode == ErrorCode.WatchdogTimerExpired ||
                errorCode == ErrorCode.DebugBoardCommunicationReadError)
            {
                message.AppendLine(errorReport.Message);
            }
            else message.AppendLine(errorReport.Message);

            try {
                // BeginInvoke queues the dialog on the form's UI thread. The new TopMost form used
                // as owner keeps the box above other windows. If the form has no window handle
                // yet, BeginInvoke throws, and the message goes to standard error instead, with no
                // exit.
                BeginInvoke((MethodInvoker)delegate {
                    MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true
                    }, message.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    if (terminate) {
                        Application.Exit();
                    }
                });
            }
            catch (Exception) {
                Console.Error.WriteLine(message.ToString());
            }
        }

        public int GetDesirableWidth()
        {
            return Width;
        }

        public void HideParameterForm()
        {
        
        }

        /// <summary>
        /// Blocks the calling thread (the UI thread when reached from Shown) for up to about 1000
        /// polls while waiting for the interface type. If no reply comes, nothing else is read and
        /// _isInitializeDone stays false.
        /// </summary>
        public void Initialize()
        {
            _loadingForm = new LoadingForm(this);

            _builtinApiAccessor.GetInterfaceType(Node.CommonApi, Node.CommonApi);
            var response = WaitForSpecialApiResponse(BuiltinSpecialApiId.INTERFACE_TYPE).Result;
            if (response != null) {
                // The reply's Data is cast through int to the InterfaceType enum, so its numeric
                // value must match one of the enum members.
                _interfaceType = (InterfaceType)(int)response.Value.Data;
                SetInterfaceType(_interfaceType);

                if (_interfaceType == InterfaceType.RapidScopePro ||
                   _interfaceType == InterfaceType.RapidScope) {
                    ReadDebugAdapterInformation();
                }
                _isInitializeDone = true;
            }
        }

        /// <summary>
        /// CPU version and CPU settings are read for both adapter kinds. Only the matching adapter
        /// group is then made visible and moved to (7, 287). Its designer position lies elsewhere,
        /// for the USB one at x = 455, beyond the 405-wide page.
        /// </summary>
        void ReadDebugAdapterInformation()
        {
            ReadCpuVersion();
            ReadCpuSettings();

            if (_interfaceType == InterfaceType.RapidScopePro) {
                
                rapidScopeInterfaceDebugAdapterInfoGroupBox.Visible = true;
                usbDebugInterfaceDebugAdapterInfoGroupBox.Visible = false;
                rapidScopeInterfaceDebugAdapterInfoGroupBox.Location = new System.Drawing.Point(7, 287);
                ReadRapidScopeInterfaceBoardInformation();
            }
            else if (_interfaceType == InterfaceType.RapidScope) {

                usbDebugInterfaceDebugAdapterInfoGroupBox.Visible = true;
                rapidScopeInterfaceDebugAdapterInfoGroupBox.Visible = false;
                usbDebugInterfaceDebugAdapterInfoGroupBox.Location = new System.Drawing.Point(7, 287);
                ReadUsbDebugInterfaceBoardInformation();
            }
        }

        /// <summary>
        /// Shows the CPU ID and looks up its entry in the version table to list the supported mtcc
        /// versions. It then compares the mtcc.exe found on PATH against that entry. If mtcc is
        /// absent, the box shows the not-found text and is marked incompatible in red.
        /// </summary>
        void ReadCpuVersion()
        {
            _builtinApiAccessor.ReadMatisseId(Node.CommonApi, Node.CommonApi);
            var response = WaitForSingleApiResponse(BuiltinSingleApiId.READ_MATISSE_ID).Result;
            if (response != null) {
                // X02 pads to at least two hex digits, e.g. Data 5 shows as 0x05 and 0x1A3 as
                // 0x1A3.
                versionIdTextBox.Text = $"0x{response.Value.Data:X02}";
                var version = matisseVersion.GetVersionTable().GetVersion((uint)response.Value.Data);
                versionNumberTextBox.Text = version.MatisseVersion;

                foreach (var ver in version.MtccVersionList)
                {
                    supportedMtccListBox.Items.Add(ver);
                }
                // Starts mtcc.exe synchronously on the UI thread, so the form is unresponsive
                // until that process exits.
                var MtVersion = GetMtccVersion();

                if (MtVersion != null) {
                    installedMtccTextBox.Text = $"V{MtVersion}";
                    if (version.IsMtccVersionCompatible(MtVersion)) {
                        mtccCompatiblityTextBox.ForeColor = System.Drawing.Color.Black;
                        mtccCompatiblityTextBox.Text = "OK!!";
                    }
                    else {
                        mtccCompatiblityTextBox.ForeColor = System.Drawing.Color.Red;
                        mtccCompatiblityTextBox.Text = "Not compatible!!";
                    }
                }
                else {
                    installedMtccTextBox.Text = "mtcc not found!!";
                    mtccCompatiblityTextBox.ForeColor = System.Drawing.Color.Red;
                    mtccCompatiblityTextBox.Text = "Not compatible!!";
                }
            }
        }

        /// <summary>
        /// Walks every directory listed in PATH in order and returns the first entry whose file
        /// name equals the given name exactly. The comparison is ordinal and case-sensitive. The
        /// result has forward slashes; the method returns null when nothing matches.
        /// </summary>
        private string GetFullPath(string fileName)
        {
            foreach (var path in Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)) {
                if (Directory.Exists(path)) {
                    //pathが有効なら対象のファイルがあるか
                    var m =
                        Directory.GetFileSystemEntries(path).
                        FirstOrDefault(file => Path.GetFileName(file) == fileName);
                    if (m != null) {
                        // '\'を'/'に変換してあげる
                        return m.Replace('\\', '/');
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Runs mtcc.exe -v and treats exit code 1 as success. It returns the run of digits and
        /// dots at the end of the first output line, e.g. "mtcc 1.4.2" gives "1.4.2". Any other
        /// exit code gives null.
        /// </summary>
        private string GetMtccVersion()
        {
            var mtcc = GetFullPath("mtcc.exe");
            if (string.IsNullOrEmpty(mtcc)){
                return null;
            }
            List<string> results;
            if (StartProcessAndGetStdout(mtcc, "-v", out results) == 1) {
                var reg = new Regex(@"([0-9.]+)$");
                var m = reg.Match(results.First());
                return m.Groups[1].Value;
            }
            else {
                return null;
            }
        }

        /// <summary>
        /// Starts the program with no window and no shell, collects every stdout line in order,
        /// then waits for exit and returns the exit code.
        /// </summary>
        int StartProcessAndGetStdout(string exePath, string arg, out List<string> stdouts)
        {
            stdouts = new List<string>();
            var psInfo = new ProcessStartInfo(exePath) {
                CreateNoWindow = true,
                ErrorDialog = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                Arguments = arg
            };

            var process = new Process();
            process.StartInfo = psInfo;
            process.Start();
            process.BeginErrorReadLine();

			Thread.Sleep(1);

            string stdout;
            // Stdout is read to the end before WaitForExit, so a full output pipe cannot stall the
            // child. Stderr is redirected and discarded.
            while ((stdout = process.StandardOutput.ReadLine()) != null) {
                stdouts.Add(stdout);
            }
            process.WaitForExit();
            var ret = process.ExitCode;
            process.Close();
            return ret;
        }

        /// <summary>
        /// Decodes the packed CPU configuration word into five fields, low bit first, and renders
        /// each one. It then reads the initial stack pointer, but only when the configuration read
        /// succeeded.
        /// </summary>
        void ReadCpuSettings()
        {
            _builtinApiAccessor.ReadCpuSetting(Node.CommonApi, Node.CommonApi);
            var response = WaitForSingleApiResponse(BuiltinSingleApiId.READ_CPUCONST).Result;
            if (response != null) {
                uint val = (uint)response.Value.Data;

                const int width_enable = 1;
                const int width_num_registers  = 3;
                const int width_multipiler     = 1;
                const int width_program_area   = 3;
                const int width_ram_area       = 4;

                // Each shift is the previous shift plus the previous width, giving bit offsets 0,
                // 1, 4, 5 and 8.
                const int shift_enable         = 0;
                const int shift_num_registers  = shift_enable       + width_enable;
                const int shift_multipiler     = shift_num_registers + width_num_registers;
                const int shift_program_area   = shift_multipiler + width_multipiler;
                const int shift_ram_area       = shift_program_area   + width_program_area;

                // In C#, >> binds tighter than &, so each field is (val >> shift) masked with
                // ~(~0U << width). For width 3 that mask is 7, and for width 4 it is 15.
                UInt32 enable = val >> shift_enable        & ~(~0U << width_enable);
                UInt32 num_registers = val >> shift_num_registers & ~(~0U << width_num_registers);
                UInt32 multipiler = val >> shift_multipiler & ~(~0U << width_multipiler);
                UInt32 program_size = val >> shift_program_area & ~(~0U << width_program_area);
                UInt32 ram_size = val >> shift_ram_area & ~(~0U << width_ram_area);


                cpuSettingNonbreakTextBox.Text = enable == 0 ? "Disabled" : "Enabled";

                // Worked example with val = 0x235. Enable is 1. The register field is 2, giving
                // 2*2+4 = 8 registers. The multiplier bit is 1. The program field is 1 and the RAM
                // field is 2.
                UInt32 num_registers_val = (num_registers * 2) + 4;
                cpuSettingNumRegistersTextBox.Text =$"{num_registers_val}";
                cpuSettingMultiplierTextBox.Text = multipiler == 0 ? "Not Included" : "Included";
                // Continuing the example, a program field of 1 gives (1*4+32)*1024 = 0x9000 bytes,
                // shown as 0x0000 - 0x8FFF. Field 0 gives 32 KiB and field 7 gives 60 KiB.
                UInt32 program_size_val = ((program_size * 4) + 32) * 1024;
                cpuSettingProgramAreaTextBox.Text = $"0x0000 - 0x{program_size_val - 1:X04}";
                UInt32 ram_size_val = ram_size * 4 * 1024;
                // The data area starts where the program area ends. In the example, a RAM field of
                // 2 adds 0x2000 bytes, giving 0x9000 - 0xAFFF. A RAM field of 0 makes the printed
                // end one below the start.
                cpuSettingRamAreaTextBox.Text = $"0x{program_size_val:X04} - 0x{program_size_val + ram_size_val - 1:X04}";

                _builtinApiAccessor.ReadSpInitial(Node.CommonApi, Node.CommonApi);
                response = WaitForSingleApiResponse(BuiltinSingleApiId.READ_SP_INITIAL).Result;
                if (response != null) {
                    spInitialTextBox.Text =$"0x{response.Value.Data:X04}";
                }
            }
        }

        /// <summary>
        /// Each query waits on the same GET_INTERFACE_VERSION key with a different selector
        /// argument. The steps must therefore run one after another: each wait removes the reply
        /// before the next request is sent, so a reply is never read for the wrong selector.
        /// </summary>
        private void ReadRapidScopeInterfaceBoardInformation()
        {
            ResponseData? response;
            // Stays 0 when the first query gets no reply. That fails both version gates below, so
            // CLOCK_MATISSE is not offered and the method returns before the model, project and
            // user-text queries.
            var rtlVersion = (UInt32)0;
            _builtinApiAccessor.GetInterfaceVersion(Node.CommonApi, Node.CommonApi, 0);
            response = WaitForSingleApiResponse(BuiltinSingleApiId.GET_INTERFACE_VERSION).Result;
            if (response != null) {
                rtlVersion = (uint)response.Value.Data;
                rtlVersionTextBox.Text = rtlVersion.ToString("X");
            }

            _debugClockSpeedTable.Clear();
            if (DEBUG_CLOCK_25MHZ_SUPPORTED_VERSION <= rtlVersion) {
                _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_MATISSE] = 0;
            }
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_0_1]      = 1;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_0_2]      = 2;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_0_4]      = 4;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_0_7]      = 7;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_1]        = 16;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_1_5]      = 24;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_2]        = 49;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_5]        = 124;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_10]       = 249;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_20]       = 499;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_50]       = 1249;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_100]      = 2499;
            // Keys are sorted by the enum's underlying values, and item text is the key name with
            // CLOCK_ removed and underscores turned into dots, e.g. CLOCK_0_4 becomes 0.4 and
            // CLOCK_1_5 becomes 1.5.
            var speeds = _debugClockSpeedTable.Keys.OrderBy(key => key);
            debugClockRatioComboBox.Items.AddRange(speeds.Select(key => key.ToString().Replace("CLOCK_", "").Replace("_",".")).ToArray());

            _builtinApiAccessor.GetClockDivisionRatio(Node.CommonApi, Node.CommonApi);
            response = WaitForSingleApiResponse(BuiltinSingleApiId.GET_CLOCK_DIVIDER_RATIO).Result;
            if (response != null) {
                // Selects the entry matching the divider value the adapter reports. This happens
                // before the handler is attached, so showing the current setting does not send it
                // back to the adapter.
                debugClockRatioComboBox.SelectedIndex = GetCorrespondingClockIndex(_debugClockSpeedTable, (uint)response.Value.Data);
            }
            debugClockRatioComboBox.SelectedIndexChanged += new System.EventHandler(this.DebugClockRatioComboBox_SelectedIndexChanged);

            if (rtlVersion < GET_INTERFACE_VERSION_SUPPORT_VERSION) {
                return;
            }
            _builtinApiAccessor.GetInterfaceVersion(Node.CommonApi, Node.CommonApi, 0x10);
            response = WaitForSingleApiResponse(BuiltinSingleApiId.GET_INTERFACE_VERSION).Result;
            if (response != null) {
                // The model number is printed in hex, and every occurrence of B0 to B3 in that
                // text is rewritten, e.g. 1B05 becomes 1BU5.
                targetModelTextBox.Text = response.Value.Data.ToString("X").Replace("B0", "BU").Replace("B1", "BR").Replace("B2", "BM").Replace("B3", "BH");
            }

            _builtinApiAccessor.GetInterfaceVersion(Node.CommonApi, Node.CommonApi, 0x20);
            response = WaitForSingleApiResponse(BuiltinSingleApiId.GET_INTERFACE_VERSION).Result;
            if (response != null) {
                projectVersionTextBox.Text = response.Value.Data.ToString("X");
            }

            // Four 32-bit replies, fetched with selectors 0x70, 0x60, 0x50 and 0x40 in that order,
            // are each turned into four characters and joined, giving up to 16 characters. A
            // missing reply just drops its four characters.
            var userText = new StringBuilder();
            _builtinApiAccessor.GetInterfaceVersion(Node.CommonApi, Node.CommonApi, 0x70);
            response = WaitForSingleApiResponse(BuiltinSingleApiId.GET_INTERFACE_VERSION).Result;
            if (response != null)
            {
                string temp = this.RetrieveUserText(response.Value.Data);
                userText.Append(temp);
            }

            _builtinApiAccessor.GetInterfaceVersion(Node.CommonApi, Node.CommonApi, 0x60);
            response = WaitForSingleApiResponse(BuiltinSingleApiId.GET_INTERFACE_VERSION).Result;
            if (response != null)
            {
                string temp = this.RetrieveUserText(response.Value.Data);
                userText.Append(temp);
            }

            _builtinApiAccessor.GetInterfaceVersion(Node.CommonApi, Node.CommonApi, 0x50);
            response = WaitForSingleApiResponse(BuiltinSingleApiId.GET_INTERFACE_VERSION).Result;
            if (response != null)
            {
                string temp = this.RetrieveUserText(response.Value.Data);
                userText.Append(temp);
            }

            _builtinApiAccessor.GetInterfaceVersion(Node.CommonApi, Node.CommonApi, 0x40);
            response = WaitForSingleApiResponse(BuiltinSingleApiId.GET_INTERFACE_VERSION).Result;
            if (response != null)
            {
                string temp = this.RetrieveUserText(response.Value.Data);
                userText.Append(temp);
            }

            userTextTextBox.Text = userText.ToString();
        }

        /// <summary>
        /// Walks the keys in sorted order and picks the first one whose table value is at least
        /// clockValue. If every value is smaller, it uses the last index. For the Pro table, a
        /// reading of 30 selects the first sorted key mapped to 49 or another value of at least 30.
        /// A reading above 2499 falls to the last index.
        /// </summary>
        int GetCorrespondingClockIndex(Dictionary<DebugIfClockSpeed, uint> debugClockSpeedTable, uint clockValue)
        {
            var speeds = debugClockSpeedTable.Keys.OrderBy(key => key);
            int index = speeds.Count() - 1;
            for (int icnt = 0; icnt < speeds.Count(); icnt++) {
                var speed = speeds.ElementAt(icnt);
                uint speedClock = _debugClockSpeedTable[speed];
                if (clockValue <= speedClock) {
                    index = icnt;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Shared by both clock combos. It turns the selected index into the table value at that
        /// position in sorted key order, or returns -1 when the sender is not a ComboBox or the
        /// index is past the table's end.
        /// </summary>
        int DebugClock_IndexChanged(object sender, System.EventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            if (cb == null) {
                return -1;
            }
            int selectedIndex = cb.SelectedIndex;
            if (_debugClockSpeedTable.Keys.Count() <= selectedIndex) {
                return -1;
            }
            var speeds = _debugClockSpeedTable.Keys.OrderBy(key => key);
            return (int)_debugClockSpeedTable[speeds.ElementAt(selectedIndex)];
        }

        /// <summary>
        /// Sends the chosen divider value to the adapter without waiting for any reply.
        /// </summary>
        void DebugClockRatioComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            int ratio = DebugClock_IndexChanged(sender, e);
            if (ratio < 0) {
                return;
            }
            _builtinApiAccessor.SetClockDivisionRatio(Node.CommonApi, (uint)ratio);
        }

        /// <summary>
        /// Sends the chosen wait value to the USB adapter without waiting for any reply.
        /// </summary>
        void DebugClockWaitComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            int waitParam = DebugClock_IndexChanged(sender, e);
            if (waitParam < 0) {
                return;
            }
            _builtinApiAccessor.SetDebugIfWaitParameter(Node.CommonApi, Node.CommonApi, (uint)waitParam);
        }

        /// <summary>
        /// Takes the low 32 bits of data, most significant byte first, and decodes them as UTF-8.
        /// For example, 0x41424344 gives "ABCD". Zero bytes become NUL characters in the result.
        /// </summary>
        string RetrieveUserText(ulong data)
        {
            byte[] txts = new byte[4];
            for (int icnt = 0; icnt < 4; icnt++)
            {
                txts[icnt] = (byte)((data >> ((3 - icnt) * 8)) & 0xff);
            }
            return Encoding.UTF8.GetString(txts);
        }

        /// <summary>
        /// Builds the USB adapter's clock table, then reads the board word and shows the board,
        /// firmware type and firmware version as decimals. It chooses the initial clock by firmware
        /// version and only then attaches the change handler. Without a board reply, the combo
        /// stays empty and unhooked.
        /// </summary>
        void ReadUsbDebugInterfaceBoardInformation()
        {
            _debugClockSpeedTable.Clear();
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_1]        = 1;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_1_5]      = 2;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_2]        = 4;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_5]        = 10;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_10]       = 21;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_20]       = 42;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_50]       = 106;
            _debugClockSpeedTable[DebugIfClockSpeed.CLOCK_100]      = 213;

            _builtinApiAccessor.ReadBoardInformation(Node.CommonApi, Node.CommonApi);
            // + byte 0 .. board ID
            // + byte 1 .. firmware ID
            // + byte 2 .. firmware version (upper)
            // + byte 3 .. firmware version (lower)
            var response = WaitForSingleApiResponse(BuiltinSingleApiId.READ_DEBUG_BOARD_INFO).Result;
            if (response != null) {
                // Example: Data 0x00050302 gives board 2, firmware type 3 and firmware version 5.
                var boardid      = (byte)(response.Value.Data >> 0 & 0xff);
                var fwid         = (byte)(response.Value.Data >> 8 & 0xff);
                var fwversion    = (UInt16)(response.Value.Data >> 16 & 0xffff);

                boardTypeTextBox.Text = boardid.ToString();
                firmwareTypeTextBox.Text = fwid.ToString();
                firmwareVersionTextBox.Text = fwversion.ToString();

                var speeds = _debugClockSpeedTable.Keys.OrderBy(key => key);
                // Only 1_5 is rewritten here, so the text is 1, 1.5, 2, 5 and so on. Until another
                // case below changes it, the last sorted entry is selected.
                debugClockWaitComboBox.Items.AddRange(speeds.Select(key => key.ToString().Replace("CLOCK_", "").Replace("1_5", "1.5")).ToArray());

                debugClockWaitComboBox.SelectedIndex = speeds.Count() - 1;

                // Versions 0 to 2 get a warning and keep the last entry. Versions above 4 read the
                // current wait value back from the board. Versions 3 and 4 select index 1, the
                // value stored for CLOCK_1.
                if (fwversion <= 2) {
                    MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true
                    }, "matiseye-adatper firmare version is too old!\n Please update.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (4 < fwversion) {
                    _builtinApiAccessor.GetDebugIfWaitParameter(Node.CommonApi, Node.CommonApi);
                    response = WaitForSingleApiResponse(BuiltinSingleApiId.READ_DEBUG_BOARD_WAIT).Result;
                    if (response != null) {
                        debugClockWaitComboBox.SelectedIndex = GetCorrespondingClockIndex(_debugClockSpeedTable, (uint)response.Value.Data);
                    }
                }
                else {
                    debugClockWaitComboBox.SelectedIndex = (int)_debugClockSpeedTable[DebugIfClockSpeed.CLOCK_1];
                }
                debugClockWaitComboBox.SelectedIndexChanged += new System.EventHandler(this.DebugClockWaitComboBox_SelectedIndexChanged);
            }


        }

        public void OnSamplingDataReceived(List<SamplingData> samplingDataList, ref double receivedTime)
        {
        }
        /// <summary>
        /// Raised for every single-API reply. Only replies addressed to the CommonApi node are
        /// kept. The upper 16 bits of ParameterId are the API id used as the table key, and the
        /// lower 16 bits stay in the stored reply; VerifyButton_Click reads them as a status.
        /// </summary>
        public void OnSingleApiResponseReceived(ref ResponseData responseData, ref double receivedTime)
        {
            if (((uint)responseData.Receivers & (uint)Node.CommonApi) != 0)
            {
                BuiltinSingleApiId apiId = (BuiltinSingleApiId)(int)(responseData.ParameterId >> 16);
                _singleResponseTable[apiId] = responseData;

                // Logging waits for both the flag and a successful initialization, so the initial
                // burst of queries is never echoed.
                if (ShowLog && _isInitializeDone) {
                    Console.WriteLine("Response -> " + CreateResponseDataString(responseData));
                }
            }
        }

        string CreateResponseDataString(ResponseData responseData)
        {
            return $"{responseData.Data},{responseData.Data2}";
        }

        /// <summary>
        /// Raw arguments arrive as text: index 0 is the API type, index 1 the API id, and the rest
        /// are parameters. Only single-API calls are logged.
        /// </summary>
        public void OnSingleApiCalled(List<string> apiArgs)
        {
            // Log out single api calling request.
            if (ShowLog && _isInitializeDone) {
                var apiType = System.Convert.ToInt32(apiArgs[0]);
                var apiId = System.Convert.ToInt32(apiArgs[1]);
                if (apiType != (int)ApiType.SINGLE_API) {
                    return;
                }
                var bapiId = (BuiltinSingleApiId)apiId;
                List<string> apiArgs2 = null;
                if (_stringArgPosition.ContainsKey(bapiId)) {
                    // For WRITE_HBPADDR (position 5), entries 2 to 4 are printed as they are.
                    // Every entry from 5 on is parsed as uint and unpacked back into one string,
                    // which becomes the last printed argument.
                    apiArgs2 = apiArgs.Skip(2).Take(_stringArgPosition[bapiId] - 2).ToList();
                    var str = NetworkByteOrderBitConverter.UInt32ToString(
                        apiArgs.Skip(_stringArgPosition[bapiId]).Select(arg => Convert.ToUInt32(arg)).ToArray());
                    apiArgs2.Add(str);
                }
                else {
                    apiArgs2 = apiArgs.Skip(2).ToList();
                }
                Console.WriteLine($"Call Api -> {bapiId},{string.Join(",", apiArgs2.ToArray())}");
            }
        }

        /// <summary>
        /// Raised by the client when it signals that initialization has finished. It closes the
        /// loading form opened by the long-running handlers.
        /// </summary>
        public void OnComInitComplete()
        {
            HideLoadingForm();
        }

        public void ReflectSettingsToUi(bool fullReflect)
        {
            
        }

        public void ShowParameterForm(System.Drawing.Icon icon)
        {

        }

        /// <summary>
        /// Lets a host embed this form as a child control, by clearing TopLevel and the border
        /// before returning it.
        /// </summary>
        public Control ToControl()
        {
            TopLevel = false;
            Visible = true;
            FormBorderStyle = FormBorderStyle.None;
            return this;

        }

        public void SetDataCom(IDataCommunication dataCom)
        {
            _builtinApiAccessor.SetDataCom(dataCom);
        }

        /// <summary>
        /// Polls the table once per Thread.Sleep(1) on a pool thread, so timeout counts polls. Each
        /// sleep lasts at least 1 ms, so the real wait is at least timeout ms and often longer. On
        /// success it returns and removes the stored reply; on timeout it returns null.
        /// </summary>
        public async Task<ResponseData?> WaitForSpecialApiResponse(BuiltinSpecialApiId apiId, uint timeout = 1000 /* ms */)
        {
            ResponseData? response = default(ResponseData);
            // The polling runs inside Task.Run with ConfigureAwait(false), so callers that block
            // on .Result from the UI thread do not wait on a continuation queued to that same
            // thread.
            await Task.Run(() =>
            {
                uint waitTime = 0;
                while (!_specialResponseTable.ContainsKey(apiId) && waitTime < timeout)
                {
                    Thread.Sleep(1);
                    waitTime ++;
                }
                if (waitTime < timeout)
                {
                    response = _specialResponseTable[apiId].Value;
                    _specialResponseTable.TryRemove(apiId, out _);
                }
                else
                {
                    response = default(ResponseData?);
                }
            }).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Same polling scheme as the special-API wait, over the single-API table. Callers pass
        /// 1000*1000 polls (at least about 16.7 minutes) for load, verify, dump and restore.
        /// </summary>
        public async Task<ResponseData?> WaitForSingleApiResponse(BuiltinSingleApiId apiId, uint timeout = 1000 /* ms */)
        {
            ResponseData? response = default(ResponseData);
            await Task.Run(() =>
            {
                uint waitTime = 0;
                while (!_singleResponseTable.ContainsKey(apiId) && waitTime < timeout)
                {
                    Thread.Sleep(1);
                    waitTime++;
                }
                if (waitTime < timeout)
                {
                    response = _singleResponseTable[apiId].Value;
                    _singleResponseTable.TryRemove(apiId, out _);
                }
                else
                {
                    response = default(ResponseData?);
                }
            }).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Keeps only replies addressed to CommonApi and files them by the upper 16 bits of
        /// ParameterId, as the single-API handler does.
        /// </summary>
        public void OnSpecialApiResponseReceived(ref ResponseData responseData, ref double receivedTime)
        {
            if (((uint)responseData.Receivers & (uint)Node.CommonApi) != 0)
            {
                BuiltinSpecialApiId apiId = (BuiltinSpecialApiId)(int)(responseData.ParameterId >> 16);
                _specialResponseTable[apiId] = responseData;
            }
        }

        /// <summary>
        /// Runs only when the user confirms a file. It shows the loading form, starts the load, and
        /// waits on the id the accessor returns. HideLoadingForm runs at the end whether the dialog
        /// was cancelled or the wait timed out.
        /// </summary>
        private void LoadProgramButton_Click(object sender, EventArgs e)
        {
            openBinFileDialog.DefaultExt = "*.bin";
            openBinFileDialog.Filter = "Matisse program file|*.bin";
            var result = openBinFileDialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                ShowLoadingForm();

                loadProgramTextBox.Text = openBinFileDialog.FileName;
                var apiId = _builtinApiAccessor.LoadProgramSram(Node.CommonApi, Node.CommonApi, openBinFileDialog.FileName);
                _builtinApiAccessor.QueryInitCompleted();

                var response = WaitForSingleApiResponse(apiId, 1000 * 1000).Result;
                if (response != null)
                {
                    MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true
                    }, "Load Finished", "Program Load", MessageBoxButtons.OK);
                }
            }
            HideLoadingForm();
        }

        private void VerifyButton_Click(object sender, EventArgs e)
        {
            openBinFileDialog.DefaultExt = "*.bin";
            openBinFileDialog.Filter = "Matisse program file|*.bin";
            var result = openBinFileDialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                ShowLoadingForm();

                verifyProgramTextBox.Text = openBinFileDialog.FileName;
                var apiId = _builtinApiAccessor.VerifyProgramSram(Node.CommonApi, Node.CommonApi, openBinFileDialog.FileName);
                _builtinApiAccessor.QueryInitCompleted();

                var response = WaitForSingleApiResponse(apiId, 1000 * 1000).Result;
                if (response != null) {
                    // A zero in the low 16 bits of ParameterId means the verify passed. Otherwise
                    // Data holds the address that was shown as failing, printed with at least four
                    // hex digits.
                    if ((response.Value.ParameterId & 0x0000ffff) == 0) {
                        MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true
                        }, "Verify Ok", "Program Verify", MessageBoxButtons.OK);
                    }
                    else {
                        MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true
                        }, $"Verify Failed at address 0x{response.Value.Data:X04}", "Program Verify", MessageBoxButtons.OK);
                    }
                }
            }
            HideLoadingForm();
        }

        private void RestButton_Click(object sender, EventArgs e)
        {
            _builtinApiAccessor.ResetMatisse(Node.CommonApi);
        }

        private void BreakButton_Click(object sender, EventArgs e)
        {
            _builtinApiAccessor.BreakMatisse(Node.CommonApi);
        }

        private void ContinueButton_Click(object sender, EventArgs e)
        {
            _builtinApiAccessor.ContinueMatisse(Node.CommonApi);
        }

        /// <summary>
        /// Data indexes the eight state names. A value of 8 or more leaves the box unchanged.
        /// </summary>
        private void StateReadButton_Click(object sender, EventArgs e)
        {
            _builtinApiAccessor.ReadCpuStatus(Node.CommonApi, Node.CommonApi);
            var response = WaitForSingleApiResponse(BuiltinSingleApiId.READ_INTSTATE).Result;
            if (response != null) {
                string[] cpuStates = { "IDLE","PRE_FETCH","FETCH","WAIT_EXBUS","WAIT_KEEP","RESERVED","HALT","BREAK" };
                if ((int)response.Value.Data < cpuStates.Count()) {
                    stateTextBox.Text = cpuStates[response.Value.Data];
                }
            }
        }

        /// <summary>
        /// The address is parsed as hex, so 0x0000 and 0000 are both accepted, and the combo text 1
        /// to 4 picks the read width. The reply is printed with two hex digits per byte.
        /// </summary>
        private void MemoryReadButton_Click(object sender, EventArgs e)
        {
            var address = System.Convert.ToUInt32(addressTextBox.Text, 16);
            var size = System.Convert.ToUInt32(dataSizeComboBox.SelectedItem.ToString());
            switch (size) {
                case 1:
                    _builtinApiAccessor.ReadMemory1Byte(Node.CommonApi, Node.CommonApi, address);
                    break;
                case 2:
                    _builtinApiAccessor.ReadMemory2Byte(Node.CommonApi, Node.CommonApi, address);
                    break;
                case 3:
                    _builtinApiAccessor.ReadMemory3Byte(Node.CommonApi, Node.CommonApi, address);
                    break;
                case 4:
                    _builtinApiAccessor.ReadMemory4Byte(Node.CommonApi, Node.CommonApi, address);
                    break;
                default:
                    break;
            }

            var response = WaitForSingleApiResponse(BuiltinSingleApiId.READ_MEMORY).Result;
            if (response != null) {
                // Builds a format string with a doubled brace escape. For size 3 this gives
                // 0x{0:X6}, so Data 0x1234 shows as 0x001234.
                var format = $"0x{{0:X{System.Convert.ToInt32(dataSizeComboBox.SelectedItem)*2}}}";
                dataTextBox.Text = string.Format(format, response.Value.Data);
            }
        }

        /// <summary>
        /// Masks the parsed value to the chosen width before sending, e.g. 0x1234 written as 1 byte
        /// sends 0x34. No reply is awaited.
        /// </summary>
        private void MemoryWriteButton_Click(object sender, EventArgs e)
        {
            var address = System.Convert.ToUInt32(addressTextBox.Text, 16);
            var size = System.Convert.ToUInt32(dataSizeComboBox.SelectedItem.ToString());
            var data = System.Convert.ToUInt32(dataTextBox.Text, 16);
            switch (size) {
                case 1:
                    data &= 0xFF;
                    _builtinApiAccessor.WriteMemory1Byte(Node.CommonApi, address, (byte)data);
                    break;
                case 2:
                    data &= 0xFFFF;
                    _builtinApiAccessor.WriteMemory2Byte(Node.CommonApi, address, (UInt16)data);
                    break;
                case 3:
                    data &= 0xFFFFFF;
                    _builtinApiAccessor.WriteMemory3Byte(Node.CommonApi, address, data);
                    break;
                case 4:
                    _builtinApiAccessor.WriteMemory4Byte(Node.CommonApi, address, data);
                    break;
                default:
                    break;
            }
        }

        private void NonBreakReadRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            var checkbox = sender as RadioButton;
            if (checkbox.Checked) {
                _builtinApiAccessor.SetMemoryAccessMode(Node.CommonApi, 0);
            }
        }

        private void BrakReadRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            var checkbox = sender as RadioButton;
            if (checkbox.Checked) {
                _builtinApiAccessor.SetMemoryAccessMode(Node.CommonApi, 1);
            }
        }

        private void HbpEnableReadButton_Click(object sender, EventArgs e)
        {
            _builtinApiAccessor.ReadHbpEnable(Node.CommonApi, Node.CommonApi);
            var response = WaitForSingleApiResponse(BuiltinSingleApiId.READ_HBPENABLE).Result;
            if (response != null) {
                hbpEnableReadTextBox.Text = response.Value.Data.ToString();
            }
        }

        private void HbpEnableWriteButton_Click(object sender, EventArgs e)
        {
            // Any nonzero hex value becomes 1, e.g. 0x10 enables, and only a zero value sends 0.
            uint value = System.Convert.ToUInt32(hbpEnableWriteTextBox.Text, 16) != 0 ? 1u : 0u;
            _builtinApiAccessor.WriteHbpEnalbe(Node.CommonApi, value);
        }

        private void HbpReadButton_Click(object sender, EventArgs e)
        {
            _builtinApiAccessor.ReadHbp(Node.CommonApi, Node.CommonApi);
            var response = WaitForSingleApiResponse(BuiltinSingleApiId.READ_HBPADDR).Result;
            if (response != null) {
                hbpReadTextBox.Text = $"0x{response.Value.Data:X04}";
            }
        }

        /// <summary>
        /// Parses the breakpoint address as hex and writes it without waiting for a reply.
        /// </summary>
        private void HbpWriteButton_Click(object sender, EventArgs e)
        {
            uint address = System.Convert.ToUInt32(hbpWriteTextBox.Text, 16);
            _builtinApiAccessor.WriteHbp(Node.CommonApi, address);
        }

        /// <summary>
        /// The register number is the combo index, so R0 to R15 map to 0 to 15. Only the low byte
        /// of the reply is shown.
        /// </summary>
        private void RegisterReadButton_Click(object sender, EventArgs e)
        {
            _builtinApiAccessor.ReadCpuRegister(Node.CommonApi, Node.CommonApi, (uint)registerNameComboBox.SelectedIndex);
            var response = WaitForSingleApiResponse(BuiltinSingleApiId.READ_REGISTER).Result;
            if (response != null) {
                byte data = (byte)(response.Value.Data & 0xff);
                registerReadTextBox.Text = $"0x{data:X02}";
            }
        }

        private void RegisterWriteButton_Click(object sender, EventArgs e)
        {
            _builtinApiAccessor.WriteCpuRegister(Node.CommonApi, (uint)registerNameComboBox.SelectedIndex, System.Convert.ToUInt32(registerWriteTextBox.Text, 16));
        }

        /// <summary>
        /// Parses the start and end addresses as hex, starts the dump into the chosen file, and
        /// waits up to 1000*1000 polls for the DUMP_MEMORY reply.
        /// </summary>
        private void DumpButton_Click(object sender, EventArgs e)
        {
            var result = dumpFileDialog.ShowDialog();
            if (result == DialogResult.OK) {
                ShowLoadingForm();
                _builtinApiAccessor.DumpMemory(Node.CommonApi, Node.CommonApi, System.Convert.ToUInt32(dumpStartAddressTextBox.Text, 16), System.Convert.ToUInt32(dumpEndAddressTextBox.Text, 16), dumpFileDialog.FileName);
                _builtinApiAccessor.QueryInitCompleted();

                var response = WaitForSingleApiResponse(BuiltinSingleApiId.DUMP_MEMORY, 1000 * 1000).Result;
                if (response != null) {
                    MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true
                    }, "Dump Finished", "Memory Dump", MessageBoxButtons.OK);
                }
            }
            HideLoadingForm();
        }

        /// <summary>
        /// Reuses the open dialog with a dump-file filter. It waits on the id returned by
        /// RestoreMemory, with the same long timeout as load and dump.
        /// </summary>
        private void restoreButton_Click(object sender, EventArgs e)
        {
            openBinFileDialog.DefaultExt = "*.bin";
            openBinFileDialog.Filter = "Memory dump file|*.bin";
            var result = openBinFileDialog.ShowDialog();
            if (result == DialogResult.OK) {
                ShowLoadingForm();
                var apiId = _builtinApiAccessor.RestoreMemory(Node.CommonApi, Node.CommonApi, System.Convert.ToUInt32(restoreStartAddressTextBox.Text, 16), System.Convert.ToUInt32(restoreEndAddressTextBox.Text, 16), openBinFileDialog.FileName);
                var response = WaitForSingleApiResponse(apiId, 1000 * 1000).Result;
                if (response != null) {
                    MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true
                    }, "Restore Finished", "Memory Restore", MessageBoxButtons.OK);
                }
            }
            HideLoadingForm();
        }

        /// <summary>
        /// Starts showing the loading form, then sleeps the calling thread for 100 ms before the
        /// caller goes on to its blocking wait.
        /// </summary>
        protected void ShowLoadingForm()
        {
            _loadingForm.ShowAsync(false);
            Thread.Sleep(100);
        }

        protected void HideLoadingForm()
        {
            _loadingForm.HideAsync();
        }

        /// <summary>
        /// Shown is where the first round of blocking device queries happens. The flag keeps that
        /// setup to a single run.
        /// </summary>
        private void MtCheckerForm_Shown(object sender, EventArgs e)
        {
            if (!_initialized) {
                Initialize();
                _initialized = true;
            }
        }

        /// <summary>
        /// Sends a single API call from text arguments. It returns "Data,Data2" on success, an
        /// error text when the reply is flagged as an error, or null when no reply arrives in time.
        /// Any exception thrown while encoding or sending, such as a decimal argument too large for
        /// uint, returns the generic error text.
        /// </summary>
        public string CallBuiltinSingleApi(BuiltinSingleApiId apiId, string[] apiArgs)
        {
            List<uint> args = new List<uint> {
                Convert.ToUInt32(ApiType.SINGLE_API),
                Convert.ToUInt32(apiId)
            };
            try
            {
                foreach (string apiArg in apiArgs)
                {
                    EncodeApiArg(apiArg, args);
                }

                _builtinApiAccessor.CallFunction(args.ToArray());

                uint msecTimeout = 100;
                // The raw list is type, id, then encoded arguments, so indices 3 and 4 are the
                // second and third arguments. When both equal CommonApi, the wait grows from 100
                // polls to 1000*1000.
                if (4 < args.Count() && args[3] == (uint)Node.CommonApi && args[4] == (uint)Node.CommonApi)
                {
                    msecTimeout = 1000 * 1000;
                }

                string result = null;
                ResponseData? response = this.WaitForSingleApiResponse(apiId, msecTimeout).Result;
                if (response != null)
                {
                    if (!response.Value.IsErrorData())
                    {
                        result = this.CreateResponseDataString(response.Value) ?? "";
                    }
                    else
                    {
                        result = "Error: Specified parameters for API(" + apiId.ToString() + ") are incorrect: "
                            + string.Join(",", apiArgs);
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return "Error: API parameters are incorrect: " + string.Join(", ", apiArgs);
            }
        }

        /// <summary>
        /// Each argument adds one or more 32-bit words. 0x-prefixed hex (any letter case) is parsed
        /// base 16, and plain digits are parsed base 10. Anything else, including a leading minus
        /// sign, is packed as a string and may add several words.
        /// </summary>
        protected void EncodeApiArg(string apiArg, List<uint> args)
        {
            Regex HEX_STR_REGEX = new Regex(@"^0x[a-f0-9]+$", RegexOptions.IgnoreCase);
            Regex NUMERIC_STR_REGEX = new Regex(@"^[0-9]+$");

            if (HEX_STR_REGEX.IsMatch(apiArg))
            {
                args.Add(System.Convert.ToUInt32(apiArg, 16));
            }
            else if (NUMERIC_STR_REGEX.IsMatch(apiArg))
            {
                args.Add(System.Convert.ToUInt32(apiArg, 10));
            }
            else
            {
                args.AddRange(NetworkByteOrderBitConverter.StringToUInt32(apiArg));
            }
        }
    }
}
