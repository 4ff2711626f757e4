/*
 * Runs the proxy from a system-tray icon while its form stays hidden. The constructor builds the
 * server manager and arms a one-shot timer, and the first tick connects to the target, resets the
 * manager and starts data reception. A failed connection shows an error box and exits with code
 * -1. The tray menu saves the buffered log lines to a chosen file or exits the application.
 * Hovering over the icon shows send and receive rates, but only after the manager has reported
 * that initialization completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Branoria.MtProxy.Server;
using Branoria.RapidScope.FpgaCom;
using Branoria.RapidScope.Plugin;
using Branoria.Util;

namespace Branoria.MtProxy
{
    public partial class MtProxyForm : Form
    {
        #region Members

        /// <summary>
        /// Owned by the form and disposed in ExitApplication.
        /// </summary>
        private readonly MtProxyServerManager _mtProxyServerManager;

        /// <summary>
        /// Set only by the InitCompleted handler; until then UpdateHintText leaves the tray tooltip
        /// unchanged.
        /// </summary>
        private bool _initializationCompleted;

        #endregion

        public MtProxyForm()
        {
            InitializeComponent();

            _mtProxyServerManager = new MtProxyServerManager();

            // ※Use initializationTimer instead of "Load" event handler to prevent display of form.
            initializationTimer.Tick += OnInitialization;
            // A 1 ms interval makes the first tick arrive as soon as the message loop started by
            // Program runs.
            initializationTimer.Interval = 1;
            initializationTimer.Start();
        }

        private void OnInitialization(object sender, EventArgs e)
        {
            initializationTimer.Stop();
            // Stopping the timer and unsubscribing makes initialization run only once.
            initializationTimer.Tick -= OnInitialization;

            InitApplication();
        }

        private void InitApplication()
        {
            // Subscribed before communication starts, so the handler is in place whenever the
            // manager raises the event.
            _mtProxyServerManager.InitCompleted += delegate
            {
                notifyIcon.ShowBalloonTip(5, "Info",
                    $"MtProxy connected to {_mtProxyServerManager.DebugAdapterType}", ToolTipIcon.Info);
                _initializationCompleted = true;
            };

            if (!InitCommunication())
            {
                ExitApplication(-1);

                return;
            }
        }

        private bool InitCommunication()
        {
            if (!ConnectToTarget()) return false;

            _mtProxyServerManager.Reset();
            _mtProxyServerManager.StartDataReceive();

            return true;
        }

        private bool ConnectToTarget()
        {
            var message = "USB Device Connection Error";
            try
            {
                if (!_mtProxyServerManager.ConnectToTarget())
                {
                    MessageBox.Show(message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error,
                        MessageBoxDefaultButton.Button1);
                    return false;
                }
            }
            catch (Exception e)
            {
                // Uses the same text as the false-return case, with the exception message added
                // after a blank line.
                MessageBox.Show(message + "\n\n" + e.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1);
                return false;
            }

            return true;
        }

        private void ExitEToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ExitApplication();
        }

        private void DumpLogToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (logSaveFileDialog.ShowDialog() == DialogResult.OK)
            {
                using (var writer = new StreamWriter(logSaveFileDialog.FileName))
                {
                    var logList = new List<string>();
                    // The queue is copied into a list and then written one entry per line;
                    // StreamWriter replaces any existing file at that path.
                    logList.AddRange(FixedSizeAppender.LogDataQueue);

                    foreach (var log in logList)
                    {
                        writer.WriteLine(log);
                    }
                }
            }
        }

        private void ExitApplication(int exitCode = 0)
        {
            // Program.Main returns this value as the process exit code once Application.Run ends.
            Environment.ExitCode = exitCode;
            Application.Exit();
            notifyIcon.Dispose();

            _mtProxyServerManager.Dispose();
        }

        private void UpdateHintText()
        {
            if (!_initializationCompleted) return;

            // F1 rounds each rate to one decimal, so 1234.56 becomes 1234.6.
            notifyIcon.Text = string.Format("Send {0:F1} Bps \nReceive {1:F1} Bps"
                , _mtProxyServerManager.SendBitRate
                , _mtProxyServerManager.ReceiveBitRate);
        }

        private void NotifyIcon_MouseMove(object sender, MouseEventArgs e)
        {
            UpdateHintText();
        }
    }
}
