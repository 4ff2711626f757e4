namespace Branoria.ControlWindow
{
    partial class OpenForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Panel selectPanel;
        private System.Windows.Forms.ComboBox peripheralSelectList;
        private System.Windows.Forms.Button reloadButton;
        private System.Windows.Forms.CheckBox autoCheckBox;
        private Aga.Controls.Tree.TreeViewAdv treeViewAdv1;
        private Aga.Controls.Tree.TreeColumn nameColumn;
        private Aga.Controls.Tree.TreeColumn valueColumn;
        private Aga.Controls.Tree.NodeControls.NodeTextBox nodeTextBoxName;
        private Aga.Controls.Tree.NodeControls.NodeCheckBox nodeCheckBox;
        private Aga.Controls.Tree.NodeControls.NodeTextBox nodeTextBoxValue;
        private Aga.Controls.Tree.NodeControls.NodeComboBox nodeComboBox;
        private System.Windows.Forms.TextBox descriptionBox;
        private System.Windows.Forms.Timer reloadTimer;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.selectPanel = new System.Windows.Forms.Panel();
            this.peripheralSelectList = new System.Windows.Forms.ComboBox();
            this.reloadButton = new System.Windows.Forms.Button();
            this.autoCheckBox = new System.Windows.Forms.CheckBox();
            this.treeViewAdv1 = new Aga.Controls.Tree.TreeViewAdv();
            this.nameColumn = new Aga.Controls.Tree.TreeColumn("Name", 200);
            this.valueColumn = new Aga.Controls.Tree.TreeColumn("Value", 180);
            this.nodeTextBoxName = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            this.nodeCheckBox = new Aga.Controls.Tree.NodeControls.NodeCheckBox();
            this.nodeTextBoxValue = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            this.nodeComboBox = new Aga.Controls.Tree.NodeControls.NodeComboBox();
            this.descriptionBox = new System.Windows.Forms.TextBox();
            this.reloadTimer = new System.Windows.Forms.Timer(this.components);
            this.selectPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // selectPanel
            // 
            this.selectPanel.Controls.Add(this.peripheralSelectList);
            this.selectPanel.Controls.Add(this.reloadButton);
            this.selectPanel.Controls.Add(this.autoCheckBox);
            this.selectPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.selectPanel.Name = "selectPanel";
            this.selectPanel.Padding = new System.Windows.Forms.Padding(3);
            this.selectPanel.Size = new System.Drawing.Size(400, 30);
            this.selectPanel.TabIndex = 0;
            // 
            // peripheralSelectList
            // 
            this.peripheralSelectList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.peripheralSelectList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.peripheralSelectList.Name = "peripheralSelectList";
            this.peripheralSelectList.TabIndex = 0;
            // 
            // reloadButton
            // 
            this.reloadButton.Dock = System.Windows.Forms.DockStyle.Right;
            this.reloadButton.Name = "reloadButton";
            this.reloadButton.Size = new System.Drawing.Size(64, 24);
            this.reloadButton.TabIndex = 1;
            this.reloadButton.Text = "Reload";
            // 
            // autoCheckBox
            // 
            this.autoCheckBox.Dock = System.Windows.Forms.DockStyle.Right;
            this.autoCheckBox.Name = "autoCheckBox";
            this.autoCheckBox.Padding = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this.autoCheckBox.Size = new System.Drawing.Size(60, 24);
            this.autoCheckBox.TabIndex = 2;
            this.autoCheckBox.Text = "Auto";
            // 
            // treeViewAdv1
            // 
            this.treeViewAdv1.Columns.Add(this.nameColumn);
            this.treeViewAdv1.Columns.Add(this.valueColumn);
            this.treeViewAdv1.NodeControls.Add(this.nodeTextBoxName);
            this.treeViewAdv1.NodeControls.Add(this.nodeCheckBox);
            this.treeViewAdv1.NodeControls.Add(this.nodeTextBoxValue);
            this.treeViewAdv1.NodeControls.Add(this.nodeComboBox);
            this.treeViewAdv1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeViewAdv1.Name = "treeViewAdv1";
            this.treeViewAdv1.TabIndex = 1;
            // 
            // nodeTextBoxName
            // 
            this.nodeTextBoxName.DataPropertyName = "PropertyName";
            this.nodeTextBoxName.ParentColumn = this.nameColumn;
            // 
            // nodeCheckBox
            // 
            this.nodeCheckBox.DataPropertyName = "CheckState";
            this.nodeCheckBox.EditEnabled = true;
            this.nodeCheckBox.ParentColumn = this.valueColumn;
            // 
            // nodeTextBoxValue
            // 
            this.nodeTextBoxValue.DataPropertyName = "Text";
            this.nodeTextBoxValue.EditEnabled = true;
            this.nodeTextBoxValue.ParentColumn = this.valueColumn;
            // 
            // nodeComboBox
            // 
            this.nodeComboBox.DataPropertyName = "Text";
            this.nodeComboBox.EditEnabled = true;
            this.nodeComboBox.ParentColumn = this.valueColumn;
            // 
            // descriptionBox
            // 
            this.descriptionBox.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.descriptionBox.Multiline = true;
            this.descriptionBox.Name = "descriptionBox";
            this.descriptionBox.ReadOnly = true;
            this.descriptionBox.Size = new System.Drawing.Size(400, 64);
            this.descriptionBox.TabIndex = 2;
            // 
            // reloadTimer
            // 
            this.reloadTimer.Interval = 1000;
            // 
            // OpenForm
            // 
            this.ClientSize = new System.Drawing.Size(400, 480);
            this.Controls.Add(this.treeViewAdv1);
            this.Controls.Add(this.descriptionBox);
            this.Controls.Add(this.selectPanel);
            this.Name = "OpenForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "PeripheralWindow";
            this.selectPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
