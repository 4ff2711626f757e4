namespace Branoria.RapidScope.Lsi
{
	partial class MtCheckerForm
	{
		/// <summary>
		/// 必要なデザイナー変数です。
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows フォーム デザイナーで生成されたコード

		/// <summary>
		/// デザイナー サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディターで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
            this.openBinFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.registerGroupBox = new System.Windows.Forms.GroupBox();
            this.registerNameLabel = new System.Windows.Forms.Label();
            this.registerNameComboBox = new System.Windows.Forms.ComboBox();
            this.registerWriteButton = new System.Windows.Forms.Button();
            this.registerWriteTextBox = new System.Windows.Forms.TextBox();
            this.registerReadButton = new System.Windows.Forms.Button();
            this.registerReadTextBox = new System.Windows.Forms.TextBox();
            this.cpuSettingGroupBox = new System.Windows.Forms.GroupBox();
            this.cpuSettingSpInitialValueLabel = new System.Windows.Forms.Label();
            this.spInitialTextBox = new System.Windows.Forms.TextBox();
            this.cpuSettingRamAreaLabel = new System.Windows.Forms.Label();
            this.cpuSettingProgramAreaLabel = new System.Windows.Forms.Label();
            this.cpuSettingIncludeMultLabel = new System.Windows.Forms.Label();
            this.cpuSettingNumRegistersLabel = new System.Windows.Forms.Label();
            this.cpuSettingNobreakLabel = new System.Windows.Forms.Label();
            this.cpuSettingRamAreaTextBox = new System.Windows.Forms.TextBox();
            this.cpuSettingProgramAreaTextBox = new System.Windows.Forms.TextBox();
            this.cpuSettingMultiplierTextBox = new System.Windows.Forms.TextBox();
            this.cpuSettingNumRegistersTextBox = new System.Windows.Forms.TextBox();
            this.cpuSettingNonbreakTextBox = new System.Windows.Forms.TextBox();
            this.versionGroupBox = new System.Windows.Forms.GroupBox();
            this.supportedMtccListBox = new System.Windows.Forms.ListBox();
            this.supportedMtccLabel = new System.Windows.Forms.Label();
            this.mtccCompatiblityTextBox = new System.Windows.Forms.TextBox();
            this.mtccCompatiblityLabel = new System.Windows.Forms.Label();
            this.installedMtccTextBox = new System.Windows.Forms.TextBox();
            this.versionNumberTextBox = new System.Windows.Forms.TextBox();
            this.installedMtccLabel = new System.Windows.Forms.Label();
            this.versionNumberLabel = new System.Windows.Forms.Label();
            this.idLabel = new System.Windows.Forms.Label();
            this.versionIdTextBox = new System.Windows.Forms.TextBox();
            this.dumpFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.infoTabPage = new System.Windows.Forms.TabPage();
            this.usbDebugInterfaceDebugAdapterInfoGroupBox = new System.Windows.Forms.GroupBox();
            this.debugClockWaitComboBox = new System.Windows.Forms.ComboBox();
            this.debugClockSpeedLabel = new System.Windows.Forms.Label();
            this.firmwareVersionLabel = new System.Windows.Forms.Label();
            this.firmwareVersionTextBox = new System.Windows.Forms.TextBox();
            this.firmWareTypeLabel = new System.Windows.Forms.Label();
            this.firmwareTypeTextBox = new System.Windows.Forms.TextBox();
            this.boardTypeLabel = new System.Windows.Forms.Label();
            this.boardTypeTextBox = new System.Windows.Forms.TextBox();
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox = new System.Windows.Forms.GroupBox();
            this.debugClockRatioComboBox = new System.Windows.Forms.ComboBox();
            this.userTextLabel = new System.Windows.Forms.Label();
            this.debugClockRatioLabel = new System.Windows.Forms.Label();
            this.userTextTextBox = new System.Windows.Forms.TextBox();
            this.projectVersionLabel = new System.Windows.Forms.Label();
            this.projectVersionTextBox = new System.Windows.Forms.TextBox();
            this.targetModelLabel = new System.Windows.Forms.Label();
            this.targetModelTextBox = new System.Windows.Forms.TextBox();
            this.rtlVersionLabel = new System.Windows.Forms.Label();
            this.rtlVersionTextBox = new System.Windows.Forms.TextBox();
            this.debugTabPage = new System.Windows.Forms.TabPage();
            this.restoreGroupBox = new System.Windows.Forms.GroupBox();
            this.restoreEndAddressLabel = new System.Windows.Forms.Label();
            this.restoreStartAddressLabel = new System.Windows.Forms.Label();
            this.restoreEndAddressTextBox = new System.Windows.Forms.TextBox();
            this.restoreButton = new System.Windows.Forms.Button();
            this.restoreStartAddressTextBox = new System.Windows.Forms.TextBox();
            this.loadProgramGroupBox = new System.Windows.Forms.GroupBox();
            this.loadProgramTextBox = new System.Windows.Forms.TextBox();
            this.loadProgramButton = new System.Windows.Forms.Button();
            this.verifyProgramGroupBox = new System.Windows.Forms.GroupBox();
            this.verifyProgramTextBox = new System.Windows.Forms.TextBox();
            this.verifyProgramButton = new System.Windows.Forms.Button();
            this.controlGroupBox = new System.Windows.Forms.GroupBox();
            this.restButton = new System.Windows.Forms.Button();
            this.breakButton = new System.Windows.Forms.Button();
            this.continueButton = new System.Windows.Forms.Button();
            this.dumpGroupBox = new System.Windows.Forms.GroupBox();
            this.dumpEndAddressLabel = new System.Windows.Forms.Label();
            this.dumpStartAddressLabel = new System.Windows.Forms.Label();
            this.dumpEndAddressTextBox = new System.Windows.Forms.TextBox();
            this.dumpButton = new System.Windows.Forms.Button();
            this.dumpStartAddressTextBox = new System.Windows.Forms.TextBox();
            this.stateGroupBox = new System.Windows.Forms.GroupBox();
            this.stateReadButton = new System.Windows.Forms.Button();
            this.stateTextBox = new System.Windows.Forms.TextBox();
            this.memoryGroupBox = new System.Windows.Forms.GroupBox();
            this.dataSizeLabel = new System.Windows.Forms.Label();
            this.dataSizeComboBox = new System.Windows.Forms.ComboBox();
            this.memoryDataLabel = new System.Windows.Forms.Label();
            this.memoryAddressLabel = new System.Windows.Forms.Label();
            this.memoryWriteButton = new System.Windows.Forms.Button();
            this.dataTextBox = new System.Windows.Forms.TextBox();
            this.memoryReadButton = new System.Windows.Forms.Button();
            this.addressTextBox = new System.Windows.Forms.TextBox();
            this.hbpEnableGroupBox = new System.Windows.Forms.GroupBox();
            this.hbpEnableWriteButton = new System.Windows.Forms.Button();
            this.hbpEnableWriteTextBox = new System.Windows.Forms.TextBox();
            this.hbpEnableReadButton = new System.Windows.Forms.Button();
            this.hbpEnableReadTextBox = new System.Windows.Forms.TextBox();
            this.hbpGroupBox = new System.Windows.Forms.GroupBox();
            this.hbpWriteButton = new System.Windows.Forms.Button();
            this.hbpWriteTextBox = new System.Windows.Forms.TextBox();
            this.hbpReadButton = new System.Windows.Forms.Button();
            this.hbpReadTextBox = new System.Windows.Forms.TextBox();
            this.boardInfoStatusStrip = new System.Windows.Forms.StatusStrip();
            this.boardInfoToolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.registerGroupBox.SuspendLayout();
            this.cpuSettingGroupBox.SuspendLayout();
            this.versionGroupBox.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.infoTabPage.SuspendLayout();
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.SuspendLayout();
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.SuspendLayout();
            this.debugTabPage.SuspendLayout();
            this.restoreGroupBox.SuspendLayout();
            this.loadProgramGroupBox.SuspendLayout();
            this.verifyProgramGroupBox.SuspendLayout();
            this.controlGroupBox.SuspendLayout();
            this.dumpGroupBox.SuspendLayout();
            this.stateGroupBox.SuspendLayout();
            this.memoryGroupBox.SuspendLayout();
            this.hbpEnableGroupBox.SuspendLayout();
            this.hbpGroupBox.SuspendLayout();
            this.boardInfoStatusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // registerGroupBox
            // 
            this.registerGroupBox.Controls.Add(this.registerNameLabel);
            this.registerGroupBox.Controls.Add(this.registerNameComboBox);
            this.registerGroupBox.Controls.Add(this.registerWriteButton);
            this.registerGroupBox.Controls.Add(this.registerWriteTextBox);
            this.registerGroupBox.Controls.Add(this.registerReadButton);
            this.registerGroupBox.Controls.Add(this.registerReadTextBox);
            this.registerGroupBox.Location = new System.Drawing.Point(15, 418);
            this.registerGroupBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.registerGroupBox.Name = "registerGroupBox";
            this.registerGroupBox.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.registerGroupBox.Size = new System.Drawing.Size(183, 140);
            this.registerGroupBox.TabIndex = 10;
            this.registerGroupBox.TabStop = false;
            this.registerGroupBox.Text = "Register";
            // 
            // registerNameLabel
            // 
            this.registerNameLabel.AutoSize = true;
            this.registerNameLabel.Location = new System.Drawing.Point(10, 27);
            this.registerNameLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.registerNameLabel.Name = "registerNameLabel";
            this.registerNameLabel.Size = new System.Drawing.Size(51, 18);
            this.registerNameLabel.TabIndex = 13;
            this.registerNameLabel.Text = "Name";
            // 
            // registerNameComboBox
            // 
            this.registerNameComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.registerNameComboBox.FormattingEnabled = true;
            this.registerNameComboBox.Items.AddRange(new object[] {
            "R0",
            "R1",
            "R2",
            "R3",
            "R4",
            "R5",
            "R6",
            "R7",
            "R8",
            "R9",
            "R10",
            "R11",
            "R12",
            "R13",
            "R14",
            "R15"});
            this.registerNameComboBox.Location = new System.Drawing.Point(102, 22);
            this.registerNameComboBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.registerNameComboBox.Name = "registerNameComboBox";
            this.registerNameComboBox.Size = new System.Drawing.Size(69, 26);
            this.registerNameComboBox.TabIndex = 12;
            // 
            // registerWriteButton
            // 
            this.registerWriteButton.Location = new System.Drawing.Point(102, 92);
            this.registerWriteButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.registerWriteButton.Name = "registerWriteButton";
            this.registerWriteButton.Size = new System.Drawing.Size(72, 34);
            this.registerWriteButton.TabIndex = 7;
            this.registerWriteButton.Text = "Write";
            this.registerWriteButton.UseVisualStyleBackColor = true;
            this.registerWriteButton.Click += new System.EventHandler(this.RegisterWriteButton_Click);
            // 
            // registerWriteTextBox
            // 
            this.registerWriteTextBox.Location = new System.Drawing.Point(10, 94);
            this.registerWriteTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.registerWriteTextBox.Name = "registerWriteTextBox";
            this.registerWriteTextBox.Size = new System.Drawing.Size(84, 25);
            this.registerWriteTextBox.TabIndex = 6;
            this.registerWriteTextBox.Text = "0x00";
            // 
            // registerReadButton
            // 
            this.registerReadButton.Location = new System.Drawing.Point(102, 56);
            this.registerReadButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.registerReadButton.Name = "registerReadButton";
            this.registerReadButton.Size = new System.Drawing.Size(72, 34);
            this.registerReadButton.TabIndex = 5;
            this.registerReadButton.Text = "Read";
            this.registerReadButton.UseVisualStyleBackColor = true;
            this.registerReadButton.Click += new System.EventHandler(this.RegisterReadButton_Click);
            // 
            // registerReadTextBox
            // 
            this.registerReadTextBox.Location = new System.Drawing.Point(10, 57);
            this.registerReadTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.registerReadTextBox.Name = "registerReadTextBox";
            this.registerReadTextBox.Size = new System.Drawing.Size(84, 25);
            this.registerReadTextBox.TabIndex = 2;
            this.registerReadTextBox.Text = "0x00";
            // 
            // cpuSettingGroupBox
            // 
            this.cpuSettingGroupBox.Controls.Add(this.cpuSettingSpInitialValueLabel);
            this.cpuSettingGroupBox.Controls.Add(this.spInitialTextBox);
            this.cpuSettingGroupBox.Controls.Add(this.cpuSettingRamAreaLabel);
            this.cpuSettingGroupBox.Controls.Add(this.cpuSettingProgramAreaLabel);
            this.cpuSettingGroupBox.Controls.Add(this.cpuSettingIncludeMultLabel);
            this.cpuSettingGroupBox.Controls.Add(this.cpuSettingNumRegistersLabel);
            this.cpuSettingGroupBox.Controls.Add(this.cpuSettingNobreakLabel);
            this.cpuSettingGroupBox.Controls.Add(this.cpuSettingRamAreaTextBox);
            this.cpuSettingGroupBox.Controls.Add(this.cpuSettingProgramAreaTextBox);
            this.cpuSettingGroupBox.Controls.Add(this.cpuSettingMultiplierTextBox);
            this.cpuSettingGroupBox.Controls.Add(this.cpuSettingNumRegistersTextBox);
            this.cpuSettingGroupBox.Controls.Add(this.cpuSettingNonbreakTextBox);
            this.cpuSettingGroupBox.Location = new System.Drawing.Point(205, 9);
            this.cpuSettingGroupBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.cpuSettingGroupBox.Name = "cpuSettingGroupBox";
            this.cpuSettingGroupBox.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.cpuSettingGroupBox.Size = new System.Drawing.Size(183, 428);
            this.cpuSettingGroupBox.TabIndex = 10;
            this.cpuSettingGroupBox.TabStop = false;
            this.cpuSettingGroupBox.Text = "CPU Setting";
            // 
            // cpuSettingSpInitialValueLabel
            // 
            this.cpuSettingSpInitialValueLabel.AutoSize = true;
            this.cpuSettingSpInitialValueLabel.Location = new System.Drawing.Point(12, 363);
            this.cpuSettingSpInitialValueLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.cpuSettingSpInitialValueLabel.Name = "cpuSettingSpInitialValueLabel";
            this.cpuSettingSpInitialValueLabel.Size = new System.Drawing.Size(120, 18);
            this.cpuSettingSpInitialValueLabel.TabIndex = 15;
            this.cpuSettingSpInitialValueLabel.Text = "Sp Initial Value";
            // 
            // spInitialTextBox
            // 
            this.spInitialTextBox.Location = new System.Drawing.Point(13, 384);
            this.spInitialTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.spInitialTextBox.Name = "spInitialTextBox";
            this.spInitialTextBox.ReadOnly = true;
            this.spInitialTextBox.Size = new System.Drawing.Size(161, 25);
            this.spInitialTextBox.TabIndex = 2;
            this.spInitialTextBox.Text = "-";
            this.spInitialTextBox.WordWrap = false;
            // 
            // cpuSettingRamAreaLabel
            // 
            this.cpuSettingRamAreaLabel.AutoSize = true;
            this.cpuSettingRamAreaLabel.Location = new System.Drawing.Point(12, 294);
            this.cpuSettingRamAreaLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.cpuSettingRamAreaLabel.Name = "cpuSettingRamAreaLabel";
            this.cpuSettingRamAreaLabel.Size = new System.Drawing.Size(84, 18);
            this.cpuSettingRamAreaLabel.TabIndex = 14;
            this.cpuSettingRamAreaLabel.Text = "Data Area";
            // 
            // cpuSettingProgramAreaLabel
            // 
            this.cpuSettingProgramAreaLabel.AutoSize = true;
            this.cpuSettingProgramAreaLabel.Location = new System.Drawing.Point(12, 225);
            this.cpuSettingProgramAreaLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.cpuSettingProgramAreaLabel.Name = "cpuSettingProgramAreaLabel";
            this.cpuSettingProgramAreaLabel.Size = new System.Drawing.Size(110, 18);
            this.cpuSettingProgramAreaLabel.TabIndex = 13;
            this.cpuSettingProgramAreaLabel.Text = "Program Area";
            // 
            // cpuSettingIncludeMultLabel
            // 
            this.cpuSettingIncludeMultLabel.AutoSize = true;
            this.cpuSettingIncludeMultLabel.Location = new System.Drawing.Point(12, 159);
            this.cpuSettingIncludeMultLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.cpuSettingIncludeMultLabel.Name = "cpuSettingIncludeMultLabel";
            this.cpuSettingIncludeMultLabel.Size = new System.Drawing.Size(76, 18);
            this.cpuSettingIncludeMultLabel.TabIndex = 12;
            this.cpuSettingIncludeMultLabel.Text = "Multiplier";
            // 
            // cpuSettingNumRegistersLabel
            // 
            this.cpuSettingNumRegistersLabel.AutoSize = true;
            this.cpuSettingNumRegistersLabel.Location = new System.Drawing.Point(12, 93);
            this.cpuSettingNumRegistersLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.cpuSettingNumRegistersLabel.Name = "cpuSettingNumRegistersLabel";
            this.cpuSettingNumRegistersLabel.Size = new System.Drawing.Size(116, 18);
            this.cpuSettingNumRegistersLabel.TabIndex = 11;
            this.cpuSettingNumRegistersLabel.Text = "Num Registers";
            // 
            // cpuSettingNobreakLabel
            // 
            this.cpuSettingNobreakLabel.AutoSize = true;
            this.cpuSettingNobreakLabel.Location = new System.Drawing.Point(12, 27);
            this.cpuSettingNobreakLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.cpuSettingNobreakLabel.Name = "cpuSettingNobreakLabel";
            this.cpuSettingNobreakLabel.Size = new System.Drawing.Size(140, 18);
            this.cpuSettingNobreakLabel.TabIndex = 10;
            this.cpuSettingNobreakLabel.Text = "No-Break Access";
            // 
            // cpuSettingRamAreaTextBox
            // 
            this.cpuSettingRamAreaTextBox.Location = new System.Drawing.Point(13, 315);
            this.cpuSettingRamAreaTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.cpuSettingRamAreaTextBox.Name = "cpuSettingRamAreaTextBox";
            this.cpuSettingRamAreaTextBox.ReadOnly = true;
            this.cpuSettingRamAreaTextBox.Size = new System.Drawing.Size(161, 25);
            this.cpuSettingRamAreaTextBox.TabIndex = 9;
            this.cpuSettingRamAreaTextBox.Text = "-";
            this.cpuSettingRamAreaTextBox.WordWrap = false;
            // 
            // cpuSettingProgramAreaTextBox
            // 
            this.cpuSettingProgramAreaTextBox.Location = new System.Drawing.Point(13, 246);
            this.cpuSettingProgramAreaTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.cpuSettingProgramAreaTextBox.Name = "cpuSettingProgramAreaTextBox";
            this.cpuSettingProgramAreaTextBox.ReadOnly = true;
            this.cpuSettingProgramAreaTextBox.Size = new System.Drawing.Size(161, 25);
            this.cpuSettingProgramAreaTextBox.TabIndex = 8;
            this.cpuSettingProgramAreaTextBox.Text = "-";
            this.cpuSettingProgramAreaTextBox.WordWrap = false;
            // 
            // cpuSettingMultiplierTextBox
            // 
            this.cpuSettingMultiplierTextBox.Location = new System.Drawing.Point(13, 180);
            this.cpuSettingMultiplierTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.cpuSettingMultiplierTextBox.Name = "cpuSettingMultiplierTextBox";
            this.cpuSettingMultiplierTextBox.ReadOnly = true;
            this.cpuSettingMultiplierTextBox.Size = new System.Drawing.Size(161, 25);
            this.cpuSettingMultiplierTextBox.TabIndex = 7;
            this.cpuSettingMultiplierTextBox.Text = "-";
            this.cpuSettingMultiplierTextBox.WordWrap = false;
            // 
            // cpuSettingNumRegistersTextBox
            // 
            this.cpuSettingNumRegistersTextBox.Location = new System.Drawing.Point(13, 114);
            this.cpuSettingNumRegistersTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.cpuSettingNumRegistersTextBox.Name = "cpuSettingNumRegistersTextBox";
            this.cpuSettingNumRegistersTextBox.ReadOnly = true;
            this.cpuSettingNumRegistersTextBox.Size = new System.Drawing.Size(161, 25);
            this.cpuSettingNumRegistersTextBox.TabIndex = 6;
            this.cpuSettingNumRegistersTextBox.Text = "-";
            this.cpuSettingNumRegistersTextBox.WordWrap = false;
            // 
            // cpuSettingNonbreakTextBox
            // 
            this.cpuSettingNonbreakTextBox.Location = new System.Drawing.Point(13, 48);
            this.cpuSettingNonbreakTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.cpuSettingNonbreakTextBox.Name = "cpuSettingNonbreakTextBox";
            this.cpuSettingNonbreakTextBox.ReadOnly = true;
            this.cpuSettingNonbreakTextBox.Size = new System.Drawing.Size(161, 25);
            this.cpuSettingNonbreakTextBox.TabIndex = 2;
            this.cpuSettingNonbreakTextBox.Text = "-";
            this.cpuSettingNonbreakTextBox.WordWrap = false;
            // 
            // versionGroupBox
            // 
            this.versionGroupBox.Controls.Add(this.supportedMtccListBox);
            this.versionGroupBox.Controls.Add(this.supportedMtccLabel);
            this.versionGroupBox.Controls.Add(this.mtccCompatiblityTextBox);
            this.versionGroupBox.Controls.Add(this.mtccCompatiblityLabel);
            this.versionGroupBox.Controls.Add(this.installedMtccTextBox);
            this.versionGroupBox.Controls.Add(this.versionNumberTextBox);
            this.versionGroupBox.Controls.Add(this.installedMtccLabel);
            this.versionGroupBox.Controls.Add(this.versionNumberLabel);
            this.versionGroupBox.Controls.Add(this.idLabel);
            this.versionGroupBox.Controls.Add(this.versionIdTextBox);
            this.versionGroupBox.Location = new System.Drawing.Point(12, 9);
            this.versionGroupBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.versionGroupBox.Name = "versionGroupBox";
            this.versionGroupBox.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.versionGroupBox.Size = new System.Drawing.Size(183, 412);
            this.versionGroupBox.TabIndex = 8;
            this.versionGroupBox.TabStop = false;
            this.versionGroupBox.Text = "CPU Version";
            // 
            // supportedMtccListBox
            // 
            this.supportedMtccListBox.FormattingEnabled = true;
            this.supportedMtccListBox.ItemHeight = 18;
            this.supportedMtccListBox.Location = new System.Drawing.Point(12, 180);
            this.supportedMtccListBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.supportedMtccListBox.Name = "supportedMtccListBox";
            this.supportedMtccListBox.Size = new System.Drawing.Size(161, 76);
            this.supportedMtccListBox.TabIndex = 16;
            // 
            // supportedMtccLabel
            // 
            this.supportedMtccLabel.AutoSize = true;
            this.supportedMtccLabel.Location = new System.Drawing.Point(10, 159);
            this.supportedMtccLabel.Name = "supportedMtccLabel";
            this.supportedMtccLabel.Size = new System.Drawing.Size(127, 18);
            this.supportedMtccLabel.TabIndex = 15;
            this.supportedMtccLabel.Text = "Supported mtcc";
            // 
            // mtccCompatiblityTextBox
            // 
            this.mtccCompatiblityTextBox.Location = new System.Drawing.Point(12, 366);
            this.mtccCompatiblityTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.mtccCompatiblityTextBox.Name = "mtccCompatiblityTextBox";
            this.mtccCompatiblityTextBox.ReadOnly = true;
            this.mtccCompatiblityTextBox.Size = new System.Drawing.Size(161, 25);
            this.mtccCompatiblityTextBox.TabIndex = 14;
            this.mtccCompatiblityTextBox.Text = "-";
            this.mtccCompatiblityTextBox.WordWrap = false;
            // 
            // mtccCompatiblityLabel
            // 
            this.mtccCompatiblityLabel.AutoSize = true;
            this.mtccCompatiblityLabel.Location = new System.Drawing.Point(8, 345);
            this.mtccCompatiblityLabel.Name = "mtccCompatiblityLabel";
            this.mtccCompatiblityLabel.Size = new System.Drawing.Size(141, 18);
            this.mtccCompatiblityLabel.TabIndex = 13;
            this.mtccCompatiblityLabel.Text = "mtcc compatiblity";
            // 
            // installedMtccTextBox
            // 
            this.installedMtccTextBox.Location = new System.Drawing.Point(13, 298);
            this.installedMtccTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.installedMtccTextBox.Name = "installedMtccTextBox";
            this.installedMtccTextBox.ReadOnly = true;
            this.installedMtccTextBox.Size = new System.Drawing.Size(161, 25);
            this.installedMtccTextBox.TabIndex = 12;
            this.installedMtccTextBox.Text = "-";
            this.installedMtccTextBox.WordWrap = false;
            // 
            // versionNumberTextBox
            // 
            this.versionNumberTextBox.Location = new System.Drawing.Point(12, 114);
            this.versionNumberTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.versionNumberTextBox.Name = "versionNumberTextBox";
            this.versionNumberTextBox.ReadOnly = true;
            this.versionNumberTextBox.Size = new System.Drawing.Size(161, 25);
            this.versionNumberTextBox.TabIndex = 10;
            this.versionNumberTextBox.Text = "-";
            this.versionNumberTextBox.WordWrap = false;
            // 
            // installedMtccLabel
            // 
            this.installedMtccLabel.AutoSize = true;
            this.installedMtccLabel.Location = new System.Drawing.Point(10, 278);
            this.installedMtccLabel.Name = "installedMtccLabel";
            this.installedMtccLabel.Size = new System.Drawing.Size(112, 18);
            this.installedMtccLabel.TabIndex = 11;
            this.installedMtccLabel.Text = "Installed mtcc";
            // 
            // versionNumberLabel
            // 
            this.versionNumberLabel.AutoSize = true;
            this.versionNumberLabel.Location = new System.Drawing.Point(8, 93);
            this.versionNumberLabel.Name = "versionNumberLabel";
            this.versionNumberLabel.Size = new System.Drawing.Size(127, 18);
            this.versionNumberLabel.TabIndex = 9;
            this.versionNumberLabel.Text = "Version Number";
            // 
            // idLabel
            // 
            this.idLabel.AutoSize = true;
            this.idLabel.Location = new System.Drawing.Point(8, 27);
            this.idLabel.Name = "idLabel";
            this.idLabel.Size = new System.Drawing.Size(85, 18);
            this.idLabel.TabIndex = 8;
            this.idLabel.Text = "Version ID";
            // 
            // versionIdTextBox
            // 
            this.versionIdTextBox.Location = new System.Drawing.Point(12, 48);
            this.versionIdTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.versionIdTextBox.Name = "versionIdTextBox";
            this.versionIdTextBox.ReadOnly = true;
            this.versionIdTextBox.Size = new System.Drawing.Size(161, 25);
            this.versionIdTextBox.TabIndex = 2;
            this.versionIdTextBox.Text = "-";
            this.versionIdTextBox.WordWrap = false;
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.infoTabPage);
            this.tabControl.Controls.Add(this.debugTabPage);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(413, 826);
            this.tabControl.TabIndex = 15;
            // 
            // infoTabPage
            // 
            this.infoTabPage.BackColor = System.Drawing.Color.Silver;
            this.infoTabPage.Controls.Add(this.usbDebugInterfaceDebugAdapterInfoGroupBox);
            this.infoTabPage.Controls.Add(this.rapidScopeInterfaceDebugAdapterInfoGroupBox);
            this.infoTabPage.Controls.Add(this.versionGroupBox);
            this.infoTabPage.Controls.Add(this.cpuSettingGroupBox);
            this.infoTabPage.Location = new System.Drawing.Point(4, 28);
            this.infoTabPage.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.infoTabPage.Name = "infoTabPage";
            this.infoTabPage.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.infoTabPage.Size = new System.Drawing.Size(405, 794);
            this.infoTabPage.TabIndex = 0;
            this.infoTabPage.Text = "Info";
            // 
            // usbDebugInterfaceDebugAdapterInfoGroupBox
            // 
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.debugClockWaitComboBox);
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.debugClockSpeedLabel);
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.firmwareVersionLabel);
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.firmwareVersionTextBox);
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.firmWareTypeLabel);
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.firmwareTypeTextBox);
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.boardTypeLabel);
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.boardTypeTextBox);
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.Location = new System.Drawing.Point(455, 262);
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.Name = "usbDebugInterfaceDebugAdapterInfoGroupBox";
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.Size = new System.Drawing.Size(183, 266);
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.TabIndex = 19;
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.TabStop = false;
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.Text = "Debug Adapter Info";
            // 
            // debugClockWaitComboBox
            // 
            this.debugClockWaitComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.debugClockWaitComboBox.FormattingEnabled = true;
            this.debugClockWaitComboBox.Location = new System.Drawing.Point(13, 225);
            this.debugClockWaitComboBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.debugClockWaitComboBox.Name = "debugClockWaitComboBox";
            this.debugClockWaitComboBox.Size = new System.Drawing.Size(159, 26);
            this.debugClockWaitComboBox.TabIndex = 18;
            // 
            // debugClockSpeedLabel
            // 
            this.debugClockSpeedLabel.AutoSize = true;
            this.debugClockSpeedLabel.Location = new System.Drawing.Point(10, 201);
            this.debugClockSpeedLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.debugClockSpeedLabel.Name = "debugClockSpeedLabel";
            this.debugClockSpeedLabel.Size = new System.Drawing.Size(154, 18);
            this.debugClockSpeedLabel.TabIndex = 17;
            this.debugClockSpeedLabel.Text = "Debug Clock Speed";
            // 
            // firmwareVersionLabel
            // 
            this.firmwareVersionLabel.AutoSize = true;
            this.firmwareVersionLabel.Location = new System.Drawing.Point(10, 142);
            this.firmwareVersionLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.firmwareVersionLabel.Name = "firmwareVersionLabel";
            this.firmwareVersionLabel.Size = new System.Drawing.Size(138, 18);
            this.firmwareVersionLabel.TabIndex = 16;
            this.firmwareVersionLabel.Text = "Firmware Version";
            // 
            // firmwareVersionTextBox
            // 
            this.firmwareVersionTextBox.Location = new System.Drawing.Point(12, 164);
            this.firmwareVersionTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.firmwareVersionTextBox.Name = "firmwareVersionTextBox";
            this.firmwareVersionTextBox.ReadOnly = true;
            this.firmwareVersionTextBox.Size = new System.Drawing.Size(161, 25);
            this.firmwareVersionTextBox.TabIndex = 15;
            this.firmwareVersionTextBox.Text = "-";
            // 
            // firmWareTypeLabel
            // 
            this.firmWareTypeLabel.AutoSize = true;
            this.firmWareTypeLabel.Location = new System.Drawing.Point(10, 84);
            this.firmWareTypeLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.firmWareTypeLabel.Name = "firmWareTypeLabel";
            this.firmWareTypeLabel.Size = new System.Drawing.Size(120, 18);
            this.firmWareTypeLabel.TabIndex = 14;
            this.firmWareTypeLabel.Text = "Firmware Type";
            // 
            // firmwareTypeTextBox
            // 
            this.firmwareTypeTextBox.Location = new System.Drawing.Point(12, 105);
            this.firmwareTypeTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.firmwareTypeTextBox.Name = "firmwareTypeTextBox";
            this.firmwareTypeTextBox.ReadOnly = true;
            this.firmwareTypeTextBox.Size = new System.Drawing.Size(161, 25);
            this.firmwareTypeTextBox.TabIndex = 13;
            this.firmwareTypeTextBox.Text = "-";
            // 
            // boardTypeLabel
            // 
            this.boardTypeLabel.AutoSize = true;
            this.boardTypeLabel.Location = new System.Drawing.Point(10, 27);
            this.boardTypeLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.boardTypeLabel.Name = "boardTypeLabel";
            this.boardTypeLabel.Size = new System.Drawing.Size(95, 18);
            this.boardTypeLabel.TabIndex = 12;
            this.boardTypeLabel.Text = "Board Type";
            // 
            // boardTypeTextBox
            // 
            this.boardTypeTextBox.Location = new System.Drawing.Point(12, 48);
            this.boardTypeTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.boardTypeTextBox.Name = "boardTypeTextBox";
            this.boardTypeTextBox.ReadOnly = true;
            this.boardTypeTextBox.Size = new System.Drawing.Size(161, 25);
            this.boardTypeTextBox.TabIndex = 11;
            this.boardTypeTextBox.Text = "-";
            // 
            // rapidScopeInterfaceDebugAdapterInfoGroupBox
            // 
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.debugClockRatioComboBox);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.userTextLabel);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.debugClockRatioLabel);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.userTextTextBox);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.projectVersionLabel);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.projectVersionTextBox);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.targetModelLabel);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.targetModelTextBox);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.rtlVersionLabel);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Controls.Add(this.rtlVersionTextBox);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Location = new System.Drawing.Point(13, 430);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Name = "rapidScopeInterfaceDebugAdapterInfoGroupBox";
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Size = new System.Drawing.Size(183, 327);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.TabIndex = 11;
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.TabStop = false;
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.Text = "Debug Adapter Info";
            // 
            // debugClockRatioComboBox
            // 
            this.debugClockRatioComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.debugClockRatioComboBox.FormattingEnabled = true;
            this.debugClockRatioComboBox.Location = new System.Drawing.Point(12, 288);
            this.debugClockRatioComboBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.debugClockRatioComboBox.Name = "debugClockRatioComboBox";
            this.debugClockRatioComboBox.Size = new System.Drawing.Size(159, 26);
            this.debugClockRatioComboBox.TabIndex = 20;
            // 
            // userTextLabel
            // 
            this.userTextLabel.AutoSize = true;
            this.userTextLabel.Location = new System.Drawing.Point(10, 202);
            this.userTextLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.userTextLabel.Name = "userTextLabel";
            this.userTextLabel.Size = new System.Drawing.Size(82, 18);
            this.userTextLabel.TabIndex = 18;
            this.userTextLabel.Text = "User Text";
            // 
            // debugClockRatioLabel
            // 
            this.debugClockRatioLabel.AutoSize = true;
            this.debugClockRatioLabel.Location = new System.Drawing.Point(10, 264);
            this.debugClockRatioLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.debugClockRatioLabel.Name = "debugClockRatioLabel";
            this.debugClockRatioLabel.Size = new System.Drawing.Size(154, 18);
            this.debugClockRatioLabel.TabIndex = 19;
            this.debugClockRatioLabel.Text = "Debug Clock Speed";
            // 
            // userTextTextBox
            // 
            this.userTextTextBox.Location = new System.Drawing.Point(12, 224);
            this.userTextTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.userTextTextBox.Name = "userTextTextBox";
            this.userTextTextBox.ReadOnly = true;
            this.userTextTextBox.Size = new System.Drawing.Size(161, 25);
            this.userTextTextBox.TabIndex = 17;
            this.userTextTextBox.Text = "-";
            this.userTextTextBox.WordWrap = false;
            // 
            // projectVersionLabel
            // 
            this.projectVersionLabel.AutoSize = true;
            this.projectVersionLabel.Location = new System.Drawing.Point(10, 144);
            this.projectVersionLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.projectVersionLabel.Name = "projectVersionLabel";
            this.projectVersionLabel.Size = new System.Drawing.Size(123, 18);
            this.projectVersionLabel.TabIndex = 16;
            this.projectVersionLabel.Text = "Project Version";
            // 
            // projectVersionTextBox
            // 
            this.projectVersionTextBox.Location = new System.Drawing.Point(12, 165);
            this.projectVersionTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.projectVersionTextBox.Name = "projectVersionTextBox";
            this.projectVersionTextBox.ReadOnly = true;
            this.projectVersionTextBox.Size = new System.Drawing.Size(161, 25);
            this.projectVersionTextBox.TabIndex = 15;
            this.projectVersionTextBox.Text = "-";
            this.projectVersionTextBox.WordWrap = false;
            // 
            // targetModelLabel
            // 
            this.targetModelLabel.AutoSize = true;
            this.targetModelLabel.Location = new System.Drawing.Point(10, 84);
            this.targetModelLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.targetModelLabel.Name = "targetModelLabel";
            this.targetModelLabel.Size = new System.Drawing.Size(106, 18);
            this.targetModelLabel.TabIndex = 14;
            this.targetModelLabel.Text = "Target Model";
            // 
            // targetModelTextBox
            // 
            this.targetModelTextBox.Location = new System.Drawing.Point(12, 105);
            this.targetModelTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.targetModelTextBox.Name = "targetModelTextBox";
            this.targetModelTextBox.ReadOnly = true;
            this.targetModelTextBox.Size = new System.Drawing.Size(161, 25);
            this.targetModelTextBox.TabIndex = 13;
            this.targetModelTextBox.Text = "-";
            this.targetModelTextBox.WordWrap = false;
            // 
            // rtlVersionLabel
            // 
            this.rtlVersionLabel.AutoSize = true;
            this.rtlVersionLabel.Location = new System.Drawing.Point(10, 27);
            this.rtlVersionLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.rtlVersionLabel.Name = "rtlVersionLabel";
            this.rtlVersionLabel.Size = new System.Drawing.Size(101, 18);
            this.rtlVersionLabel.TabIndex = 12;
            this.rtlVersionLabel.Text = "RTL Version";
            // 
            // rtlVersionTextBox
            // 
            this.rtlVersionTextBox.Location = new System.Drawing.Point(12, 48);
            this.rtlVersionTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.rtlVersionTextBox.Name = "rtlVersionTextBox";
            this.rtlVersionTextBox.ReadOnly = true;
            this.rtlVersionTextBox.Size = new System.Drawing.Size(161, 25);
            this.rtlVersionTextBox.TabIndex = 11;
            this.rtlVersionTextBox.Text = "-";
            this.rtlVersionTextBox.WordWrap = false;
            // 
            // debugTabPage
            // 
            this.debugTabPage.BackColor = System.Drawing.Color.Silver;
            this.debugTabPage.Controls.Add(this.restoreGroupBox);
            this.debugTabPage.Controls.Add(this.loadProgramGroupBox);
            this.debugTabPage.Controls.Add(this.verifyProgramGroupBox);
            this.debugTabPage.Controls.Add(this.registerGroupBox);
            this.debugTabPage.Controls.Add(this.controlGroupBox);
            this.debugTabPage.Controls.Add(this.dumpGroupBox);
            this.debugTabPage.Controls.Add(this.stateGroupBox);
            this.debugTabPage.Controls.Add(this.memoryGroupBox);
            this.debugTabPage.Controls.Add(this.hbpEnableGroupBox);
            this.debugTabPage.Controls.Add(this.hbpGroupBox);
            this.debugTabPage.Location = new System.Drawing.Point(4, 28);
            this.debugTabPage.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.debugTabPage.Name = "debugTabPage";
            this.debugTabPage.Size = new System.Drawing.Size(405, 794);
            this.debugTabPage.TabIndex = 2;
            this.debugTabPage.Text = "Debug";
            // 
            // restoreGroupBox
            // 
            this.restoreGroupBox.Controls.Add(this.restoreEndAddressLabel);
            this.restoreGroupBox.Controls.Add(this.restoreStartAddressLabel);
            this.restoreGroupBox.Controls.Add(this.restoreEndAddressTextBox);
            this.restoreGroupBox.Controls.Add(this.restoreButton);
            this.restoreGroupBox.Controls.Add(this.restoreStartAddressTextBox);
            this.restoreGroupBox.Location = new System.Drawing.Point(208, 592);
            this.restoreGroupBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.restoreGroupBox.Name = "restoreGroupBox";
            this.restoreGroupBox.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.restoreGroupBox.Size = new System.Drawing.Size(183, 140);
            this.restoreGroupBox.TabIndex = 26;
            this.restoreGroupBox.TabStop = false;
            this.restoreGroupBox.Text = "Memory Restore";
            // 
            // restoreEndAddressLabel
            // 
            this.restoreEndAddressLabel.AutoSize = true;
            this.restoreEndAddressLabel.Location = new System.Drawing.Point(97, 32);
            this.restoreEndAddressLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.restoreEndAddressLabel.Name = "restoreEndAddressLabel";
            this.restoreEndAddressLabel.Size = new System.Drawing.Size(36, 18);
            this.restoreEndAddressLabel.TabIndex = 9;
            this.restoreEndAddressLabel.Text = "End";
            // 
            // restoreStartAddressLabel
            // 
            this.restoreStartAddressLabel.AutoSize = true;
            this.restoreStartAddressLabel.Location = new System.Drawing.Point(10, 30);
            this.restoreStartAddressLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.restoreStartAddressLabel.Name = "restoreStartAddressLabel";
            this.restoreStartAddressLabel.Size = new System.Drawing.Size(46, 18);
            this.restoreStartAddressLabel.TabIndex = 8;
            this.restoreStartAddressLabel.Text = "Start";
            // 
            // restoreEndAddressTextBox
            // 
            this.restoreEndAddressTextBox.Location = new System.Drawing.Point(97, 50);
            this.restoreEndAddressTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.restoreEndAddressTextBox.Name = "restoreEndAddressTextBox";
            this.restoreEndAddressTextBox.Size = new System.Drawing.Size(72, 25);
            this.restoreEndAddressTextBox.TabIndex = 6;
            this.restoreEndAddressTextBox.Text = "0x1FFF";
            // 
            // restoreButton
            // 
            this.restoreButton.Location = new System.Drawing.Point(10, 87);
            this.restoreButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.restoreButton.Name = "restoreButton";
            this.restoreButton.Size = new System.Drawing.Size(90, 34);
            this.restoreButton.TabIndex = 5;
            this.restoreButton.Text = "Restore";
            this.restoreButton.UseVisualStyleBackColor = true;
            this.restoreButton.Click += new System.EventHandler(this.restoreButton_Click);
            // 
            // restoreStartAddressTextBox
            // 
            this.restoreStartAddressTextBox.Location = new System.Drawing.Point(10, 50);
            this.restoreStartAddressTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.restoreStartAddressTextBox.Name = "restoreStartAddressTextBox";
            this.restoreStartAddressTextBox.Size = new System.Drawing.Size(72, 25);
            this.restoreStartAddressTextBox.TabIndex = 2;
            this.restoreStartAddressTextBox.Text = "0x0000";
            // 
            // loadProgramGroupBox
            // 
            this.loadProgramGroupBox.Controls.Add(this.loadProgramTextBox);
            this.loadProgramGroupBox.Controls.Add(this.loadProgramButton);
            this.loadProgramGroupBox.Location = new System.Drawing.Point(15, 9);
            this.loadProgramGroupBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.loadProgramGroupBox.Name = "loadProgramGroupBox";
            this.loadProgramGroupBox.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.loadProgramGroupBox.Size = new System.Drawing.Size(183, 78);
            this.loadProgramGroupBox.TabIndex = 15;
            this.loadProgramGroupBox.TabStop = false;
            this.loadProgramGroupBox.Text = "Program Load";
            // 
            // loadProgramTextBox
            // 
            this.loadProgramTextBox.Location = new System.Drawing.Point(10, 28);
            this.loadProgramTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.loadProgramTextBox.Name = "loadProgramTextBox";
            this.loadProgramTextBox.Size = new System.Drawing.Size(122, 25);
            this.loadProgramTextBox.TabIndex = 0;
            // 
            // loadProgramButton
            // 
            this.loadProgramButton.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.loadProgramButton.Location = new System.Drawing.Point(138, 27);
            this.loadProgramButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.loadProgramButton.Name = "loadProgramButton";
            this.loadProgramButton.Size = new System.Drawing.Size(40, 34);
            this.loadProgramButton.TabIndex = 1;
            this.loadProgramButton.Text = "...";
            this.loadProgramButton.UseVisualStyleBackColor = true;
            this.loadProgramButton.Click += new System.EventHandler(this.LoadProgramButton_Click);
            // 
            // verifyProgramGroupBox
            // 
            this.verifyProgramGroupBox.Controls.Add(this.verifyProgramTextBox);
            this.verifyProgramGroupBox.Controls.Add(this.verifyProgramButton);
            this.verifyProgramGroupBox.Location = new System.Drawing.Point(15, 96);
            this.verifyProgramGroupBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.verifyProgramGroupBox.Name = "verifyProgramGroupBox";
            this.verifyProgramGroupBox.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.verifyProgramGroupBox.Size = new System.Drawing.Size(183, 78);
            this.verifyProgramGroupBox.TabIndex = 16;
            this.verifyProgramGroupBox.TabStop = false;
            this.verifyProgramGroupBox.Text = "Program Verify";
            // 
            // verifyProgramTextBox
            // 
            this.verifyProgramTextBox.Location = new System.Drawing.Point(10, 28);
            this.verifyProgramTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.verifyProgramTextBox.Name = "verifyProgramTextBox";
            this.verifyProgramTextBox.Size = new System.Drawing.Size(122, 25);
            this.verifyProgramTextBox.TabIndex = 0;
            // 
            // verifyProgramButton
            // 
            this.verifyProgramButton.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.verifyProgramButton.Location = new System.Drawing.Point(138, 27);
            this.verifyProgramButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.verifyProgramButton.Name = "verifyProgramButton";
            this.verifyProgramButton.Size = new System.Drawing.Size(40, 34);
            this.verifyProgramButton.TabIndex = 1;
            this.verifyProgramButton.Text = "...";
            this.verifyProgramButton.UseVisualStyleBackColor = true;
            this.verifyProgramButton.Click += new System.EventHandler(this.VerifyButton_Click);
            // 
            // controlGroupBox
            // 
            this.controlGroupBox.Controls.Add(this.restButton);
            this.controlGroupBox.Controls.Add(this.breakButton);
            this.controlGroupBox.Controls.Add(this.continueButton);
            this.controlGroupBox.Location = new System.Drawing.Point(15, 183);
            this.controlGroupBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.controlGroupBox.Name = "controlGroupBox";
            this.controlGroupBox.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.controlGroupBox.Size = new System.Drawing.Size(183, 148);
            this.controlGroupBox.TabIndex = 17;
            this.controlGroupBox.TabStop = false;
            this.controlGroupBox.Text = "Control";
            // 
            // restButton
            // 
            this.restButton.Location = new System.Drawing.Point(30, 21);
            this.restButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.restButton.Name = "restButton";
            this.restButton.Size = new System.Drawing.Size(125, 34);
            this.restButton.TabIndex = 2;
            this.restButton.Text = "Reset";
            this.restButton.UseVisualStyleBackColor = true;
            this.restButton.Click += new System.EventHandler(this.RestButton_Click);
            // 
            // breakButton
            // 
            this.breakButton.Location = new System.Drawing.Point(30, 60);
            this.breakButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.breakButton.Name = "breakButton";
            this.breakButton.Size = new System.Drawing.Size(125, 34);
            this.breakButton.TabIndex = 3;
            this.breakButton.Text = "Break";
            this.breakButton.UseVisualStyleBackColor = true;
            this.breakButton.Click += new System.EventHandler(this.BreakButton_Click);
            // 
            // continueButton
            // 
            this.continueButton.Location = new System.Drawing.Point(30, 100);
            this.continueButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.continueButton.Name = "continueButton";
            this.continueButton.Size = new System.Drawing.Size(125, 34);
            this.continueButton.TabIndex = 4;
            this.continueButton.Text = "Continue";
            this.continueButton.UseVisualStyleBackColor = true;
            this.continueButton.Click += new System.EventHandler(this.ContinueButton_Click);
            // 
            // dumpGroupBox
            // 
            this.dumpGroupBox.Controls.Add(this.dumpEndAddressLabel);
            this.dumpGroupBox.Controls.Add(this.dumpStartAddressLabel);
            this.dumpGroupBox.Controls.Add(this.dumpEndAddressTextBox);
            this.dumpGroupBox.Controls.Add(this.dumpButton);
            this.dumpGroupBox.Controls.Add(this.dumpStartAddressTextBox);
            this.dumpGroupBox.Location = new System.Drawing.Point(208, 444);
            this.dumpGroupBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.dumpGroupBox.Name = "dumpGroupBox";
            this.dumpGroupBox.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.dumpGroupBox.Size = new System.Drawing.Size(183, 140);
            this.dumpGroupBox.TabIndex = 25;
            this.dumpGroupBox.TabStop = false;
            this.dumpGroupBox.Text = "Memory Dump";
            // 
            // dumpEndAddressLabel
            // 
            this.dumpEndAddressLabel.AutoSize = true;
            this.dumpEndAddressLabel.Location = new System.Drawing.Point(97, 32);
            this.dumpEndAddressLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.dumpEndAddressLabel.Name = "dumpEndAddressLabel";
            this.dumpEndAddressLabel.Size = new System.Drawing.Size(36, 18);
            this.dumpEndAddressLabel.TabIndex = 9;
            this.dumpEndAddressLabel.Text = "End";
            // 
            // dumpStartAddressLabel
            // 
            this.dumpStartAddressLabel.AutoSize = true;
            this.dumpStartAddressLabel.Location = new System.Drawing.Point(10, 30);
            this.dumpStartAddressLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.dumpStartAddressLabel.Name = "dumpStartAddressLabel";
            this.dumpStartAddressLabel.Size = new System.Drawing.Size(46, 18);
            this.dumpStartAddressLabel.TabIndex = 8;
            this.dumpStartAddressLabel.Text = "Start";
            // 
            // dumpEndAddressTextBox
            // 
            this.dumpEndAddressTextBox.Location = new System.Drawing.Point(97, 50);
            this.dumpEndAddressTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.dumpEndAddressTextBox.Name = "dumpEndAddressTextBox";
            this.dumpEndAddressTextBox.Size = new System.Drawing.Size(72, 25);
            this.dumpEndAddressTextBox.TabIndex = 6;
            this.dumpEndAddressTextBox.Text = "0x1FFF";
            // 
            // dumpButton
            // 
            this.dumpButton.Location = new System.Drawing.Point(10, 87);
            this.dumpButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.dumpButton.Name = "dumpButton";
            this.dumpButton.Size = new System.Drawing.Size(78, 34);
            this.dumpButton.TabIndex = 5;
            this.dumpButton.Text = "Dump";
            this.dumpButton.UseVisualStyleBackColor = true;
            this.dumpButton.Click += new System.EventHandler(this.DumpButton_Click);
            // 
            // dumpStartAddressTextBox
            // 
            this.dumpStartAddressTextBox.Location = new System.Drawing.Point(10, 50);
            this.dumpStartAddressTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.dumpStartAddressTextBox.Name = "dumpStartAddressTextBox";
            this.dumpStartAddressTextBox.Size = new System.Drawing.Size(72, 25);
            this.dumpStartAddressTextBox.TabIndex = 2;
            this.dumpStartAddressTextBox.Text = "0x0000";
            // 
            // stateGroupBox
            // 
            this.stateGroupBox.Controls.Add(this.stateReadButton);
            this.stateGroupBox.Controls.Add(this.stateTextBox);
            this.stateGroupBox.Location = new System.Drawing.Point(15, 340);
            this.stateGroupBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.stateGroupBox.Name = "stateGroupBox";
            this.stateGroupBox.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.stateGroupBox.Size = new System.Drawing.Size(183, 70);
            this.stateGroupBox.TabIndex = 18;
            this.stateGroupBox.TabStop = false;
            this.stateGroupBox.Text = "Internal State";
            // 
            // stateReadButton
            // 
            this.stateReadButton.Location = new System.Drawing.Point(107, 24);
            this.stateReadButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.stateReadButton.Name = "stateReadButton";
            this.stateReadButton.Size = new System.Drawing.Size(72, 34);
            this.stateReadButton.TabIndex = 5;
            this.stateReadButton.Text = "Read";
            this.stateReadButton.UseVisualStyleBackColor = true;
            this.stateReadButton.Click += new System.EventHandler(this.StateReadButton_Click);
            // 
            // stateTextBox
            // 
            this.stateTextBox.Location = new System.Drawing.Point(10, 27);
            this.stateTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.stateTextBox.Name = "stateTextBox";
            this.stateTextBox.ReadOnly = true;
            this.stateTextBox.Size = new System.Drawing.Size(84, 25);
            this.stateTextBox.TabIndex = 2;
            // 
            // memoryGroupBox
            // 
            this.memoryGroupBox.Controls.Add(this.dataSizeLabel);
            this.memoryGroupBox.Controls.Add(this.dataSizeComboBox);
            this.memoryGroupBox.Controls.Add(this.memoryDataLabel);
            this.memoryGroupBox.Controls.Add(this.memoryAddressLabel);
            this.memoryGroupBox.Controls.Add(this.memoryWriteButton);
            this.memoryGroupBox.Controls.Add(this.dataTextBox);
            this.memoryGroupBox.Controls.Add(this.memoryReadButton);
            this.memoryGroupBox.Controls.Add(this.addressTextBox);
            this.memoryGroupBox.Location = new System.Drawing.Point(208, 238);
            this.memoryGroupBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.memoryGroupBox.Name = "memoryGroupBox";
            this.memoryGroupBox.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.memoryGroupBox.Size = new System.Drawing.Size(183, 196);
            this.memoryGroupBox.TabIndex = 20;
            this.memoryGroupBox.TabStop = false;
            this.memoryGroupBox.Text = "Memory";
            // 
            // dataSizeLabel
            // 
            this.dataSizeLabel.AutoSize = true;
            this.dataSizeLabel.Location = new System.Drawing.Point(110, 30);
            this.dataSizeLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.dataSizeLabel.Name = "dataSizeLabel";
            this.dataSizeLabel.Size = new System.Drawing.Size(40, 18);
            this.dataSizeLabel.TabIndex = 11;
            this.dataSizeLabel.Text = "Size";
            // 
            // dataSizeComboBox
            // 
            this.dataSizeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.dataSizeComboBox.FormattingEnabled = true;
            this.dataSizeComboBox.Items.AddRange(new object[] {
            "1",
            "2",
            "3",
            "4"});
            this.dataSizeComboBox.Location = new System.Drawing.Point(107, 50);
            this.dataSizeComboBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.dataSizeComboBox.Name = "dataSizeComboBox";
            this.dataSizeComboBox.Size = new System.Drawing.Size(57, 26);
            this.dataSizeComboBox.TabIndex = 10;
            // 
            // memoryDataLabel
            // 
            this.memoryDataLabel.AutoSize = true;
            this.memoryDataLabel.Location = new System.Drawing.Point(10, 92);
            this.memoryDataLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.memoryDataLabel.Name = "memoryDataLabel";
            this.memoryDataLabel.Size = new System.Drawing.Size(44, 18);
            this.memoryDataLabel.TabIndex = 9;
            this.memoryDataLabel.Text = "Data";
            // 
            // memoryAddressLabel
            // 
            this.memoryAddressLabel.AutoSize = true;
            this.memoryAddressLabel.Location = new System.Drawing.Point(10, 30);
            this.memoryAddressLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.memoryAddressLabel.Name = "memoryAddressLabel";
            this.memoryAddressLabel.Size = new System.Drawing.Size(68, 18);
            this.memoryAddressLabel.TabIndex = 8;
            this.memoryAddressLabel.Text = "Address";
            // 
            // memoryWriteButton
            // 
            this.memoryWriteButton.Location = new System.Drawing.Point(95, 148);
            this.memoryWriteButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.memoryWriteButton.Name = "memoryWriteButton";
            this.memoryWriteButton.Size = new System.Drawing.Size(78, 34);
            this.memoryWriteButton.TabIndex = 7;
            this.memoryWriteButton.Text = "Write";
            this.memoryWriteButton.UseVisualStyleBackColor = true;
            this.memoryWriteButton.Click += new System.EventHandler(this.MemoryWriteButton_Click);
            // 
            // dataTextBox
            // 
            this.dataTextBox.Location = new System.Drawing.Point(10, 111);
            this.dataTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.dataTextBox.Name = "dataTextBox";
            this.dataTextBox.Size = new System.Drawing.Size(161, 25);
            this.dataTextBox.TabIndex = 6;
            this.dataTextBox.Text = "0x00";
            // 
            // memoryReadButton
            // 
            this.memoryReadButton.Location = new System.Drawing.Point(10, 148);
            this.memoryReadButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.memoryReadButton.Name = "memoryReadButton";
            this.memoryReadButton.Size = new System.Drawing.Size(78, 34);
            this.memoryReadButton.TabIndex = 5;
            this.memoryReadButton.Text = "Read";
            this.memoryReadButton.UseVisualStyleBackColor = true;
            this.memoryReadButton.Click += new System.EventHandler(this.MemoryReadButton_Click);
            // 
            // addressTextBox
            // 
            this.addressTextBox.Location = new System.Drawing.Point(10, 50);
            this.addressTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.addressTextBox.Name = "addressTextBox";
            this.addressTextBox.Size = new System.Drawing.Size(84, 25);
            this.addressTextBox.TabIndex = 2;
            this.addressTextBox.Text = "0x0000";
            // 
            // hbpEnableGroupBox
            // 
            this.hbpEnableGroupBox.Controls.Add(this.hbpEnableWriteButton);
            this.hbpEnableGroupBox.Controls.Add(this.hbpEnableWriteTextBox);
            this.hbpEnableGroupBox.Controls.Add(this.hbpEnableReadButton);
            this.hbpEnableGroupBox.Controls.Add(this.hbpEnableReadTextBox);
            this.hbpEnableGroupBox.Location = new System.Drawing.Point(208, 9);
            this.hbpEnableGroupBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.hbpEnableGroupBox.Name = "hbpEnableGroupBox";
            this.hbpEnableGroupBox.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.hbpEnableGroupBox.Size = new System.Drawing.Size(183, 106);
            this.hbpEnableGroupBox.TabIndex = 21;
            this.hbpEnableGroupBox.TabStop = false;
            this.hbpEnableGroupBox.Text = "HBP Enable";
            // 
            // hbpEnableWriteButton
            // 
            this.hbpEnableWriteButton.Location = new System.Drawing.Point(102, 63);
            this.hbpEnableWriteButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.hbpEnableWriteButton.Name = "hbpEnableWriteButton";
            this.hbpEnableWriteButton.Size = new System.Drawing.Size(72, 34);
            this.hbpEnableWriteButton.TabIndex = 7;
            this.hbpEnableWriteButton.Text = "Write";
            this.hbpEnableWriteButton.UseVisualStyleBackColor = true;
            this.hbpEnableWriteButton.Click += new System.EventHandler(this.HbpEnableWriteButton_Click);
            // 
            // hbpEnableWriteTextBox
            // 
            this.hbpEnableWriteTextBox.Location = new System.Drawing.Point(10, 66);
            this.hbpEnableWriteTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.hbpEnableWriteTextBox.Name = "hbpEnableWriteTextBox";
            this.hbpEnableWriteTextBox.Size = new System.Drawing.Size(84, 25);
            this.hbpEnableWriteTextBox.TabIndex = 6;
            this.hbpEnableWriteTextBox.Text = "0";
            // 
            // hbpEnableReadButton
            // 
            this.hbpEnableReadButton.Location = new System.Drawing.Point(102, 26);
            this.hbpEnableReadButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.hbpEnableReadButton.Name = "hbpEnableReadButton";
            this.hbpEnableReadButton.Size = new System.Drawing.Size(72, 34);
            this.hbpEnableReadButton.TabIndex = 5;
            this.hbpEnableReadButton.Text = "Read";
            this.hbpEnableReadButton.UseVisualStyleBackColor = true;
            this.hbpEnableReadButton.Click += new System.EventHandler(this.HbpEnableReadButton_Click);
            // 
            // hbpEnableReadTextBox
            // 
            this.hbpEnableReadTextBox.Location = new System.Drawing.Point(10, 28);
            this.hbpEnableReadTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.hbpEnableReadTextBox.Name = "hbpEnableReadTextBox";
            this.hbpEnableReadTextBox.ReadOnly = true;
            this.hbpEnableReadTextBox.Size = new System.Drawing.Size(84, 25);
            this.hbpEnableReadTextBox.TabIndex = 2;
            this.hbpEnableReadTextBox.Text = "0";
            // 
            // hbpGroupBox
            // 
            this.hbpGroupBox.Controls.Add(this.hbpWriteButton);
            this.hbpGroupBox.Controls.Add(this.hbpWriteTextBox);
            this.hbpGroupBox.Controls.Add(this.hbpReadButton);
            this.hbpGroupBox.Controls.Add(this.hbpReadTextBox);
            this.hbpGroupBox.Location = new System.Drawing.Point(208, 124);
            this.hbpGroupBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.hbpGroupBox.Name = "hbpGroupBox";
            this.hbpGroupBox.Padding = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.hbpGroupBox.Size = new System.Drawing.Size(183, 105);
            this.hbpGroupBox.TabIndex = 22;
            this.hbpGroupBox.TabStop = false;
            this.hbpGroupBox.Text = "HBP Setting";
            // 
            // hbpWriteButton
            // 
            this.hbpWriteButton.Location = new System.Drawing.Point(102, 58);
            this.hbpWriteButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.hbpWriteButton.Name = "hbpWriteButton";
            this.hbpWriteButton.Size = new System.Drawing.Size(72, 34);
            this.hbpWriteButton.TabIndex = 7;
            this.hbpWriteButton.Text = "Write";
            this.hbpWriteButton.UseVisualStyleBackColor = true;
            this.hbpWriteButton.Click += new System.EventHandler(this.HbpWriteButton_Click);
            // 
            // hbpWriteTextBox
            // 
            this.hbpWriteTextBox.Location = new System.Drawing.Point(10, 62);
            this.hbpWriteTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.hbpWriteTextBox.Name = "hbpWriteTextBox";
            this.hbpWriteTextBox.Size = new System.Drawing.Size(84, 25);
            this.hbpWriteTextBox.TabIndex = 6;
            this.hbpWriteTextBox.Text = "0x0000";
            // 
            // hbpReadButton
            // 
            this.hbpReadButton.Location = new System.Drawing.Point(102, 22);
            this.hbpReadButton.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.hbpReadButton.Name = "hbpReadButton";
            this.hbpReadButton.Size = new System.Drawing.Size(72, 34);
            this.hbpReadButton.TabIndex = 5;
            this.hbpReadButton.Text = "Read";
            this.hbpReadButton.UseVisualStyleBackColor = true;
            this.hbpReadButton.Click += new System.EventHandler(this.HbpReadButton_Click);
            // 
            // hbpReadTextBox
            // 
            this.hbpReadTextBox.Location = new System.Drawing.Point(10, 24);
            this.hbpReadTextBox.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.hbpReadTextBox.Name = "hbpReadTextBox";
            this.hbpReadTextBox.ReadOnly = true;
            this.hbpReadTextBox.Size = new System.Drawing.Size(84, 25);
            this.hbpReadTextBox.TabIndex = 2;
            this.hbpReadTextBox.Text = "0x0000";
            // 
            // boardInfoStatusStrip
            // 
            this.boardInfoStatusStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.boardInfoStatusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.boardInfoToolStripStatusLabel});
            this.boardInfoStatusStrip.Location = new System.Drawing.Point(0, 804);
            this.boardInfoStatusStrip.Name = "boardInfoStatusStrip";
            this.boardInfoStatusStrip.Padding = new System.Windows.Forms.Padding(2, 0, 23, 0);
            this.boardInfoStatusStrip.Size = new System.Drawing.Size(413, 22);
            this.boardInfoStatusStrip.TabIndex = 16;
            this.boardInfoStatusStrip.Text = "statusStrip1";
            // 
            // boardInfoToolStripStatusLabel
            // 
            this.boardInfoToolStripStatusLabel.BackColor = System.Drawing.Color.Transparent;
            this.boardInfoToolStripStatusLabel.Name = "boardInfoToolStripStatusLabel";
            this.boardInfoToolStripStatusLabel.Size = new System.Drawing.Size(0, 15);
            // 
            // MtCheckerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Silver;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(413, 826);
            this.Controls.Add(this.boardInfoStatusStrip);
            this.Controls.Add(this.tabControl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.Name = "MtCheckerForm";
            this.Text = "MtChecker";
            this.Shown += new System.EventHandler(this.MtCheckerForm_Shown);
            this.registerGroupBox.ResumeLayout(false);
            this.registerGroupBox.PerformLayout();
            this.cpuSettingGroupBox.ResumeLayout(false);
            this.cpuSettingGroupBox.PerformLayout();
            this.versionGroupBox.ResumeLayout(false);
            this.versionGroupBox.PerformLayout();
            this.tabControl.ResumeLayout(false);
            this.infoTabPage.ResumeLayout(false);
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.ResumeLayout(false);
            this.usbDebugInterfaceDebugAdapterInfoGroupBox.PerformLayout();
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.ResumeLayout(false);
            this.rapidScopeInterfaceDebugAdapterInfoGroupBox.PerformLayout();
            this.debugTabPage.ResumeLayout(false);
            this.restoreGroupBox.ResumeLayout(false);
            this.restoreGroupBox.PerformLayout();
            this.loadProgramGroupBox.ResumeLayout(false);
            this.loadProgramGroupBox.PerformLayout();
            this.verifyProgramGroupBox.ResumeLayout(false);
            this.verifyProgramGroupBox.PerformLayout();
            this.controlGroupBox.ResumeLayout(false);
            this.dumpGroupBox.ResumeLayout(false);
            this.dumpGroupBox.PerformLayout();
            this.stateGroupBox.ResumeLayout(false);
            this.stateGroupBox.PerformLayout();
            this.memoryGroupBox.ResumeLayout(false);
            this.memoryGroupBox.PerformLayout();
            this.hbpEnableGroupBox.ResumeLayout(false);
            this.hbpEnableGroupBox.PerformLayout();
            this.hbpGroupBox.ResumeLayout(false);
            this.hbpGroupBox.PerformLayout();
            this.boardInfoStatusStrip.ResumeLayout(false);
            this.boardInfoStatusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.OpenFileDialog openBinFileDialog;
        private System.Windows.Forms.GroupBox registerGroupBox;
        private System.Windows.Forms.Label registerNameLabel;
        private System.Windows.Forms.ComboBox registerNameComboBox;
        private System.Windows.Forms.Button registerWriteButton;
        private System.Windows.Forms.TextBox registerWriteTextBox;
        private System.Windows.Forms.Button registerReadButton;
        private System.Windows.Forms.TextBox registerReadTextBox;

        private System.Windows.Forms.GroupBox cpuSettingGroupBox;
        private System.Windows.Forms.TextBox cpuSettingNonbreakTextBox;
        private System.Windows.Forms.GroupBox versionGroupBox;
        private System.Windows.Forms.TextBox versionIdTextBox;
        private System.Windows.Forms.SaveFileDialog dumpFileDialog;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage infoTabPage;
        private System.Windows.Forms.Label cpuSettingRamAreaLabel;
        private System.Windows.Forms.Label cpuSettingProgramAreaLabel;
        private System.Windows.Forms.Label cpuSettingIncludeMultLabel;
        private System.Windows.Forms.Label cpuSettingNumRegistersLabel;
        private System.Windows.Forms.Label cpuSettingNobreakLabel;
        private System.Windows.Forms.TextBox cpuSettingRamAreaTextBox;
        private System.Windows.Forms.TextBox cpuSettingProgramAreaTextBox;
        private System.Windows.Forms.TextBox cpuSettingMultiplierTextBox;
        private System.Windows.Forms.TextBox cpuSettingNumRegistersTextBox;
        private System.Windows.Forms.TabPage debugTabPage;
        private System.Windows.Forms.GroupBox loadProgramGroupBox;
        private System.Windows.Forms.TextBox loadProgramTextBox;
        private System.Windows.Forms.Button loadProgramButton;
        private System.Windows.Forms.GroupBox verifyProgramGroupBox;
        private System.Windows.Forms.TextBox verifyProgramTextBox;
        private System.Windows.Forms.Button verifyProgramButton;
        private System.Windows.Forms.GroupBox controlGroupBox;
        private System.Windows.Forms.Button restButton;
        private System.Windows.Forms.Button breakButton;
        private System.Windows.Forms.Button continueButton;
        private System.Windows.Forms.GroupBox dumpGroupBox;
        private System.Windows.Forms.Label dumpEndAddressLabel;
        private System.Windows.Forms.Label dumpStartAddressLabel;
        private System.Windows.Forms.TextBox dumpEndAddressTextBox;
        private System.Windows.Forms.Button dumpButton;
        private System.Windows.Forms.TextBox dumpStartAddressTextBox;
        private System.Windows.Forms.GroupBox stateGroupBox;
        private System.Windows.Forms.Button stateReadButton;
        private System.Windows.Forms.TextBox stateTextBox;
        private System.Windows.Forms.GroupBox memoryGroupBox;
        private System.Windows.Forms.Label dataSizeLabel;
        private System.Windows.Forms.ComboBox dataSizeComboBox;
        private System.Windows.Forms.Label memoryDataLabel;
        private System.Windows.Forms.Label memoryAddressLabel;
        private System.Windows.Forms.Button memoryWriteButton;
        private System.Windows.Forms.TextBox dataTextBox;
        private System.Windows.Forms.Button memoryReadButton;
        private System.Windows.Forms.TextBox addressTextBox;
        private System.Windows.Forms.GroupBox hbpEnableGroupBox;
        private System.Windows.Forms.Button hbpEnableWriteButton;
        private System.Windows.Forms.TextBox hbpEnableWriteTextBox;
        private System.Windows.Forms.Button hbpEnableReadButton;
        private System.Windows.Forms.TextBox hbpEnableReadTextBox;
        private System.Windows.Forms.GroupBox hbpGroupBox;
        private System.Windows.Forms.Button hbpWriteButton;
        private System.Windows.Forms.TextBox hbpWriteTextBox;
        private System.Windows.Forms.Button hbpReadButton;
        private System.Windows.Forms.TextBox hbpReadTextBox;
        private System.Windows.Forms.TextBox spInitialTextBox;
        private System.Windows.Forms.TextBox versionNumberTextBox;
        private System.Windows.Forms.Label versionNumberLabel;
        private System.Windows.Forms.Label idLabel;
        private System.Windows.Forms.StatusStrip boardInfoStatusStrip;
        private System.Windows.Forms.ToolStripStatusLabel boardInfoToolStripStatusLabel;
        private System.Windows.Forms.Label cpuSettingSpInitialValueLabel;
        private System.Windows.Forms.TextBox installedMtccTextBox;
        private System.Windows.Forms.Label installedMtccLabel;
        private System.Windows.Forms.GroupBox rapidScopeInterfaceDebugAdapterInfoGroupBox;
        private System.Windows.Forms.Label rtlVersionLabel;
        private System.Windows.Forms.TextBox rtlVersionTextBox;
        private System.Windows.Forms.Label projectVersionLabel;
        private System.Windows.Forms.TextBox projectVersionTextBox;
        private System.Windows.Forms.Label targetModelLabel;
        private System.Windows.Forms.TextBox targetModelTextBox;
        private System.Windows.Forms.Label userTextLabel;
        private System.Windows.Forms.TextBox userTextTextBox;
        private System.Windows.Forms.GroupBox usbDebugInterfaceDebugAdapterInfoGroupBox;
        private System.Windows.Forms.Label firmwareVersionLabel;
        private System.Windows.Forms.TextBox firmwareVersionTextBox;
        private System.Windows.Forms.Label firmWareTypeLabel;
        private System.Windows.Forms.TextBox firmwareTypeTextBox;
        private System.Windows.Forms.Label boardTypeLabel;
        private System.Windows.Forms.TextBox boardTypeTextBox;
        private System.Windows.Forms.TextBox mtccCompatiblityTextBox;
        private System.Windows.Forms.Label mtccCompatiblityLabel;
        private System.Windows.Forms.ComboBox debugClockWaitComboBox;
        private System.Windows.Forms.Label debugClockSpeedLabel;
        private System.Windows.Forms.ListBox supportedMtccListBox;
        private System.Windows.Forms.Label supportedMtccLabel;
        private System.Windows.Forms.ComboBox debugClockRatioComboBox;
        private System.Windows.Forms.Label debugClockRatioLabel;
        private System.Windows.Forms.GroupBox restoreGroupBox;
        private System.Windows.Forms.Label restoreEndAddressLabel;
        private System.Windows.Forms.Label restoreStartAddressLabel;
        private System.Windows.Forms.TextBox restoreEndAddressTextBox;
        private System.Windows.Forms.Button restoreButton;
        private System.Windows.Forms.TextBox restoreStartAddressTextBox;
    }
}
