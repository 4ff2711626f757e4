using System;
using System.Windows.Forms;

namespace Branoria.UiComponents
{
    /// <summary>
    /// A message box that closes by itself after a time and then answers with a default result.
    /// </summary>
    public class AutoClosingMessageBox
    {
        /// <summary>
        /// Shows the box for at most timeoutMs milliseconds; when it closes by itself the result is
        /// timeoutResult. topMost keeps it above other windows; showInTaskbar gives it a taskbar
        /// entry.
        /// </summary>
        public static DialogResult Show(string text, string caption, int timeoutMs, MessageBoxButtons buttons,
            MessageBoxIcon icon, DialogResult timeoutResult = DialogResult.None, bool topMost = false, bool showInTaskbar = false)
        {
            using (var owner = new Form())
            using (var timer = new Timer { Interval = timeoutMs })
            {
                owner.TopMost = topMost;
                owner.ShowInTaskbar = showInTaskbar;
                owner.FormBorderStyle = FormBorderStyle.None;
                owner.StartPosition = FormStartPosition.CenterScreen;
                owner.Size = new System.Drawing.Size(1, 1);
                owner.Opacity = 0;
                var timedOut = false;
                timer.Tick += (sender, e) =>
                {
                    timer.Stop();
                    timedOut = true;
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form != owner && form.Text == caption)
                        {
                            form.Close();
                            break;
                        }
                    }
                };
                owner.Show();
                timer.Start();
                var result = MessageBox.Show(owner, text, caption, buttons, icon);
                timer.Stop();
                return timedOut ? timeoutResult : result;
            }
        }
    }
}
