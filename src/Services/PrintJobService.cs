using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace AutoPrintAgent.Services
{
    /// <summary>
    /// Prints through child processes of this same exe, so that a crash or hang in a printer
    /// driver cannot take the dashboard down with it.
    /// </summary>
    public static class PrintJobService
    {
        /// <summary>
        /// Runs this exe with a command such as "print" or "test-print" and reads its JSON line.
        /// An answer of success:false is thrown with the child's error message.
        /// </summary>
        public static async Task RunAgentCommandAsync(params string[] args)
        {
            var info = new ProcessStartInfo(typeof(Program).Assembly.Location, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using var process = Process.Start(info)!;
            string output = await process.StandardOutput.ReadToEndAsync();
            process.WaitForExit();

            var answer = JObject.Parse(output.Trim().Split('\n').Last());
            if (answer.Value<bool?>("success") != true)
                throw new Exception(answer.Value<string>("error") ?? "The print command failed");
        }
    }
}
