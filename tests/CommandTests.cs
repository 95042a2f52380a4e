/*
 * Runs the built agent exe as a child process with its command-line verbs and checks the JSON it
 * writes to stdout. It also checks the CUPS queue's job count through lpstat, taken before and
 * after each print. A last test calls ConfigService's URL normalization directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AutoPrintAgent.Services;
using Newtonsoft.Json;
using Xunit;

namespace AutoPrintAgent.Tests
{
    /// <summary>
    /// Runs the built exe as a user or the dashboard does, against the CUPS-PDF queue "PDF" that
    /// stubs/printer.sh adds.
    /// </summary>
    public class CommandTests
    {
        private const string Queue = "PDF";
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoPrintAgent.exe");
        internal static readonly string Pdf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "two-pages.pdf");

        private static string Run(string file, params string[] args)
        {
            // Each argument is wrapped in quotes, in the same way RunAgentCommandAsync builds its
            // command line.
            var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            using var process = Process.Start(info)!;
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// "-W all" lists completed jobs as well as pending ones. Job ids have the form
        /// "PDF-&lt;n&gt;", so counting those lines gives the number of jobs the queue has seen.
        /// </summary>
        private static int QueuedJobCount() => Run("lpstat", "-W", "all", "-o", Queue).Split('\n').Count(l => l.StartsWith(Queue + "-"));

        [Fact]
        public void ListPrintersNamesTheQueue()
        {
            Assert.Contains(Queue, JsonConvert.DeserializeObject<string[]>(Run(Exe, "list-printers"))!);
        }

        [Fact]
        public void PrintSendsOneJobToThePrinter()
        {
            int before = QueuedJobCount();
            Assert.Equal("{\"success\":true}", Run(Exe, "print", Pdf, Queue, "2"));
            // Two copies still make a single queued job.
            Assert.Equal(before + 1, QueuedJobCount());
        }

        [Fact]
        public void TestPrintSendsOneJobToThePrinter()
        {
            int before = QueuedJobCount();
            Assert.Equal("{\"success\":true}", Run(Exe, "test-print", Queue));
            Assert.Equal(before + 1, QueuedJobCount());
        }

        [Fact]
        public void PrintFailsWithTheReason()
        {
            Assert.Contains("File not found", Run(Exe, "print", Pdf + ".missing", Queue, "1"));
            // The anonymous template gives the JSON fields their types for deserialization.
            var notInstalled = JsonConvert.DeserializeAnonymousType(Run(Exe, "print", Pdf, "NoSuchPrinter", "1"), new { success = true, error = "" })!;
            Assert.False(notInstalled.success);
            Assert.Equal("Printer 'NoSuchPrinter' is not installed", notInstalled.error);
        }

        [Fact]
        public void NormalizeBaseUrlRules()
        {
            Assert.Equal("http://localhost:3000", ConfigService.NormalizeBaseUrl("  "));
            Assert.Equal("http://localhost:3000", ConfigService.NormalizeBaseUrl("not a url"));
            // Surrounding spaces and the trailing slash are removed, and localhost keeps http.
            Assert.Equal("http://localhost:8080", ConfigService.NormalizeBaseUrl(" http://localhost:8080/ "));
            Assert.Equal("http://[::1]:3000", ConfigService.NormalizeBaseUrl("http://[::1]:3000/"));
            // A host other than localhost or [::1] is moved to https. The port and path are kept,
            // as the next line shows.
            Assert.Equal("https://print.example.com", ConfigService.NormalizeBaseUrl("http://print.example.com/"));
            Assert.Equal("https://print.example.com:8443/api", ConfigService.NormalizeBaseUrl("http://print.example.com:8443/api/"));
            Assert.Equal("https://print.example.com", ConfigService.NormalizeBaseUrl("https://print.example.com"));
        }
    }
}
