namespace RaldeNo
{
    partial class MemoryWindow
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Panel addressPanel;
        private System.Windows.Forms.TextBox addressTextBox;
        private System.Windows.Forms.Panel addressLabelPanel;
        private System.Windows.Forms.Label addressLabel;
        private RaldeNo.DataGridViewMoveRightOnEnter memoryDataGridView;
        private System.Windows.Forms.Timer updateTimer;
        private System.Windows.Forms.Button reloadButton;
        private System.Windows.Forms.CheckBox autoReloadCheckBox;
        private System.Windows.Forms.Timer scrollTimer;
        private System.Windows.Forms.TabControl memoryTabControl;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージド リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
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
            this.components = new System.ComponentModel.Container();
            this.addressPanel = new System.Windows.Forms.Panel();
            this.addressTextBox = new System.Windows.Forms.TextBox();
            this.reloadButton = new System.Windows.Forms.Button();
            this.autoReloadCheckBox = new System.Windows.Forms.CheckBox();
            this.addressLabelPanel = new System.Windows.Forms.Panel();
            this.addressLabel = new System.Windows.Forms.Label();
            this.updateTimer = new System.Windows.Forms.Timer(this.components);
            this.scrollTimer = new System.Windows.Forms.Timer(this.components);
            this.memoryTabControl = new System.Windows.Forms.TabControl();
            this.memoryDataGridView = new RaldeNo.DataGridViewMoveRightOnEnter();
            this.addressPanel.SuspendLayout();
            this.addressLabelPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.memoryDataGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // addressPanel
            // 
            this.addressPanel.Controls.Add(this.addressTextBox);
            this.addressPanel.Controls.Add(this.reloadButton);
            this.addressPanel.Controls.Add(this.autoReloadCheckBox);
            this.addressPanel.Controls.Add(this.addressLabelPanel);
            this.addressPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.addressPanel.Location = new System.Drawing.Point(0, 0);
            this.addressPanel.Name = "addressPanel";
            this.addressPanel.Padding = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.addressPanel.Size = new System.Drawing.Size(437, 31);
            this.addressPanel.TabIndex = 2;
            // 
            // addressTextBox
            // 
            this.addressTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.addressTextBox.Location = new System.Drawing.Point(57, 5);
            this.addressTextBox.Name = "addressTextBox";
            this.addressTextBox.Size = new System.Drawing.Size(257, 19);
            this.addressTextBox.TabIndex = 1;
            this.addressTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.addressTextBox_KeyDown);
            // 
            // reloadButton
            // 
            this.reloadButton.Dock = System.Windows.Forms.DockStyle.Right;
            this.reloadButton.Location = new System.Drawing.Point(314, 5);
            this.reloadButton.Name = "reloadButton";
            this.reloadButton.Size = new System.Drawing.Size(75, 26);
            this.reloadButton.TabIndex = 4;
            this.reloadButton.Text = "Reload";
            this.reloadButton.UseVisualStyleBackColor = true;
            this.reloadButton.Click += new System.EventHandler(this.reloadButton_Click);
            // 
            // autoReloadCheckBox
            // 
            this.autoReloadCheckBox.AutoSize = true;
            this.autoReloadCheckBox.Checked = true;
            this.autoReloadCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.autoReloadCheckBox.Dock = System.Windows.Forms.DockStyle.Right;
            this.autoReloadCheckBox.Location = new System.Drawing.Point(389, 5);
            this.autoReloadCheckBox.Name = "autoReloadCheckBox";
            this.autoReloadCheckBox.Size = new System.Drawing.Size(48, 26);
            this.autoReloadCheckBox.TabIndex = 5;
            this.autoReloadCheckBox.Text = "Auto";
            this.autoReloadCheckBox.UseVisualStyleBackColor = true;
            this.autoReloadCheckBox.CheckedChanged += new System.EventHandler(this.autoReloadCheckBox_CheckedChanged);
            // 
            // addressLabelPanel
            // 
            this.addressLabelPanel.Controls.Add(this.addressLabel);
            this.addressLabelPanel.Dock = System.Windows.Forms.DockStyle.Left;
            this.addressLabelPanel.Location = new System.Drawing.Point(0, 5);
            this.addressLabelPanel.Name = "addressLabelPanel";
            this.addressLabelPanel.Size = new System.Drawing.Size(57, 26);
            this.addressLabelPanel.TabIndex = 3;
            // 
            // addressLabel
            // 
            this.addressLabel.AutoSize = true;
            this.addressLabel.Location = new System.Drawing.Point(3, 5);
            this.addressLabel.Name = "addressLabel";
            this.addressLabel.Size = new System.Drawing.Size(49, 12);
            this.addressLabel.TabIndex = 0;
            this.addressLabel.Text = "Address:";
            // 
            // updateTimer
            // 
            this.updateTimer.Interval = 1000;
            this.updateTimer.Tick += new System.EventHandler(this.updateTimer_Tick);
            // 
            // scrollTimer
            // 
            this.scrollTimer.Tick += new System.EventHandler(this.scrollTimer_Tick);
            // 
            // memoryTabControl
            // 
            this.memoryTabControl.Alignment = System.Windows.Forms.TabAlignment.Bottom;
            this.memoryTabControl.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.memoryTabControl.Location = new System.Drawing.Point(0, 240);
            this.memoryTabControl.Name = "memoryTabControl";
            this.memoryTabControl.SelectedIndex = 0;
            this.memoryTabControl.Size = new System.Drawing.Size(437, 22);
            this.memoryTabControl.TabIndex = 3;
            this.memoryTabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);
            // 
            // memoryDataGridView
            // 
            this.memoryDataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.memoryDataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.memoryDataGridView.Location = new System.Drawing.Point(0, 31);
            this.memoryDataGridView.Name = "memoryDataGridView";
            this.memoryDataGridView.RowTemplate.Height = 21;
            this.memoryDataGridView.Size = new System.Drawing.Size(437, 209);
            this.memoryDataGridView.TabIndex = 0;
            this.memoryDataGridView.Scroll += new System.Windows.Forms.ScrollEventHandler(this.memoryDataGridView_Scroll);
            this.memoryDataGridView.SelectionChanged += new System.EventHandler(this.memoryDataGridView_SelectionChanged);
            // 
            // MemoryWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(437, 262);
            this.Controls.Add(this.memoryDataGridView);
            this.Controls.Add(this.memoryTabControl);
            this.Controls.Add(this.addressPanel);
            this.Name = "MemoryWindow";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Memory Window";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MemoryWindow_FormClosing);
            this.ResizeBegin += new System.EventHandler(this.StopUpdateTimer);
            this.ResizeEnd += new System.EventHandler(this.MemoryWindow_ResizeEnd);
            this.LocationChanged += new System.EventHandler(this.RestartUpdateTimer);
            this.Move += new System.EventHandler(this.StopUpdateTimer);
            this.addressPanel.ResumeLayout(false);
            this.addressPanel.PerformLayout();
            this.addressLabelPanel.ResumeLayout(false);
            this.addressLabelPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.memoryDataGridView)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
