/*
 * Decides on each launch whether the process runs a one-shot command, signals an agent that is
 * already running, or becomes the agent itself. A known first argument lists printers, prints a
 * file or prints a test page, writes one JSON line to standard output and exits. Otherwise a
 * session-wide named mutex picks the instance. A second launch asks the running one to show its
 * dashboard, through a named pipe and window messages, and then exits. The first launch installs
 * exception handlers and runs the dashboard form until it closes, then releases the mutex it has
 * held since startup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Windows.Forms;
using AutoPrintAgent.Services;
using Newtonsoft.Json;

namespace AutoPrintAgent
{
    static class Program
    {
        /// <summary>
        /// Stays held for the whole life of the running agent so later launches in the same session
        /// find the name taken; it stays null when creation failed, and is set back to null after
        /// release at exit.
        /// </summary>
        private static System.Threading.Mutex? singleInstanceMutex = null;

        [STAThread]
        static void Main(string[] args)
        {
            Logger.Log("Main started with args: " + (args != null ? string.Join(" ", args) : "null"));

            // CLI Command Router (for spawning headless child print tasks)
            if (args != null && args.Length > 0)
            {
                // An unknown first argument, or a known one with too few arguments, matches no
                // branch and falls through to the single-instance check, so a launch with only
                // --minimized starts the dashboard.
                try
                {
                    if (args[0] == "list-printers")
                    {
                        var printers = PrinterDiscoveryService.GetInstalledPrinterNames();
                        Console.WriteLine(JsonConvert.SerializeObject(printers));
                        return;
                    }
                    else if (args[0] == "print" && args.Length >= 4)
                    {
                        string filePath = args[1]?.Trim() ?? "";
                        string printerName = args[2]?.Trim() ?? "";
                        // Copy counts that do not parse become 1, and the result is clamped to
                        // 1..999: "0" gives 1, "5000" gives 999, "abc" gives 1.
                        int copies = int.TryParse(args[3], out int c) ? c : 1;
                        copies = Math.Max(1, Math.Min(copies, 999));

                        PrintService.PrintFile(filePath, printerName, copies);
                        // Success is written only after PrintFile returns; any exception skips
                        // this line and the catch reports its message as JSON instead.
                        Console.WriteLine("{\"success\":true}");
                        return;
                    }
                    else if (args[0] == "test-print" && args.Length >= 2)
                    {
                        string printerName = args[1]?.Trim() ?? "";
                        PrintService.PrintText("Prinedor Agent - Test Print Successful\n\nIf you are reading this, your printer is correctly configured and mapped to Prinedor Cloud.", printerName);
                        Console.WriteLine("{\"success\":true}");
                        return;
                    }
                }
                catch (Exception commandEx)
                {
                    Console.WriteLine(JsonConvert.SerializeObject(new { success = false, error = commandEx.Message }));
                    return;
                }
            }

            // Enforce Single Instance using a named Mutex (prevents background ghost processes)
            bool isNewInstance = false;
            try
            {
                // Passing true asks for ownership; isNewInstance comes back false when the name
                // already exists in this session's Local namespace, which marks this process as a
                // second launch.
                singleInstanceMutex = new System.Threading.Mutex(true, @"Local\AutoPrintAgent_SingleInstance_Prinedor", out isNewInstance);
            }
            catch (Exception mutexEx)
            {
                Logger.Log("Mutex check warning: " + mutexEx.Message);
                isNewInstance = true; // Default to running if the mutex cannot be created
            }

            if (!isNewInstance)
            {
                Logger.Log("Existing instance detected via Local Mutex. Signaling to show dashboard.");

                // Send IPC signal to existing instance via named pipe
                try
                {
                    using (var pipeClient = new NamedPipeClientStream(".", "AutoPrintAgent_IPC_Prinedor", PipeDirection.Out))
                    {
                        // Waits at most 1200 ms for the running instance's pipe server; a timeout
                        // or a missing server is only logged, and the window-message path below
                        // still runs.
                        pipeClient.Connect(1200);
                        using (var writer = new StreamWriter(pipeClient))
                        {
                            writer.WriteLine("SHOW");
                            writer.Flush();
                            Logger.Log("Successfully signaled existing instance via Named Pipe IPC.");
                        }
                    }
                }
                catch (Exception pipeEx)
                {
                    Logger.Log("Named Pipe IPC signal note: " + pipeEx.Message);
                }

                // Additionally broadcast custom window message and force foreground restorations for legacy safety
                try
                {
                    uint WM_SHOWDASHBOARD = NativeMethods.RegisterWindowMessage("AutoPrintAgent_ShowDashboard");
                    Process currentProc = Process.GetCurrentProcess();
                    // Other processes with the same executable name are treated as the running
                    // agent; the current process is left out so it does not signal its own
                    // windows.
                    var existingProcs = Process.GetProcessesByName(currentProc.ProcessName).Where(p => p.Id != currentProc.Id).ToList();

                    foreach (var proc in existingProcs)
                    {
                        NativeMethods.EnumWindows((hWnd, lParam) => {
                            NativeMethods.GetWindowThreadProcessId(hWnd, out uint pid);
                            if (pid == proc.Id)
                            {
                                NativeMethods.PostMessage(hWnd, WM_SHOWDASHBOARD, IntPtr.Zero, IntPtr.Zero);
                                NativeMethods.ShowWindow(hWnd, NativeMethods.SW_RESTORE);
                                NativeMethods.SetForegroundWindow(hWnd);
                            }
                            // Returning true keeps EnumWindows going, so every top-level window of
                            // that process is posted to and restored, not just the first match.
                            return true;
                        }, IntPtr.Zero);
                    }

                    // Broadcast the custom window message to all top-level windows
                    NativeMethods.PostMessage(NativeMethods.HWND_BROADCAST, WM_SHOWDASHBOARD, IntPtr.Zero, IntPtr.Zero);
                }
                catch (Exception msgEx)
                {
                    Logger.Log("Window message signal note: " + msgEx.Message);
                }
                // The second launch exits here without creating any UI and without releasing a
                // mutex it does not own.
                return;
            }

            // Detect startup flags
            bool startMinimized = args != null && args.Any(a => string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "-m", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "/minimized", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "--startup", StringComparison.OrdinalIgnoreCase));
            // Any of the four spellings, in any case and any position, sets startMinimized; the
            // autostart entry written by ConfigService passes --minimized.
            Logger.Log($"startMinimized determined as: {startMinimized}");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Global Exception Trap (Prevents Silent Hanging/Crashes)
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // SetUnhandledExceptionMode must be called before any form exists; this handler
            // catches exceptions that reach the AppDomain, logging the stack and showing the
            // message in a box.
            AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e)
            {
                if (e.ExceptionObject is Exception ex)
                {
                    Logger.Log("FATAL UnhandledException: " + ex.Message + "\n" + ex.StackTrace);
                    MessageBox.Show("Prinedor Agent Error: " + ex.Message, "Prinedor.in Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            Logger.Log("Launching Application.Run(new DashboardForm(startMinimized))...");
            try
            {
                // Disposing the form after Run returns frees its resources before the mutex is
                // released below.
                using (var dashboard = new DashboardForm(startMinimized))
                {
                    Application.Run(dashboard);
                }
            }
            catch (Exception runEx)
            {
                Logger.Log("FATAL Application.Run exception: " + runEx.Message + "\n" + runEx.StackTrace);
            }
            Logger.Log("Application.Run terminated.");

            // Release Mutex on exit
            if (singleInstanceMutex != null)
            {
                // ReleaseMutex throws when the calling thread does not own the mutex, so that
                // failure is ignored and the handle is still disposed.
                try { singleInstanceMutex.ReleaseMutex(); } catch { }
                singleInstanceMutex.Dispose();
                singleInstanceMutex = null;
            }
        }
    }
}
