/*
 * A tray-resident Windows Forms window that shows the agent's settings, the installed printers,
 * the result of the last print job and any pending order waiting to be accepted or rejected. The
 * constructor builds the controls, registers a window message and starts a background thread that
 * listens on a named pipe. Once the handle exists, OnHandleCreated starts three thread timers
 * whose ticks are marshalled onto the UI thread. The heartbeat, job poll and order poll therefore
 * all run on that one thread, so the fields they share need no locks. SetVisibleCore keeps the
 * window hidden after a minimized start but still forces a handle, which BeginInvoke needs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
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
        /// <summary>
        /// The token is masked in the box.
        /// </summary>
        private readonly TextBox tokenBox = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox urlBox = new TextBox();
        private readonly Label statusLabel = new Label { Text = "Connecting..." };
        private readonly ListBox printerList = new ListBox { Height = 100 };
        // The names behind printerList's items, which mark the default printer.
        private readonly List<string> printerNames = new List<string>();
        private readonly Label printerStatusLabel = new Label();
        private readonly Label jobStatusLabel = new Label { Text = "No job printed yet" };
        /// <summary>
        /// Guards PollJobAsync against a new 5 s tick arriving while a job is still being
        /// downloaded or printed. Ticks run on the UI thread, so checking and setting the flag
        /// needs no lock.
        /// </summary>
        private bool jobRunning;
        private readonly Label orderLabel = new Label { Text = "No pending order", Height = 60 };
        private readonly TextBox reasonBox = new TextBox();
        // The order on the panel; while one is shown, no other is polled for.
        private OrderResponse? shownOrder;
        // False until the window is first asked to show, so a minimized start opens no window.
        private bool allowVisible;
        /// <summary>
        /// Only ExitApplication sets this flag, and OnFormClosing checks it to let a user close go
        /// through instead of hiding the window.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// The timers are kept so that Dispose can stop them; holding the references also stops
        /// them from being garbage collected while the form lives.
        /// </summary>
        private readonly List<System.Threading.Timer> timers = new List<System.Threading.Timer>();

        public DashboardForm(bool startMinimized)
        {
            allowVisible = !startMinimized;
            Text = "Prinedor Agent";
            ClientSize = new Size(520, 420);

            try
            {
                // If this fails, the failure is logged and the dashboard still opens; later
                // local_jobs writes catch and log their own failures.
                DatabaseService.InitializeDb();
            }
            catch (Exception ex)
            {
                Logger.Log("Database init failed: " + ex.Message);
            }

            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Open", null, (s, e) => ShowDashboard());
            trayMenu.Items.Add("Exit", null, (s, e) => ExitApplication());
            // The icon is visible from the start, so the tray menu is reachable even when the
            // window is never shown.
            trayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "Prinedor Agent", ContextMenuStrip = trayMenu, Visible = true };
            trayIcon.DoubleClick += (s, e) => ShowDashboard();

            tokenBox.Text = ConfigService.GetToken();
            urlBox.Text = ConfigService.GetBaseUrl();
            var autoStartBox = new CheckBox { Text = "Start with Windows", Checked = ConfigService.IsAutoStartEnabled() };
            // Auto-start takes effect on each toggle, without waiting for Save.
            autoStartBox.CheckedChanged += (s, e) => ConfigService.SetAutoStart(autoStartBox.Checked);
            Place(new Label { Text = "Agent token" }, 12, 15, 90);
            Place(tokenBox, 105, 12, 300);
            Place(new Label { Text = "Server URL" }, 12, 45, 90);
            Place(urlBox, 105, 42, 300);
            Place(new Button { Text = "Save" }, 415, 40, 90).Click += async (s, e) => await SaveSettingsAsync();
            Place(autoStartBox, 105, 70, 200);
            Place(statusLabel, 12, 98, 490);
            Place(printerList, 12, 125, 385);
            Place(new Button { Text = "Sync" }, 415, 125, 90).Click += async (s, e) => await SyncPrintersAsync();
            Place(new Button { Text = "Test print" }, 415, 160, 90).Click += async (s, e) => await TestPrintAsync();
            Place(printerStatusLabel, 12, 230, 490);
            Place(jobStatusLabel, 12, 260, 490);
            Place(orderLabel, 12, 290, 490);
            Place(new Label { Text = "Reason" }, 12, 358, 90);
            Place(reasonBox, 105, 355, 200);
            Place(new Button { Text = "Accept" }, 315, 354, 90).Click += async (s, e) => await DecideOrderAsync("ACCEPTED");
            Place(new Button { Text = "Reject" }, 415, 354, 90).Click += async (s, e) => await DecideOrderAsync("REJECTED");
            // The list is filled locally here. The server only hears of the printers through Save
            // or Sync.
            LoadPrinters();

            try
            {
                // The same string gives the same message id in every process. If registration
                // throws, the field stays 0, and WndProc treats 0 as "no message registered".
                showDashboardMessage = NativeMethods.RegisterWindowMessage("AutoPrintAgent_ShowDashboard");
            }
            catch (Exception ex)
            {
                Logger.Log("RegisterWindowMessage note: " + ex.Message);
            }

            // A background thread, so the blocking pipe wait does not keep the process alive at
            // exit.
            new Thread(ListenForShowSignals) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Each control keeps its own Height (100 for printerList, 60 for orderLabel). The control
        /// is returned with its own type so that a Click handler can be attached in the same
        /// expression.
        /// </summary>
        private T Place<T>(T control, int x, int y, int width) where T : Control
        {
            control.SetBounds(x, y, width, control.Height);
            Controls.Add(control);
            return control;
        }

        // Thread timers whose ticks run on the UI thread: under Mono, a WinForms timer does not
        // tick while the main form has never been shown, as after a minimized start.
        private void StartTimer(int interval, Func<Task> tick)
        {
            // The interval is used both as the due time and as the period, so the first tick comes
            // one interval after start. The immediate heartbeat is sent separately in
            // OnHandleCreated.
            timers.Add(new System.Threading.Timer(_ =>
            {
                try
                {
                    // BeginInvoke only queues the tick, so a slow tick never holds a pool thread.
                    // Because ticks can therefore overlap, PollJobAsync and PollOrderAsync each
                    // guard themselves.
                    BeginInvoke(tick);
                }
                catch (InvalidOperationException)
                {
                    // The form is being disposed at exit.
                }
            }, null, interval, interval));
        }

        private async Task SaveSettingsAsync()
        {
            ConfigService.SaveConfig(tokenBox.Text, urlBox.Text);
            // Reading the URL back shows it as stored after normalization; for example, a trailing
            // slash is dropped.
            urlBox.Text = ConfigService.GetBaseUrl();
            // The heartbeat runs first, so the status label reflects the new token and URL before
            // the printers are synced.
            await SendHeartbeatAsync();
            await SyncPrintersAsync();
        }

        private async Task SendHeartbeatAsync()
        {
            try
            {
                await ApiService.SendHeartbeatAsync();
                statusLabel.Text = "Online";
            }
            catch (Exception ex)
            {
                statusLabel.Text = "Offline: " + ex.Message;
                Logger.Log("Heartbeat failed: " + ex.Message);
            }
        }

        private void LoadPrinters()
        {
            // Both lists are cleared and filled together so their indexes stay aligned.
            // printerNames holds the raw names, while the list box may show a " (default)" suffix.
            printerNames.Clear();
            printerList.Items.Clear();
            try
            {
                string defaultPrinter = PrinterDiscoveryService.GetDefaultPrinterName();
                foreach (var name in PrinterDiscoveryService.GetInstalledPrinterNames())
                {
                    printerNames.Add(name);
                    // A case-insensitive match marks the default printer, e.g. "pdf" against
                    // "PDF".
                    printerList.Items.Add(name.Equals(defaultPrinter, StringComparison.OrdinalIgnoreCase) ? name + " (default)" : name);
                }
            }
            catch (Exception ex)
            {
                // On failure the lists stay empty, or hold the names added before the error.
                printerStatusLabel.Text = "Printers could not be read: " + ex.Message;
            }
        }

        private async Task SyncPrintersAsync()
        {
            // The local list is refreshed before the server call. The count shown is the number
            // ApiService returns.
            LoadPrinters();
            try
            {
                printerStatusLabel.Text = $"Synced {await ApiService.SyncPrintersAsync()} printer(s)";
            }
            catch (Exception ex)
            {
                printerStatusLabel.Text = "Sync failed: " + ex.Message;
                Logger.Log("Printer sync failed: " + ex.Message);
            }
        }

        private async Task TestPrintAsync()
        {
            // -1 means no row is selected.
            if (printerList.SelectedIndex < 0)
            {
                printerStatusLabel.Text = "Select a printer first";
                return;
            }
            // The raw name is taken from printerNames, so a " (default)" suffix never reaches the
            // print command.
            string printer = printerNames[printerList.SelectedIndex];
            try
            {
                // The page is printed by a child process of this exe; an answer of failure arrives
                // here as an exception carrying the child's error.
                await PrintJobService.RunAgentCommandAsync("test-print", printer);
                printerStatusLabel.Text = "Test page sent to " + printer;
            }
            catch (Exception ex)
            {
                printerStatusLabel.Text = "Test print failed: " + ex.Message;
            }
        }

        private async Task PollJobAsync()
        {
            if (jobRunning) return;
            jobRunning = true;
            try
            {
                string? result = await PrintJobService.ProcessNextJobAsync();
                // null means no job was waiting, so the label keeps the last result.
                if (result != null)
                {
                    jobStatusLabel.Text = "Last job: " + result;
                    Logger.Log(result);
                }
            }
            catch (Exception ex)
            {
                // Failures that ProcessNextJobAsync does not turn into a result line are only
                // logged.
                Logger.Log("Job poll failed: " + ex.Message);
            }
            finally
            {
                // The flag is cleared even on failure, otherwise no job would ever be polled
                // again.
                jobRunning = false;
            }
        }

        private async Task PollOrderAsync()
        {
            // While an order is on the panel, no other order is fetched, so one decision is
            // finished before the next order appears.
            if (shownOrder != null) return;
            try
            {
                var order = await ApiService.PollForPendingOrderAsync();
                if (order == null) return;
                shownOrder = order;
                orderLabel.Text = $"Order {order.OrderNumber}: amount {order.Amount}, paid by {order.PaymentMethod}, UPI reference {order.UpiRefNumber}\n{order.FilesCount} file(s), {order.TotalPages} page(s)";
            }
            catch (Exception ex)
            {
                Logger.Log("Order poll failed: " + ex.Message);
            }
        }

        private async Task DecideOrderAsync(string status)
        {
            // With no order shown, or an order without an Id, both buttons do nothing.
            if (shownOrder?.Id == null) return;
            try
            {
                // A reason is sent only with REJECTED; Accept sends null whatever the box holds.
                await ApiService.UpdateOrderStatusAsync(shownOrder.Id, status, status == "REJECTED" ? reasonBox.Text : null);
                shownOrder = null;
                orderLabel.Text = "No pending order";
                reasonBox.Clear();
            }
            catch (Exception ex)
            {
                // The order stays shown so the decision can be retried. Each failed attempt
                // appends another line to the label.
                orderLabel.Text += "\nUpdate failed: " + ex.Message;
            }
        }

        private void ShowDashboard()
        {
            // This must come before Show, otherwise SetVisibleCore would force the window to stay
            // hidden.
            allowVisible = true;
            Show();
            // This restores the window if it was minimized.
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void ExitApplication()
        {
            // The flag is set before Close so that OnFormClosing lets this close through.
            exiting = true;
            // The icon is hidden at once so it does not linger in the tray after the process ends.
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
                    // A new pipe instance is made on each pass and disposed after one line has
                    // been read, so the next launch connects to a fresh server.
                    using var server = new NamedPipeServerStream("AutoPrintAgent_IPC_Prinedor", PipeDirection.In);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server);
                    // Only an exact "SHOW" line has an effect. The call is posted with BeginInvoke
                    // because this runs on the listener thread.
                    if (reader.ReadLine() == "SHOW")
                        BeginInvoke(new Action(ShowDashboard));
                }
                catch (Exception ex)
                {
                    Logger.Log("IPC listener note: " + ex.Message);
                    // The pause stops a pipe that keeps failing from spinning the loop.
                    Thread.Sleep(1000);
                }
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The first heartbeat is sent at once; its Task is discarded because
            // SendHeartbeatAsync catches its own errors.
            _ = SendHeartbeatAsync();
            // The timers start here rather than in the constructor, because BeginInvoke needs a
            // window handle. The heartbeat runs every 30 s, the job poll every 5 s and the order
            // poll every 10 s.
            StartTimer(30000, SendHeartbeatAsync);
            StartTimer(5000, PollJobAsync);
            StartTimer(10000, PollOrderAsync);
        }

        protected override void SetVisibleCore(bool value)
        {
            if (!allowVisible)
            {
                // The handle is still made, so that signals can be marshalled to this thread.
                value = false;
                // Creating the handle raises OnHandleCreated, which starts the timers even though
                // the window is never shown.
                if (!IsHandleCreated) CreateHandle();
            }
            base.SetVisibleCore(value);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close (the title bar button or Alt+F4) is turned into hiding; other
            // close reasons and Exit go through.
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
            // The message is checked only if registration gave a non-zero id.
            if (showDashboardMessage != 0 && m.Msg == (int)showDashboardMessage)
                ShowDashboard();
            // The message is still passed on, so default handling still runs.
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                trayIcon.Dispose();
                foreach (var timer in timers) timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
