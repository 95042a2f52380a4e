using System;
using System.Linq;
using System.Threading.Tasks;
using AutoPrintAgent.Services;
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
            ConfigService.SaveConfig(ServerStandIn.Token, server.Url + "/");
        }

        [Fact]
        public async Task SavedConfigIsUsedByTheNextCall()
        {
            ConfigService.SaveConfig(" " + ServerStandIn.Token + " ", server.Url + "/");
            Assert.Equal(ServerStandIn.Token, ConfigService.GetToken());
            Assert.Equal(server.Url, ConfigService.GetBaseUrl());
            await ApiService.SendHeartbeatAsync();
            Assert.Equal(200, (int)server.Requests("/api/agent/heartbeat").Last()["status"]!);
        }

        [Fact]
        public async Task HeartbeatWithAWrongTokenFailsWithTheServersReason()
        {
            ConfigService.SaveConfig("wrong-token", server.Url);
            var ex = await Assert.ThrowsAsync<Exception>(ApiService.SendHeartbeatAsync);
            Assert.Equal("Server returned 401: {\"error\": \"Invalid agent token\"}", ex.Message);
        }

        [Fact]
        public async Task SyncSendsEveryPrinterWithTheDefaultFlagged()
        {
            var installed = PrinterDiscoveryService.GetInstalledPrinterNames();
            Assert.Equal(installed.Count, await ApiService.SyncPrintersAsync());
            var printers = server.Requests("/api/agent/printers").Single()["body"]!["printers"]!;
            Assert.Equal(installed, printers.Select(p => (string)p["name"]!));
            Assert.Equal(new[] { "PDF" }, printers.Where(p => (bool)p["isDefault"]!).Select(p => (string)p["name"]!));
        }
    }
}
