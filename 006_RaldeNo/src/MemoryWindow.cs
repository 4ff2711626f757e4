/*
 * Shows a live hex view of a debug target's memory in a grid with 16 byte columns per row, reading
 * over the debug port through CommandTransceiver and writing edited bytes back. Each tab has a
 * TabInfo (address text, start address, scroll row, selected cell) kept in a MemoryWindowSetting,
 * which is restored from a JSON file at construction and saved when the form closes.
 * UpdateMemoryView does the refreshing: the constructor, the auto-reload timer, the Reload button,
 * address entry, tab changes, resize end and settled scrolling all call it. It compares each value
 * it reads with _memoryCache and paints changed cells red. The constructor must restore settings
 * and build the grid before InitializeWindow applies tab state, because that state indexes grid
 * cells and sets the scroll row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RaldeNo
{
    public partial class MemoryWindow : Form
    {
        /// <summary>
        /// Win32 SendMessage, used only to send TCM_SETMINTABWIDTH to the native tab control once
        /// its handle exists.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);

        /// <summary>
        /// Null when no VS Code process was identified; cell edits then skip the F5 refresh.
        /// </summary>
        private Process _vsCodeProcess;
        private int _debugPortNum;
        private string _settingFilePath;
        private MemoryWindowSetting _setting;

        /// <summary>
        /// Bytes per grid row; the address math elsewhere also uses the literal 16, so both must
        /// stay in step.
        /// </summary>
        private readonly ushort _colCount = 0x10;
        /// <summary>
        /// Overwritten on every UpdateMemoryView with the number of rows that fit in the grid's
        /// height; GetNumReloadCells uses whatever value was last set here.
        /// </summary>
        private ushort _rowCount = 0x1000;

        /// <summary>
        /// Number of socket failures tolerated by UpdateMemoryView; the failure after this count
        /// ends the application.
        /// </summary>
        private readonly int MaxRetry = 3;
        /// <summary>
        /// Milliseconds of read timeout allowed per cell being read.
        /// </summary>
        private readonly int TimeoutCoef = 100;

        /// <summary>
        /// Text shown for bytes that have not been read yet.
        /// </summary>
        protected static readonly string UnknomnValue = "XX";

        /// <summary>
        /// False while the grid is being set up or a tab's state is being applied, so the Scroll
        /// handler does not record those programmatic scrolls.
        /// </summary>
        private bool _initializeDone;
        /// <summary>
        /// Set by the Scroll handler and cleared by scrollTimer_Tick once scrolling has settled.
        /// </summary>
        private bool _isScrolling;
        /// <summary>
        /// Scroll events seen since the last scrollTimer tick; a tick that finds zero treats
        /// scrolling as finished.
        /// </summary>
        private int _scrollCount;
        /// <summary>
        /// Counts socket failures in UpdateMemoryView since construction; nothing in this class
        /// resets it.
        /// </summary>
        private int _retryCount;

        /// <summary>
        /// Maps a byte address to the two-digit text last written to its cell; used to detect
        /// changed values and to restore a cell after a rejected edit.
        /// </summary>
        private Dictionary<uint, string> _memoryCache = new Dictionary<uint, string>();
        /// <summary>
        /// Cells currently highlighted red as changed values, from the last refresh that found a
        /// change or from the last successful edit.
        /// </summary>
        private List<DataGridViewCell> _updatedCells = new List<DataGridViewCell>();

        /// <summary>
        /// Win32 tab-control message that sets the minimum tab width in pixels.
        /// </summary>
        private const int TCM_SETMINTABWIDTH = 0x1331;

        /// <summary>
        /// Grid column indices: the address column is 0 and the first value column is 1, so byte
        /// column c is grid column c + 1.
        /// </summary>
        private enum Column
        {
            Addr = 0,
            Value
        }

        /// <summary>
        /// Per-tab view state serialized into the settings JSON.
        /// </summary>
        [DataContract]
        private class TabInfo
        {
            /// <summary>
            /// A fresh tab starts at address 0x0000 with no selected cell; -1 as the column means
            /// no selection is restored.
            /// </summary>
            public TabInfo() : this("0x0000", 0, -1, -1)
            {
            }

            public TabInfo(string addrString, uint startAddress, int selectedCellRow, int selectedCellCol)
            {
                this.AddressString = addrString;
                this.StartAddress = startAddress;
                this.SelectedCellRow = selectedCellRow;
                this.SelectedCellCol = selectedCellCol;
            }

            [DataMember]
            public string AddressString;

            [DataMember]
            public uint StartAddress
            {
                get;
                set;
            }

            /// <summary>
            /// First displayed grid row, recorded from the grid's Scroll event and applied again by
            /// ReflectTabInfo.
            /// </summary>
            [DataMember]
            public int ScrollIndex
            {
                get;
                set;
            }

            [DataMember]
            public int SelectedCellRow
            {
                get;
                set;
            }

            [DataMember]
            public int SelectedCellCol
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Window position, size, tabs and auto-reload flag, persisted as JSON with
        /// DataContractJsonSerializer.
        /// </summary>
        [DataContract]
        private class MemoryWindowSetting
        {
            public MemoryWindowSetting()
            {
                this.TabInfoList = new List<TabInfo>();
                // The serializer is built for this type; the field is not a DataMember, so it is
                // never written to the file.
                this._jsonSerializer = new DataContractJsonSerializer(this.GetType());
            }

            // シリアライズ/デシリアライズ対象の実データ
            [DataMember]
            public System.Drawing.Point Location
            {
                get;
                set;
            }

            [DataMember]
            public System.Drawing.Size Size
            {
                get;
                set;
            }

            [DataMember]
            public List<TabInfo> TabInfoList
            {
                get;
                set;
            }

            [DataMember]
            public int SelectedTabIndex
            {
                get;
                set;
            }

            [DataMember]
            public bool AutoReload
            {
                get;
                set;
            }

            // シリアライズ/デシリアライズしないデータ
            [IgnoreDataMember]
            private DataContractJsonSerializer _jsonSerializer;

            /// <summary>
            /// Serializes this object as indented UTF-8 JSON into memory, then writes that text
            /// into the file, which StreamWriter creates or overwrites.
            /// </summary>
            public void SaveSettings(string settingFilePath)
            {
                // The debugger passes "" when no setting file is given.
                if (!string.IsNullOrEmpty(settingFilePath))
                {
                    using (var ms = new MemoryStream())
                    {
                        using (var sw = new StreamWriter(settingFilePath))
                        {
                            // The arguments ask for indented output with a single space as the
                            // indent.
                            using (var writer = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, true, true, " "))
                            {
                                this._jsonSerializer.WriteObject(writer, this);
                                writer.Flush();
                                string writeContent = Encoding.UTF8.GetString(ms.ToArray());
                                sw.Write(writeContent);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Falls back to SetDefault for a null path, a path that File.Exists reports as missing
            /// (an empty string among them), or any failure while reading the JSON.
            /// </summary>
            public void RestoreSettings(string settingFilePath)
            {
                if (settingFilePath == null)
                {
                    this.SetDefault();
                    return;
                }

                if (!File.Exists(settingFilePath))
                {
                    this.SetDefault();
                    return;
                }

                using (var sr = new StreamReader(settingFilePath))
                {
                    using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(sr.ReadToEnd())))
                    {
                        try
                        {
                            // If the content does not deserialize as MemoryWindowSetting the cast
                            // yields null, Load then throws on it, and the catch below applies the
                            // defaults.
                            var fromFile = this._jsonSerializer.ReadObject(ms) as MemoryWindowSetting;
                            this.Load(fromFile);
                        }
                        catch (Exception)
                        {
                            this.SetDefault();
                        }
                    }
                }
            }

            /// <summary>
            /// Copies only the data members; the object read from the file serves as a data source
            /// and nothing else.
            /// </summary>
            private void Load(MemoryWindowSetting other)
            {
                this.Location = other.Location;
                this.Size = other.Size;
                this.TabInfoList = other.TabInfoList;
                this.SelectedTabIndex = other.SelectedTabIndex;
                this.AutoReload = other.AutoReload;
            }

            // デフォルト値
            public void SetDefault()
            {
                this.Location = new System.Drawing.Point(0, 0);
                this.Size = new System.Drawing.Size(460, 300);
                this.TabInfoList = new List<TabInfo>();
                this.TabInfoList.Add(new TabInfo());
                this.SelectedTabIndex = 0;
                this.AutoReload = true;
            }

            /// <summary>
            /// SelectedTabIndex must be a valid index into TabInfoList, or the list indexer throws.
            /// </summary>
            public TabInfo GetSelectedTabInfo()
            {
                return this.TabInfoList[this.SelectedTabIndex];
            }
        }

        /// <summary>
        /// processId 0 means search for the VS Code host process; a nonzero id is used only if
        /// ProcessFinder recognizes it as VS Code. Construction fails with ApplicationException if
        /// the debugger process is not found.
        /// </summary>
        public MemoryWindow(int processId, int portNum, string settingFilePath)
        {
            if (processId == 0)
            {
                this._vsCodeProcess = ProcessFinder.FindProcess(ProcessFinder.VSCodeProcessName, ProcessFinder.VSCodeHostProcessArgs);
            }
            else if (ProcessFinder.IsVsCodePid(processId))
            {
                this._vsCodeProcess = Process.GetProcessById(processId);
            }
            else
            {
                this._vsCodeProcess = null;
            }

            var sylatiaProcess = ProcessFinder.FindProcess(ProcessFinder.SylatiaProcessName, null);
            if (sylatiaProcess == null)
            {
                throw new ApplicationException("Debugger is not running or is already exited.");
            }

            this._debugPortNum = portNum;
            this._settingFilePath = settingFilePath;
            // Settings are restored before the controls are built because InitializeWindow and the
            // first UpdateMemoryView read the selected TabInfo.
            this._setting = new MemoryWindowSetting();
            this._setting.RestoreSettings(this._settingFilePath);
            this._initializeDone = false;

            // InitializeMemoryGrid must run before InitializeWindow, since ReflectTabInfo selects
            // grid cells and sets the first displayed row.
            InitializeComponent();
            InitializeMemoryGrid();
            InitializeWindow();
            UpdateMemoryView();
            InitializeTimer();
            this._initializeDone = true;
        }

        /// <summary>
        /// Keeps the saved top-left corner only if it lies inside the working area of some screen,
        /// bounds included; otherwise the form goes to (0, 0). For example, a saved Left of 3000 on
        /// a single 1920-pixel-wide screen falls back to the origin.
        /// </summary>
        private void SetFormPosition(int top ,int left)
        {
            Screen[] screenInfo = Screen.AllScreens;
            foreach (var s in screenInfo)
            {
                if (s.WorkingArea.X <= left && left <= s.WorkingArea.X + s.WorkingArea.Width)
                {
                    if (s.WorkingArea.Y <= top && top <= s.WorkingArea.Y + s.WorkingArea.Height)
                    {
                        this.Top = top;
                        this.Left = left;
                        return;
                    }
                }
            }

            this.Top = 0;
            this.Left = 0;
        }
        /// <summary>
        /// Applies the restored settings: auto reload, window bounds, one tab per saved TabInfo
        /// plus a trailing blank tab, the selected tab's state, and owner drawing of the tabs.
        /// </summary>
        private void InitializeWindow()
        {
            this.autoReloadCheckBox.Checked = this._setting.AutoReload;
            // Manual reload is offered only while auto reload is off;
            // autoReloadCheckBox_CheckedChanged keeps this in step afterwards.
            this.reloadButton.Enabled = !this.autoReloadCheckBox.Checked;

            // A saved height under 100 is treated as a minimized window, so the position and size
            // set in InitializeMemoryGrid and the designer are kept instead.
            if (!this.IsMinimized(this._setting.Size))
            {
                this.SetFormPosition(this._setting.Location.Y, this._setting.Location.X);
                this.Size = this._setting.Size;
            }

            for (int i = 0; i < this._setting.TabInfoList.Count; ++i)
            {
                this.memoryTabControl.TabPages.Add($"Memory{i + 1}");
            }

            // The blank last tab acts as the add button: tabControl_DrawItem draws it as an image,
            // tabControl_Selecting blocks selecting it, and tabControl_MouseDown adds a tab when
            // it is clicked.
            this.memoryTabControl.TabPages.Add("");
            this.memoryTabControl.SelectedIndex = this._setting.SelectedTabIndex;

            TabInfo tabInfo = this._setting.GetSelectedTabInfo();
            this.ReflectTabInfo(tabInfo);

            // Owner drawing is switched on here, and tabControl_DrawItem paints each tab's text
            // together with its add or close image.
            this.memoryTabControl.Padding = new Point(12, 4);
            this.memoryTabControl.DrawMode = TabDrawMode.OwnerDrawFixed;
            this.memoryTabControl.DrawItem += new DrawItemEventHandler(this.tabControl_DrawItem);
            this.memoryTabControl.MouseDown += new MouseEventHandler(this.tabControl_MouseDown);
            this.memoryTabControl.Selecting += new TabControlCancelEventHandler(this.tabControl_Selecting);
            this.memoryTabControl.HandleCreated += new EventHandler(this.tabControl_HandleCreated);
        }

        /// <summary>
        /// Used only to decide whether saved bounds are worth restoring.
        /// </summary>
        private bool IsMinimized(Size formSize)
        {
            return formSize.Height < 100;
        }

        /// <summary>
        /// Puts a tab's address text, selected cell and scroll row back on screen without
        /// triggering a memory read.
        /// </summary>
        private void ReflectTabInfo(TabInfo tabInfo)
        {
            this._initializeDone = false;
            this.addressTextBox.Text = tabInfo.AddressString;
            // A negative column means the tab has no saved selection.
            if (0 <= tabInfo.SelectedCellCol)
            {
                this.memoryDataGridView[tabInfo.SelectedCellCol, tabInfo.SelectedCellRow].Selected = true;
            }
            this.memoryDataGridView.FirstDisplayedScrollingRowIndex = tabInfo.ScrollIndex;

            this._initializeDone = true;
        }

        /// <summary>
        /// Builds the full grid once: an address column and 16 value columns sized from measured
        /// text, then 0x20000 &gt;&gt; 4 = 8192 rows covering addresses 0x00000 to 0x1FFFF, all
        /// showing "XX".
        /// </summary>
        private void InitializeMemoryGrid()
        {
            var font = new Font("MS UI Gothic", 9);
            float displayMag = Util.GetDisplayMagnification();
            // Measured widths are scaled by 1.3 times the display magnification, and the window
            // width adds a margin of 50 scaled pixels.
            float mag = 1.3f * displayMag;
            using (var grp = memoryDataGridView.CreateGraphics())
            {
                var lineHeight = font.GetHeight();
                memoryDataGridView.DefaultCellStyle.Font = font;
                memoryDataGridView.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

                float headerAddrWidth = grp.MeasureString("0xFFFF", font).Width * mag;
                float cellWidth = grp.MeasureString("FF", font).Width * mag;
                float gridWidth = headerAddrWidth + cellWidth * 16;
                this.Width = (int)(gridWidth + 50 * displayMag);

                // グリッド設定を変更する
                memoryDataGridView.ColumnHeadersVisible = true;
                memoryDataGridView.RowHeadersVisible = false;
                memoryDataGridView.AllowUserToAddRows = false;
                memoryDataGridView.AllowUserToDeleteRows = false;
                memoryDataGridView.AllowUserToOrderColumns = false;
                memoryDataGridView.AllowUserToResizeRows = false;
                // Cells enter edit mode only on F2, and with MultiSelect off SelectedCells holds
                // at most one cell.
                memoryDataGridView.EditMode = DataGridViewEditMode.EditOnF2;
                memoryDataGridView.MultiSelect = false;

                // Column1にアドレス用テキストボックスを挿入する
                var addressColumn = new DataGridViewTextBoxColumn();
                addressColumn.HeaderText = "Address";
                addressColumn.ReadOnly = true;
                addressColumn.Width = Convert.ToInt32(headerAddrWidth);
                addressColumn.Resizable = DataGridViewTriState.False;
                addressColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
                memoryDataGridView.Columns.Add(addressColumn);

                // Column2以降に値表示用列を挿入する
                for (int i = 0; i < _colCount; i++)
                {
                    var valueColumn = new DataGridViewTextBoxColumn();
                    valueColumn.HeaderText = string.Format("{0:X2}", i);
                    valueColumn.Width = Convert.ToInt32(cellWidth);
                    valueColumn.Resizable = DataGridViewTriState.False;
                    valueColumn.DefaultCellStyle.BackColor = Color.Silver;
                    valueColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    valueColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
                    memoryDataGridView.Columns.Add(valueColumn);
                }

                var rowCount = 0x20000 >> 4;
                this.memoryDataGridView.CellEndEdit += this.OnCellEndEdit;
                this.memoryDataGridView.CellEnter += this.OnCellEnter;
                for (int row = 0; row < rowCount; row++)
                {
                    int r = row;
                    memoryDataGridView.Rows.Add();
                    DataGridViewRow dgRow = memoryDataGridView.Rows[r];

                    // Row n shows address n * 16; addresses from 0x10000 up print with five
                    // digits.
                    dgRow.Cells[(int)Column.Addr].Value = String.Format("0x{0:X4}", row << 4);

                    for (int col = 0; col < 16; col++)
                    {
                        var cell = dgRow.Cells[(int)Column.Value + col] as DataGridViewTextBoxCell;
                        cell.Value = UnknomnValue;
                        // Each value cell's Tag holds its absolute address: row 3, byte column 5
                        // gets (3 << 4) + 5 = 0x35. The edit handler relies on this.
                        cell.Tag = (uint)((row << 4) + col);
                    }
                }
            }
        }

        /// <summary>
        /// Writes an edited byte to the target. The text must be one or two hex digits and the
        /// address must already be in _memoryCache; a bad length, a non-hex string or an overflow
        /// puts the cached text back.
        /// </summary>
        private void OnCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if ((int)Column.Value <= e.ColumnIndex)
            {
                var cell = (sender as DataGridView)[e.ColumnIndex, e.RowIndex];
                uint address = (uint)cell.Tag;
                var strValue = cell.Value as string;
                if (strValue == null || strValue.Length == 0 || strValue.Length > 2)
                {
                    // 入力文字列長が不正
                    cell.Value = this._memoryCache[address];
                    return;
                }

                string str = strValue.ToUpper();
                // Only addresses that an earlier refresh has cached can be written.
                if (_memoryCache.ContainsKey(address))
                {
                    cell.Value = str;

                    try
                    {
                        // Parsed as hex, so "7f" becomes 0x7F; text such as "G1" raises
                        // FormatException and the cached text is restored.
                        byte value = byte.Parse(str, System.Globalization.NumberStyles.HexNumber);
                        CommandTransceiver.SetMemory(this._debugPortNum, address, value);
                        // The edited cell becomes the only red highlight: the earlier highlights
                        // are turned black and the list is reset to this cell.
                        cell.Style.ForeColor = Color.Red;

                        foreach (var item in this._updatedCells)
                        {
                            item.Style.ForeColor = Color.Black;
                        }

                        this._updatedCells.Clear();
                        this._updatedCells.Add(cell);

                        // テーブルセル数pingのLocal読み出し相当のタイムアウト秒数[ms]を設定
                        int timeoutValue = this.GetNumReloadCells() * this.TimeoutCoef;
                        // Reads the byte back so the cell shows the target's actual value.
                        // _memoryCache still holds the old text, so the next refresh that reads
                        // this address counts it as changed.
                        value = (byte)CommandTransceiver.GetMemory(this._debugPortNum, address, 1, timeoutValue)[0];
                        cell.Value = String.Format("{0:X2}", value);

                        // If the debugger reports true from InvalidateNextContinue, RefleshVSCode
                        // sends F5 to VS Code; the code then waits 100 ms and brings this window
                        // back to the front.
                        if (this._vsCodeProcess != null)
                        {
                            this.RefleshVSCode(this._vsCodeProcess.Id);
                        }

                        Thread.Sleep(100);
                        KeyEventSender.BringMyselfToFront(this.Handle);
                    }
                    catch (System.Net.Sockets.SocketException ex)
                    {
                        this.ExitApplication($"Memory read back failed.\nDetail: {ex.Message}");
                    }
                    catch (System.FormatException)
                    {
                        // Non-hex input: show the cached value again.
                        cell.Value = _memoryCache[address];
                    }
                    catch (System.OverflowException)
                    {
                        cell.Value = _memoryCache[address];
                    }
                    catch (Exception)
                    {
                        // ignore
                    }
                }
            }
        }

        private void OnCellEnter(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                if ((int)Column.Value <= e.ColumnIndex)
                {
                    var cell = (sender as DataGridView)[e.ColumnIndex, e.RowIndex];
                    var address = (uint)cell.Tag;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Auto reload polls once per second only while the check box is on, while the scroll timer
        /// always runs every 100 ms to detect when scrolling has settled.
        /// </summary>
        private void InitializeTimer()
        {
            this.updateTimer.Interval = 1000;
            if (this.autoReloadCheckBox.Checked)
            {
                this.updateTimer.Start();
            }

            this.scrollTimer.Interval = 100;
            this.scrollTimer.Start();
        }

        /// <summary>
        /// Sends F5 to the VS Code process only when CommandTransceiver.InvalidateNextContinue
        /// reports true.
        /// </summary>
        private void RefleshVSCode(int pidOfVSCode)
        {
            if (CommandTransceiver.InvalidateNextContinue(this._debugPortNum))
            {
                KeyEventSender.SendKeyEvent(pidOfVSCode, "{F5}");
            }
        }

        /// <summary>
        /// The start-address and address-text accessors below all act on the currently selected
        /// tab's TabInfo.
        /// </summary>
        private uint GetCurrentStartAddress()
        {
            return this._setting.GetSelectedTabInfo().StartAddress;
        }

        private void SetCurrentStartAddress(uint address)
        {
            this._setting.GetSelectedTabInfo().StartAddress = address;
        }

        private string GetCurrentAddressString()
        {
            return this._setting.GetSelectedTabInfo().AddressString;
        }

        private void SetCurrentAddressString(string address)
        {
            this._setting.GetSelectedTabInfo().AddressString = address;
        }

        /// <summary>
        /// Reads one screenful of memory starting at the row that holds the current start address,
        /// and writes it into the grid rows that are on screen. selectCell scrolls to and selects
        /// the start address; forceUpdate reads even when auto reload is off. Without a read, cells
        /// show cached text or "XX".
        /// </summary>
        private async void UpdateMemoryView(bool selectCell = false, bool forceUpdate = false)
        {
            this.memoryDataGridView.SuspendLayout();
            // For start address 0x0123 this gives row 0x12 = 18 and byte column 3.
            int rowPosition = (int)this.GetCurrentStartAddress() / 16;
            int colPosition = (int)this.GetCurrentStartAddress() % 16;
            // Rows that fit in the grid at 21 pixels each, plus one: a 209-pixel grid gives (209 -
            // 21) / 21 + 1 = 9 rows, i.e. 144 bytes to read.
            this._rowCount = (ushort)((this.memoryDataGridView.Height - 21) / 21 + 1);

            // 手書きデバッガのメモリ表示下限の調整
            var colOffset = colPosition; // colPosition起点で_colCount x _rowCountおきに区切る
            var rowOffset = 0;
            // Near the end of the grid the read window is moved up so it ends on the last row.
            // With 8192 rows, rowPosition 8190 and 9 rows on screen: rowOffset = 8190 - 8192 + 9 =
            // 7, and the read starts 7 rows earlier at row 8183.
            if (this.memoryDataGridView.RowCount < rowPosition + this._rowCount)
            {
                rowOffset = rowPosition - this.memoryDataGridView.RowCount + this._rowCount;
                colOffset += rowOffset * this._colCount; // RowCT以降はColposを1スタートで_CCT増分絶対アドレスが進む
            }
            
            // startAddress is always the start of a row: 0x0123 - 3 = 0x0120 in the plain case.
            var startAddress = (uint)(this.GetCurrentStartAddress() - colOffset);
            var memoryValueUpdated = false;
            // Non-short-circuit OR; both operands are plain bools, so the result is the same as
            // with ||.
            var needMemoryRead = this.autoReloadCheckBox.Checked | forceUpdate;
            
            try
            {
                ushort[] value = null;
                if (needMemoryRead)
                {
                    // テーブルセル数pingのLocal読み出し相当のタイムアウト秒数[ms]を設定
                    int timeoutValue = this.GetNumReloadCells() * this.TimeoutCoef;
                    // The grid is filled below, so the rest of this method resumes on the UI thread.
                    value = await CommandTransceiver.GetMemoryAsync(this._debugPortNum, startAddress, (ushort)(this._rowCount * this._colCount), timeoutValue);
                    // A short read leaves the grid untouched for this refresh.
                    if (value.Count<ushort>() != this._rowCount * this._colCount)
                    {
                        // 指定データ数に満たない場合はUIの更新を行わない．
                        this.memoryDataGridView.ResumeLayout();
                        return;
                    }
                }

                for (int row = 0; row < this._rowCount; row++)
                {
                    for (int col = 0; col < this._colCount; col++)
                    {
                        // Addresses step by 16 per row, matching the Tag values set in
                        // InitializeMemoryGrid.
                        uint address = (uint)(startAddress + (row * 16) + col);
                        ushort memValue = 0;
                        if (needMemoryRead)
                        {
                            memValue = value[(row * 16) + col];
                        }

                        // Column, Rowインデックスは０始まり
                        int thisColPosition = col + 1; // Addrの１列分オフセットを追加する
                        // Grid row for this byte; in the near-end case above, row 8 maps to 8 +
                        // 8190 - 7 = 8191, the last grid row.
                        int thisRowPosition = row + rowPosition - rowOffset;
                        // Skips bytes that would fall outside the grid.
                        if (thisColPosition < memoryDataGridView.ColumnCount && thisRowPosition < memoryDataGridView.RowCount)
                        {
                            string strValue = null;
                            if (needMemoryRead)
                            {
                                strValue = string.Format("{0:X2}", memValue);
                            }
                            else if (this._memoryCache.ContainsKey(address))
                            {
                                strValue = this._memoryCache[address];
                            }
                            else
                            {
                                strValue = UnknomnValue;
                            }

                            var cell = this.memoryDataGridView[thisColPosition, thisRowPosition];
                            // The first time an address is seen, its value is cached and shown
                            // without a highlight, so the initial fill is not marked as a change.
                            if (!this._memoryCache.ContainsKey(address))
                            {
                                this._memoryCache[address] = strValue;
                                cell.Value = strValue;
                            }
                            else if (this._memoryCache[address] != strValue)
                            {
                                // The first change found in a refresh clears the previous
                                // highlight list, so only this refresh's changes are collected.
                                cell.Value = strValue;
                                if (!memoryValueUpdated)
                                {
                                    memoryValueUpdated = true;
                                    this._updatedCells.Clear();
                                }

                                this._updatedCells.Add(cell);
                                this._memoryCache[address] = strValue;
                            }
                            else
                            {
                                // Unchanged cells turn black. Cells still in _updatedCells are
                                // painted red again by the loop below, so the last changes stay
                                // highlighted until a later refresh finds a new change.
                                cell.Style.ForeColor = Color.Black;
                            }
                        }
                    }
                }

                foreach (var cell in this._updatedCells)
                {
                    cell.Style.ForeColor = Color.Red;
                }

                // Scrolls to the start address's row and selects its cell, shifting by one column
                // to skip the address column.
                if (selectCell)
                {
                    memoryDataGridView.FirstDisplayedScrollingRowIndex = rowPosition;
                    memoryDataGridView[colPosition + 1, rowPosition].Selected = true;
                    // Mono's grid does not scroll to FirstDisplayedScrollingRowIndex, only to the
                    // current cell.
                    memoryDataGridView.CurrentCell = memoryDataGridView[colPosition + 1, rowPosition];
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Failures below the limit are dropped and the next refresh tries again; once more
                // than MaxRetry have happened, ExitApplication ends the program.
                this._retryCount++;
                if (this.MaxRetry < this._retryCount)
                {
                    this.ExitApplication($"Memory reload failed.\nDetail: {ex.Message}");
                }
            }

            this.memoryDataGridView.ResumeLayout();
        }

        /// <summary>
        /// TopMost is cleared so the error box is not hidden behind this window, and the timer is
        /// stopped before the box appears. The final throw unwinds whichever handler called this,
        /// so it must only be called where ending that handler is acceptable.
        /// </summary>
        private void ExitApplication(string exitMesssage)
        {
            this.TopMost = false;
            this.updateTimer.Stop();
            MessageBox.Show(exitMesssage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Application.Exit();

            // 表示更新関数中での終了処理となるため，これ以降の処理は実施しない．
            throw new Exception();
        }

        /// <summary>
        /// On Enter, parses the text as a hex address or resolves it as a variable name, stores it
        /// in the current tab and refreshes with the cell selected. Any failure puts the tab's
        /// previous address text back.
        /// </summary>
        private void addressTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            var txt = sender as TextBox;
            if (txt == null)
            {
                return;
            }

            if (e.KeyCode != Keys.Return)
            {
                return;
            }

            try
            {
                var address = txt.Text;
                // Only a lowercase "0x" prefix is taken as hex; any other text goes to the
                // debugger as a variable name, and a negative result is treated as not found.
                if (!address.StartsWith("0x"))
                {
                    int hexAddr = CommandTransceiver.GetVariableAddress(this._debugPortNum, address);
                    if (0 <= hexAddr)
                    {
                        address = string.Format("0x{0:x4}", hexAddr);
                        this.addressTextBox.Text = address;
                    }
                    else
                    {
                        this.addressTextBox.Text = this.GetCurrentAddressString();
                        this.addressTextBox.SelectAll();
                        return;
                    }
                }
                else
                {
                    // Normalizes hex input to lowercase with at least four digits: "0x1A" becomes
                    // "0x001a". Text that is not hex throws and is handled by the catch below.
                    address = string.Format("0x{0:x4}", Convert.ToUInt32(address, 16));
                }

                this.SetCurrentAddressString(address);
                this.SetCurrentStartAddress(Convert.ToUInt32(address, 16));
                this.UpdateMemoryView(true);
            }
            catch (Exception)
            {
                this.addressTextBox.Text = this.GetCurrentAddressString();
                this.addressTextBox.SelectAll();
            }
        }

        /// <summary>
        /// Resizing changes how many rows fit, so the start address is reset to the first visible
        /// row and the view is read again before the timer resumes.
        /// </summary>
        private void MemoryWindow_ResizeEnd(object sender, EventArgs e)
        {
            // Row index times 16: a first visible row of 0x30 gives start address 0x300.
            this.SetCurrentStartAddress((uint)(this.memoryDataGridView.FirstDisplayedScrollingRowIndex << 4));
            this.UpdateMemoryView();
            this.RestartUpdateTimer(null, null);
        }

        /// <summary>
        /// Only records that scrolling happened; the memory read is deferred to scrollTimer_Tick so
        /// a drag does not cause one read per event.
        /// </summary>
        private void memoryDataGridView_Scroll(object sender, ScrollEventArgs e)
        {
            if (this._initializeDone)
            {
                this._isScrolling = true;
                this._scrollCount++;
                this._setting.GetSelectedTabInfo().ScrollIndex = e.NewValue;
            }
        }

        /// <summary>
        /// Runs while auto reload is checked and the form is not being moved or resized.
        /// </summary>
        private void updateTimer_Tick(object sender, EventArgs e)
        {
            this.UpdateMemoryView();
        }

        /// <summary>
        /// Keeps the timer and the Reload button opposite: one of them is active at a time.
        /// </summary>
        private void autoReloadCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            var checkBox = sender as CheckBox;
            if (checkBox == null)
            {
                return;
            }

            if (checkBox.Checked)
            {
                this.updateTimer.Start();
                this.reloadButton.Enabled = false;
            }
            else
            {
                this.updateTimer.Stop();
                this.reloadButton.Enabled = true;
            }
        }

        /// <summary>
        /// Forces a memory read even though auto reload is off.
        /// </summary>
        private void reloadButton_Click(object sender, EventArgs e)
        {
            this.UpdateMemoryView(false, true);
        }

        /// <summary>
        /// Wired to LocationChanged and called after ResizeEnd; restarts polling only if auto
        /// reload is on.
        /// </summary>
        private void RestartUpdateTimer(object sender, EventArgs e)
        {
            if (this.autoReloadCheckBox.Checked)
            {
                this.updateTimer.Start();
            }
        }

        /// <summary>
        /// Wired to ResizeBegin and Move so polling pauses while the window is being dragged or
        /// resized.
        /// </summary>
        private void StopUpdateTimer(object sender, EventArgs e)
        {
            this.updateTimer.Stop();
        }

        /// <summary>
        /// A 100 ms tick with no new scroll events means scrolling has stopped, so the start
        /// address is taken from the first visible row and the view is refreshed. Otherwise the
        /// count is reset and the next tick checks again, so a refresh follows 100 to 200 ms after
        /// the last scroll event.
        /// </summary>
        private void scrollTimer_Tick(object sender, EventArgs e)
        {
            if (this._isScrolling)
            {
                if (this._scrollCount == 0)
                {
                    // 停止処理
                    this.SetCurrentStartAddress((uint)(this.memoryDataGridView.FirstDisplayedScrollingRowIndex << 4));
                    this.UpdateMemoryView();
                    this._isScrolling = false;
                }
                else
                {
                    this._scrollCount = 0;
                }
            }
        }

        /// <summary>
        /// Settings are saved on every close, including closes that follow ExitApplication.
        /// </summary>
        private void MemoryWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            this.SaveSettings();
        }

        /// <summary>
        /// Copies the form's current bounds and auto-reload state into the settings before writing
        /// the file; the per-tab state is already kept up to date by the handlers.
        /// </summary>
        private void SaveSettings()
        {
            this._setting.Size = this.Size;
            this._setting.Location = this.Location;
            this._setting.AutoReload = this.autoReloadCheckBox.Checked;
            this._setting.SaveSettings(this._settingFilePath);
        }

        /// <summary>
        /// A click on the last tab adds a new tab in front of it. A click on the close image of
        /// another tab removes that tab unless it is the only memory tab left.
        /// </summary>
        private void tabControl_MouseDown(object sender, MouseEventArgs e)
        {
            int addDataIndex = this.memoryTabControl.TabCount - 1;
            if (this.memoryTabControl.GetTabRect(addDataIndex).Contains(e.Location))
            {
                // データ表示タブ追加
                this._setting.TabInfoList.Add(new TabInfo());
                // SelectedTabIndex is updated before the tab is selected, because the
                // SelectedIndexChanged handler reads the selected TabInfo.
                this._setting.SelectedTabIndex = addDataIndex;
                this.memoryTabControl.TabPages.Insert(addDataIndex, $"Memory{this._setting.TabInfoList.Count}");
                this.memoryTabControl.SelectedIndex = addDataIndex;
            }
            else
            {
                for (int i = 0; i < this.memoryTabControl.TabPages.Count; ++i)
                {
                    Rectangle tabRect = this.memoryTabControl.GetTabRect(i);
                    tabRect.Inflate(-2, -2);
                    Bitmap closeImage = RaldeNo.Properties.Resources.DeleteButton_Image;
                    Rectangle rect = new Rectangle(
                        tabRect.Right - closeImage.Width,
                        tabRect.Top + (tabRect.Height - closeImage.Height) / 2,
                        closeImage.Width,
                        closeImage.Height);
                    // The hit rectangle matches where tabControl_DrawItem draws the close image:
                    // right-aligned and vertically centered in the tab's bounds shrunk by 2
                    // pixels.
                    if (rect.Contains(e.Location))
                    {
                        if (this._setting.TabInfoList.Count <= 1)
                        {
                            break;
                        }

                        // Tab pages and TabInfoList share indices, so both are removed at the same
                        // index. The neighbour to the left becomes selected: removing tab 2
                        // selects tab 1, removing tab 0 selects the new tab 0. Remaining tabs keep
                        // their names.
                        this.memoryTabControl.TabPages.RemoveAt(i);
                        this._setting.TabInfoList.RemoveAt(i);
                        if (0 < i)
                        {
                            this._setting.SelectedTabIndex = i - 1;
                        }
                        else
                        {
                            this._setting.SelectedTabIndex = 0;
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The add tab can never become the selected tab; clicking it goes through
        /// tabControl_MouseDown instead.
        /// </summary>
        private void tabControl_Selecting(object sender, TabControlCancelEventArgs e)
        {
            if (e.TabPageIndex == this.memoryTabControl.TabCount - 1)
            {
                e.Cancel = true;
            }
        }

        // カスタム描画を行う
        private void tabControl_DrawItem(object sender, DrawItemEventArgs e)
        {
            // The last tab shows only the centered add image; the other tabs show their text with
            // the close image at the right edge.
            TabPage page = this.memoryTabControl.TabPages[e.Index];
            Rectangle bounds = this.memoryTabControl.GetTabRect(e.Index);
            bounds.Inflate(-2, -2);
            if (e.Index == this.memoryTabControl.TabCount - 1)
            {
                var addImage = RaldeNo.Properties.Resources.AddButton_Image;
                e.Graphics.DrawImage(
                    addImage,
                    bounds.Left + (bounds.Width - addImage.Width) / 2,
                    bounds.Top + (bounds.Height - addImage.Height) / 2);
            }
            else
            {
                var closeImage = RaldeNo.Properties.Resources.DeleteButton_Image;
                e.Graphics.DrawImage(
                    closeImage,
                    bounds.Right - closeImage.Width,
                    bounds.Top + (bounds.Height - closeImage.Height) / 2);

                TextRenderer.DrawText(e.Graphics, page.Text, page.Font, bounds, page.ForeColor, TextFormatFlags.Default);
            }
        }

        /// <summary>
        /// Lets tabs with no text, such as the trailing add tab, be as narrow as 16 pixels.
        /// </summary>
        private void tabControl_HandleCreated(object sender, EventArgs e)
        {
            SendMessage(this.memoryTabControl.Handle, TCM_SETMINTABWIDTH, IntPtr.Zero, (IntPtr)16);
        }

        /// <summary>
        /// Records the new index, shows that tab's address, selection and scroll row, then reads
        /// memory for it.
        /// </summary>
        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            this._setting.SelectedTabIndex = this.memoryTabControl.SelectedIndex;
            this.ReflectTabInfo(this._setting.GetSelectedTabInfo());
            this.UpdateMemoryView();
        }

        /// <summary>
        /// Saves the selected cell into the current tab so ReflectTabInfo can restore it;
        /// selections in the address column (index 0) are ignored.
        /// </summary>
        private void memoryDataGridView_SelectionChanged(object sender, EventArgs e)
        {
            if (this.memoryDataGridView.SelectedCells.Count == 0)
            {
                return;
            }

            var selectedCell = this.memoryDataGridView.SelectedCells[0];
            if (0 < selectedCell.ColumnIndex)
            {
                this._setting.GetSelectedTabInfo().SelectedCellCol = selectedCell.ColumnIndex;
                this._setting.GetSelectedTabInfo().SelectedCellRow = selectedCell.RowIndex;
            }
        }

        /// <summary>
        /// Cells read per refresh, which sets the read timeout: 9 rows give 144 cells, and at 100
        /// ms per cell that is 14400 ms.
        /// </summary>
        private int GetNumReloadCells()
        {
            return this._rowCount * this._colCount;
        }
    }
}
