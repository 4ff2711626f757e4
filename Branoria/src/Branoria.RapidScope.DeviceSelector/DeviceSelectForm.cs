/*
 * Shows a modal dialog that lists device descriptions, where OK or Enter closes it with
 * DialogResult.OK and Cancel or Escape closes it with DialogResult.Cancel. After it closes, the
 * caller reads the chosen description with GetSelectedDevice.
 */
using System.Windows.Forms;

namespace Branoria.RapidScope.DeviceSelector
{
    /// <summary>
    /// Lets the user pick one of the attached USB devices by its description.
    /// </summary>
    public class DeviceSelectForm : Form
    {
        private readonly ListBox _deviceListBox = new ListBox();
        private readonly Button _okButton = new Button();
        private readonly Button _cancelButton = new Button();

        /// <param name="settings">Not used by this form; kept for its callers.</param>
        public DeviceSelectForm(object settings)
        {
            Text = "Select USB Device";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(320, 200);

            _deviceListBox.SetBounds(10, 10, 300, 140);
            // Double-clicking acts as pressing OK, but only while an item is selected.
            _deviceListBox.DoubleClick += (sender, e) => { if (_deviceListBox.SelectedIndex >= 0) _okButton.PerformClick(); };

            _okButton.Text = "OK";
            // Setting DialogResult makes a click on this button close a dialog shown with
            // ShowDialog, without needing a Click handler.
            _okButton.DialogResult = DialogResult.OK;
            _okButton.SetBounds(150, 160, 75, 28);

            _cancelButton.Text = "Cancel";
            _cancelButton.DialogResult = DialogResult.Cancel;
            _cancelButton.SetBounds(235, 160, 75, 28);

            Controls.AddRange(new Control[] { _deviceListBox, _okButton, _cancelButton });
            AcceptButton = _okButton;
            CancelButton = _cancelButton;
        }

        public void SetDeviceList(string[] deviceList)
        {
            _deviceListBox.Items.Clear();
            _deviceListBox.Items.AddRange(deviceList);
            // Preselecting the first entry lets OK or Enter accept it without a click. With an
            // empty list nothing is selected, so GetSelectedDevice returns null.
            if (0 < deviceList.Length)
            {
                _deviceListBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The chosen device's description, or null when none is chosen.
        /// </summary>
        public string GetSelectedDevice()
        {
            return _deviceListBox.SelectedItem as string;
        }
    }
}
