/*
 * Runs the peripheral window for one debug port. The form owns the controls and the tree model,
 * and hands most events to a WindowController along with the controls and values that handler
 * needs. On Load it restores the saved bounds, fills the peripheral list and selects the saved
 * peripheral, which makes the controller show its registers, and then starts the reload timer. On
 * closing it writes its bounds into the controller's settings before the controller's CloseForm
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Aga.Controls.Tree;
using Branoria.PeripheralsItem;

namespace Branoria.ControlWindow
{
    /// <summary>
    /// The peripheral window: a peripheral list, Reload and Auto, the register tree and the
    /// description of the selected node. Its title is the caption sylatia closes it by.
    /// </summary>
    public partial class OpenForm : Form
    {
        /// <summary>
        /// Receives nearly every event of the window; its rwConfigFile.ini also holds the window
        /// bounds.
        /// </summary>
        private readonly WindowController controller;
        private readonly int portNum;
        /// <summary>
        /// Shown by the tree and passed to the controller's handlers, which work on the tree
        /// through it.
        /// </summary>
        private readonly TreeModel model = new TreeModel();
        /// <summary>
        /// Null until Load. Its order must match the items of peripheralSelectList, because
        /// SelectedPeripheral indexes it by the combo's index.
        /// </summary>
        private List<Peripheral> peripheralList;
        private string doubleClickedColumn;

        public OpenForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The parameterless constructor runs InitializeComponent first, so every control exists
        /// before handlers are attached here. The lambdas read SelectedPeripheral when the event
        /// fires, not now, so each one sees the current selection.
        /// </summary>
        public OpenForm(WindowController controller, int portNum) : this()
        {
            this.controller = controller;
            this.portNum = portNum;
            this.treeViewAdv1.Model = this.model;

            this.Load += (s, e) => this.LoadPeripherals();
            this.FormClosing += (s, e) =>
            {
                this.SaveWindowBounds();
                controller.CloseForm(s, e, (string)this.peripheralSelectList.SelectedItem);
            };
            // Setting SelectedIndex in LoadPeripherals raises this event, so the saved peripheral
            // is shown without the user choosing it.
            this.peripheralSelectList.SelectedIndexChanged += (s, e) => controller.PeripheralSelectListChange(
                s, e, this.treeViewAdv1, this.model, this.descriptionBox, this.SelectedPeripheral, portNum, this.nodeComboBox);
            this.reloadButton.Click += (s, e) => controller.ClickReload(
                s, e, this.autoCheckBox, this.model, portNum, this.treeViewAdv1, this.SelectedPeripheral, this.reloadTimer);
            this.reloadTimer.Tick += (s, e) => controller.TimerTick(
                s, e, this.autoCheckBox, this.reloadTimer, this.model, portNum, this.treeViewAdv1, this.SelectedPeripheral);

            this.treeViewAdv1.SelectionChanged += (s, e) => controller.DisplayDescriptionBox(s, e, this.treeViewAdv1, this.descriptionBox);
            // A click forgets the column of the last double click, so that only the expansion that
            // comes with a double click on a value is undone.
            this.treeViewAdv1.MouseDown += (s, e) => this.doubleClickedColumn = null;
            this.treeViewAdv1.NodeMouseDoubleClick += (s, e) => controller.GetDoubleClickedColumn(s, e, out this.doubleClickedColumn);
            this.treeViewAdv1.Expanded += (s, e) => controller.StopValueColumnCollapsed(s, e, this.doubleClickedColumn);
            this.treeViewAdv1.PreviewKeyDown += (s, e) => controller.Button1_PreviewKeyDown(s, e, this.nodeComboBox);
            this.treeViewAdv1.KeyDown += controller.CancelKeyDown;

            this.nodeTextBoxName.DrawText += this.DrawNodeText;
            this.nodeTextBoxValue.DrawText += this.DrawNodeText;
            this.nodeComboBox.DrawText += this.DrawNodeText;

            // The value column holds a check box, a text box and a combo box; these controller
            // callbacks decide for each node which of them is visible and editable.
            this.nodeCheckBox.IsVisibleValueNeeded += controller.DecideDisplayCheckBox;
            this.nodeCheckBox.IsEditEnabledValueNeeded += controller.DecideEnableCheckBox;
            this.nodeCheckBox.CheckStateChanged += (s, e) => controller.ChangeRegisterCheckBoxValue(s, e, portNum, this.model);

            this.nodeTextBoxValue.IsVisibleValueNeeded += controller.DecideDisplayTextBox;
            this.nodeTextBoxValue.IsEditEnabledValueNeeded += controller.DecideEnableTextBox;
            this.nodeTextBoxValue.LabelChanged += (s, e) => controller.WriteRegisterTextBox(s, e, portNum, this.SelectedPeripheral, this.model);

            this.nodeComboBox.IsVisibleValueNeeded += controller.DecideDisplayComboBox;
            this.nodeComboBox.IsEditEnabledValueNeeded += controller.DecideEnableComboBox;
            this.nodeComboBox.EditorShowing += controller.CreateComboBoxList;
            this.nodeComboBox.ChangesApplied += (s, e) => controller.ChangeRegisterComboBoxValue(s, e, portNum, this.SelectedPeripheral, this.model);
        }

        private Peripheral SelectedPeripheral
        {
            get
            {
                int index = this.peripheralSelectList.SelectedIndex;
                // An index of -1 (nothing selected, or Load has not filled the list yet) gives
                // null instead of indexing the list; index 2 gives the third entry of
                // peripheralList.
                return (index < 0) ? null : this.peripheralList[index];
            }
        }

        /// <summary>
        /// Fills the peripheral list and selects the peripheral kept in the settings file, which
        /// shows its registers.
        /// </summary>
        private void LoadPeripherals()
        {
            // The timer is started only after the list is filled and the saved peripheral is
            // selected.
            this.RestoreWindowBounds();
            this.peripheralList = this.controller.GetPeripheralSelectList();
            this.controller.AddPeripheralSelectList(this.peripheralList, this.peripheralSelectList);
            this.peripheralSelectList.SelectedIndex = this.controller.LoadRWConfigFile(this.peripheralList);
            this.reloadTimer.Start();
        }

        /// <summary>
        /// Shared by the name, value text and combo controls, so every drawn cell goes through both
        /// controller calls: RestrictAccess first, then CompareReloadValue.
        /// </summary>
        private void DrawNodeText(object sender, Aga.Controls.Tree.NodeControls.DrawEventArgs e)
        {
            this.controller.RestrictAccess(this.treeViewAdv1, e);
            this.controller.CompareReloadValue(this.treeViewAdv1, e);
        }

        /// <summary>
        /// The window's position and size are kept in the settings file beside the selected
        /// peripheral ([Window] Left, Top, Width, Height).
        /// </summary>
        private void RestoreWindowBounds()
        {
            int left, top, width, height;
            var ini = this.controller.rwConfigFile.ini;
            // The && chain stops at the first missing or non-numeric entry, and then the
            // designer's bounds stay. For example, Left=100 with Top=abc leaves the window
            // unchanged.
            if (int.TryParse(ini["Window", "Left"], out left) && int.TryParse(ini["Window", "Top"], out top) &&
                int.TryParse(ini["Window", "Width"], out width) && int.TryParse(ini["Window", "Height"], out height))
            {
                this.Bounds = new Rectangle(left, top, width, height);
            }
        }

        private void SaveWindowBounds()
        {
            var ini = this.controller.rwConfigFile.ini;
            // When the window is maximized or minimized, Bounds is that state's rectangle, so
            // RestoreBounds supplies the normal one; a window closed while maximized reopens at
            // its normal size.
            Rectangle bounds = (this.WindowState == FormWindowState.Normal) ? this.Bounds : this.RestoreBounds;
            ini["Window", "Left"] = bounds.Left.ToString();
            ini["Window", "Top"] = bounds.Top.ToString();
            ini["Window", "Width"] = bounds.Width.ToString();
            ini["Window", "Height"] = bounds.Height.ToString();
        }
    }
}
