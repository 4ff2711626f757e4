using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Branoria.RapidScope.Lsi
{
    /// <summary>
    /// A small "Loading..." window over its owner while a long operation blocks the owner's
    /// thread. It runs on a thread of its own, so that it paints during the wait, and can be
    /// hidden from any thread.
    /// </summary>
    public class LoadingForm
    {
        readonly Form _owner;
        CancellationTokenSource _visible;

        public LoadingForm(Form owner)
        {
            _owner = owner;
        }

        public void ShowAsync(bool topMost)
        {
            HideAsync();
            var visible = new CancellationTokenSource();
            _visible = visible;
            var ownerBounds = _owner.Bounds;
            var title = _owner.Text;

            var thread = new Thread(() =>
            {
                var form = new Form() {
                    FormBorderStyle = FormBorderStyle.FixedToolWindow,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    ClientSize = new Size(200, 60),
                    TopMost = topMost,
                    Text = title
                };
                form.Controls.Add(new Label() { Text = "Loading...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
                form.Location = new Point(ownerBounds.X + (ownerBounds.Width - form.Width) / 2, ownerBounds.Y + (ownerBounds.Height - form.Height) / 2);
                form.Show();
                while (!visible.IsCancellationRequested) {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                form.Close();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public void HideAsync()
        {
            _visible?.Cancel();
        }
    }
}
