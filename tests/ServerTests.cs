using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoPrintAgent.Services;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoPrintAgent.Tests
{
    /// <summary>
    /// The program's own services against the server stand-in, with the settings saved as the
    /// dashboard saves them.
    /// </summary>
    public class ServerTests : IClassFixture<ServerStandIn>
    {
        private readonly ServerStandIn server;

        public ServerTests(ServerStandIn server)
        {
            this.server = server;
            // xUnit builds a new instance for each test, so this resets the settings a previous
            // test may have changed. The trailing slash also exercises URL normalization.
            ConfigService.SaveConfig(ServerStandIn.Token, server.Url + "/");
        }

        [Fact]
        public async Task SavedConfigIsUsedByTheNextCall()
        {
            // The spaces around the token are trimmed when it is saved.
            ConfigService.SaveConfig(" " + ServerStandIn.Token + " ", server.Url + "/");
            Assert.Equal(ServerStandIn.Token, ConfigService.GetToken());
            Assert.Equal(server.Url, ConfigService.GetBaseUrl());
            await ApiService.SendHeartbeatAsync();
            // The last heartbeat is used because earlier tests may already have sent some.
            Assert.Equal(200, (int)server.Requests("/api/agent/heartbeat").Last()["status"]!);
        }

        [Fact]
        public async Task HeartbeatWithAWrongTokenFailsWithTheServersReason()
        {
            // The wrong token stays saved only until the constructor runs for the next test.
            ConfigService.SaveConfig("wrong-token", server.Url);
            var ex = await Assert.ThrowsAsync<Exception>(ApiService.SendHeartbeatAsync);
            // The exception message carries the status code and the raw response body.
            Assert.Equal("Server returned 401: {\"error\": \"Invalid agent token\"}", ex.Message);
        }

        [Fact]
        public async Task SyncSendsEveryPrinterWithTheDefaultFlagged()
        {
            var installed = PrinterDiscoveryService.GetInstalledPrinterNames();
            Assert.Equal(installed.Count, await ApiService.SyncPrintersAsync());
            var printers = server.Requests("/api/agent/printers").Single()["body"]!["printers"]!;
            Assert.Equal(installed, printers.Select(p => (string)p["name"]!));
            // Only the queue that is the machine's default printer is flagged.
            Assert.Equal(new[] { "PDF" }, printers.Where(p => (bool)p["isDefault"]!).Select(p => (string)p["name"]!));
        }

        [Fact]
        public async Task TwoFileJobIsPrintedReportedAndCleanedUp()
        {
            // This creates local_jobs so the job's row can be read back.
            DatabaseService.InitializeDb();
            File.Copy(CommandTests.Pdf, Path.Combine(server.Folder, "a.pdf"), true);
            // Both entries share a name, which exercises the index prefix. The second entry has an
            // empty printer and 0 copies, so it falls back to the job's "PDF" printer and 1 copy.
            var files = new[]
            {
                new { name = "a.pdf", file = "a.pdf", targetPrinterName = "PDF", copies = 2 },
                new { name = "a.pdf", file = "a.pdf", targetPrinterName = "", copies = 0 }
            };
            server.WriteQueue(new { token = ServerStandIn.Token, jobs = new[] { new { jobId = "job-two-files", printerName = "PDF", copies = 1, files } } });

            Assert.Equal("Job job-two-files: printed 2 file(s)", await PrintJobService.ProcessNextJobAsync());
            // Every status update must echo the lease token from the claim reply.
            var leaseToken = server.Requests("/api/agent/jobs/claim").Last()["reply"]!["leaseToken"];
            // This waits for all three updates: one after each file, then one for completion.
            var updates = server.Requests("/api/agent/jobs/job-two-files/status", 3);
            Assert.Equal(new[] { "PRINTING 1/2", "PRINTING 2/2", "COMPLETED 2/2" }, updates.Select(u => $"{u["body"]!["status"]} {u["body"]!["completedFiles"]}/{u["body"]!["totalFiles"]}"));
            Assert.All(updates, u => Assert.Equal(leaseToken, u["body"]!["leaseToken"]));
            // Cleanup is confirmed only in the final update; the progress updates send false.
            Assert.True((bool)updates[2]["body"]!["localCleanupConfirmed"]!);
            // The job's temp folder is named after its id and must be gone.
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "AutoPrintAgent", "job-two-files")));
            Assert.Equal(("COMPLETED", null), LocalJob("job-two-files"));
        }

        [Fact]
        public async Task JobForAPrinterNotInstalledFailsWithTheReason()
        {
            DatabaseService.InitializeDb();
            File.Copy(CommandTests.Pdf, Path.Combine(server.Folder, "a.pdf"), true);
            // With no files list, the job itself describes the single file.
            server.WriteQueue(new { token = ServerStandIn.Token, jobs = new[] { new { jobId = "job-no-printer", printerName = "NoSuchPrinter", copies = 1, fileName = "a.pdf", file = "a.pdf" } } });

            const string reason = "Printer 'NoSuchPrinter' is not installed";
            Assert.Equal("Job job-no-printer failed: " + reason, await PrintJobService.ProcessNextJobAsync());
            var update = server.Requests("/api/agent/jobs/job-no-printer/status").Single()["body"]!;
            // The failure happens before any progress update, so the single update has 0 completed
            // files. Cleanup is still true because the folder was deleted in the catch.
            Assert.Equal(("FAILED", reason, 0, true), ((string)update["status"]!, (string)update["errorMessage"]!, (int)update["completedFiles"]!, (bool)update["localCleanupConfirmed"]!));
            Assert.Equal(("FAILED", reason), LocalJob("job-no-printer"));
        }

        [Fact]
        public async Task PendingOrderIsReadAndRejectedWithTheReason()
        {
            // The amount is sent as the JSON number 45.5 and read back as the decimal 45.5m.
            server.WriteQueue(new { token = ServerStandIn.Token, orders = new[] { new { id = "o-1", orderNumber = "A-1001", amount = 45.5, upiRefNumber = "412345678901" } } });

            var order = await ApiService.PollForPendingOrderAsync();
            Assert.Equal(("A-1001", 45.5m, "412345678901"), (order!.OrderNumber, order.Amount, order.UpiRefNumber));
            await ApiService.UpdateOrderStatusAsync(order.Id!, "REJECTED", "Blurred scan");
            var body = server.Requests("/api/agent/orders/o-1/status").Single()["body"]!;
            Assert.Equal(("REJECTED", "Blurred scan"), ((string)body["status"]!, (string)body["rejectionReason"]!));
            Assert.Null(await ApiService.PollForPendingOrderAsync());
        }

        private static (string status, string? error) LocalJob(string id)
        {
            using var conn = new SqliteConnection(DatabaseService.GetConnectionString());
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT status, error_message FROM local_jobs WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            using var reader = cmd.ExecuteReader();
            // The row is taken to exist; a missing row would make GetString throw.
            reader.Read();
            // A NULL error_message, as after a successful job, becomes null.
            return (reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1));
        }
    }
}
