using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;
using AutoPrintAgent.Services;

namespace AutoPrintAgent
{
    /// <summary>
    /// The tray dashboard. Closing the window only hides it; Exit in the tray menu ends the
    /// program. A later launch of the exe brings this window back through the named pipe or the
    /// registered window message.
    /// </summary>
    public class DashboardForm : Form
    {
        private readonly NotifyIcon trayIcon;
        private readonly uint showDashboardMessage;
        // False until the window is first asked to show, so a minimized start opens no window.
        private bool allowVisible;
        private bool exiting;

        public DashboardForm(bool startMinimized)
        {
            allowVisible = !startMinimized;
            Text = "Prinedor Agent";
            ClientSize = new Size(520, 420);

            try
            {
                DatabaseService.InitializeDb();
            }
            catch (Exception ex)
            {
                Logger.Log("Database init failed: " + ex.Message);
            }

            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Open", null, (s, e) => ShowDashboard());
            trayMenu.Items.Add("Exit", null, (s, e) => ExitApplication());
            trayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "Prinedor Agent", ContextMenuStrip = trayMenu, Visible = true };
            trayIcon.DoubleClick += (s, e) => ShowDashboard();

            try
            {
                showDashboardMessage = NativeMethods.RegisterWindowMessage("AutoPrintAgent_ShowDashboard");
            }
            catch (Exception ex)
            {
                Logger.Log("RegisterWindowMessage note: " + ex.Message);
            }

            new Thread(ListenForShowSignals) { IsBackground = true }.Start();
        }

        private void ShowDashboard()
        {
            allowVisible = true;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void ExitApplication()
        {
            exiting = true;
            trayIcon.Visible = false;
            Close();
        }

        // Serves the pipe that a second launch writes "SHOW" to, one connection at a time.
        private void ListenForShowSignals()
        {
            while (true)
            {
                try
                {
                    using var server = new NamedPipeServerStream("AutoPrintAgent_IPC_Prinedor", PipeDirection.In);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server);
                    if (reader.ReadLine() == "SHOW")
                        BeginInvoke(new Action(ShowDashboard));
                }
                catch (Exception ex)
                {
                    Logger.Log("IPC listener note: " + ex.Message);
                    Thread.Sleep(1000);
                }
            }
        }

        protected override void SetVisibleCore(bool value)
        {
            if (!allowVisible)
            {
                // The handle is still made, so that signals can be marshalled to this thread.
                value = false;
                if (!IsHandleCreated) CreateHandle();
            }
            base.SetVisibleCore(value);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void WndProc(ref Message m)
        {
            if (showDashboardMessage != 0 && m.Msg == (int)showDashboardMessage)
                ShowDashboard();
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) trayIcon.Dispose();
            base.Dispose(disposing);
        }
    }
}
