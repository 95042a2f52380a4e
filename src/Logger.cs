using System;
using System.IO;

namespace AutoPrintAgent
{
    /// <summary>
    /// Appends timestamped lines to agent.log, in the same AppData folder as config.json and
    /// agent.db. Never throws and never writes to stdout, which child print processes keep for
    /// their JSON answer.
    /// </summary>
    public static class Logger
    {
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AutoPrint",
            "agent.log"
        );

        private static readonly object sync = new object();

        public static void Log(string message)
        {
            try
            {
                lock (sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                    File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // A log line that cannot be written is dropped rather than breaking the caller.
            }
        }
    }
}
