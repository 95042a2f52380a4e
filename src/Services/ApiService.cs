/*
 * Talks to the configured print server over JSON HTTP. It reports that the agent is alive and
 * which printers are installed, claims print jobs and pending orders, posts their status back, and
 * downloads job files. Every call builds its request through CreateRequest, which rereads the
 * saved base URL and token from ConfigService, so newly saved settings apply to the next request
 * without a restart. All requests share one HttpClient with a 15-second timeout. Heartbeat,
 * printer sync and download throw an exception carrying the status code and body when the response
 * fails, while both poll methods return null instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace AutoPrintAgent.Services
{
    /// <summary>
    /// Envelope for the pending-order reply; the order sits under an "order" key, and Order is null
    /// when the reply has none.
    /// </summary>
    public class PendingOrderResult
    {
        [JsonProperty("order")]
        public OrderResponse? Order { get; set; }
    }

    public class OrderResponse
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("orderNumber")]
        public string? OrderNumber { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("paymentMethod")]
        public string? PaymentMethod { get; set; }

        [JsonProperty("upiRefNumber")]
        public string? UpiRefNumber { get; set; }

        [JsonProperty("filesCount")]
        public int FilesCount { get; set; }

        [JsonProperty("totalPages")]
        public int TotalPages { get; set; }

        /// <summary>
        /// Kept as a single string rather than parsed into items, unlike JobResponse.Files.
        /// </summary>
        [JsonProperty("files")]
        public string? Files { get; set; }
    }

    public class JobResponse
    {
        [JsonProperty("jobId")]
        public string? JobId { get; set; }

        [JsonProperty("downloadUrl")]
        public string? DownloadUrl { get; set; }

        [JsonProperty("printerName")]
        public string? PrinterName { get; set; }

        [JsonProperty("copies")]
        public int Copies { get; set; }

        [JsonProperty("fileName")]
        public string? FileName { get; set; }

        [JsonProperty("mimeType")]
        public string? MimeType { get; set; }

        [JsonProperty("fileSizeBytes")]
        public long FileSizeBytes { get; set; }

        [JsonProperty("orderNumber")]
        public string? OrderNumber { get; set; }

        /// <summary>
        /// UpdateJobStatusAsync has a leaseToken parameter for sending this value back with status
        /// updates.
        /// </summary>
        [JsonProperty("leaseToken")]
        public string? LeaseToken { get; set; }

        [JsonProperty("totalFiles")]
        public int TotalFiles { get; set; }

        [JsonProperty("files")]
        public List<JobFileItem>? Files { get; set; }
    }

    public class JobFileItem
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("downloadUrl")]
        public string? DownloadUrl { get; set; }

        [JsonProperty("targetPrinterName")]
        public string? TargetPrinterName { get; set; }

        [JsonProperty("copies")]
        public int Copies { get; set; }

        [JsonProperty("mimeType")]
        public string? MimeType { get; set; }
    }

    public static class ApiService
    {
        /// <summary>
        /// One client is shared by every call, and its 15-second timeout bounds each request,
        /// downloads included.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private static HttpRequestMessage CreateRequest(HttpMethod method, string endpoint)
        {
            // A null or blank token leaves the request without an Authorization header.
            var token = (ConfigService.GetToken() ?? "").Trim();
            var baseUrl = (ConfigService.GetBaseUrl() ?? "http://localhost:3000").Trim().TrimEnd('/');
            // Trailing slashes on the base and leading slashes on the endpoint are stripped before
            // a single slash joins them, so a base ending in / plus an endpoint starting with //
            // still joins with one slash.
            var path = "/" + endpoint.TrimStart('/');
            var req = new HttpRequestMessage(method, baseUrl + path);
            if (!string.IsNullOrEmpty(token))
            {
                req.Headers.Add("Authorization", "Bearer " + token);
            }
            return req;
        }

        // Send heartbeat with detailed error trace
        public static async Task SendHeartbeatAsync()
        {
            var req = CreateRequest(HttpMethod.Post, "/api/agent/heartbeat");
            var payload = new { status = "ONLINE" };
            req.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

            var response = await client.SendAsync(req);
            if (!response.IsSuccessStatusCode)
            {
                var txt = await response.Content.ReadAsStringAsync();
                // The server's body is put into the message so callers that log it see the
                // server's own reason.
                throw new Exception($"Server returned {(int)response.StatusCode}: {txt}");
            }
        }

        // Sync printers with detailed error trace
        public static async Task<int> SyncPrintersAsync()
        {
            var defaultPrinter = PrinterDiscoveryService.GetDefaultPrinterName();
            var printerNames = PrinterDiscoveryService.GetInstalledPrinterNames();

            var printerObjects = new List<object>();
            foreach (var name in printerNames)
            {
                // isDefault compares names case-insensitively; if the default name is null, the
                // comparison is false for every entry.
                printerObjects.Add(new
                {
                    name = name,
                    status = "ONLINE",
                    isDefault = name.Equals(defaultPrinter, StringComparison.OrdinalIgnoreCase)
                });
            }

            // An empty printer list is still posted, as an empty printers array.
            var payload = new
            {
                printers = printerObjects
            };

            var req = CreateRequest(HttpMethod.Post, "/api/agent/printers");
            req.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

            var response = await client.SendAsync(req);
            if (!response.IsSuccessStatusCode)
            {
                var txt = await response.Content.ReadAsStringAsync();
                throw new Exception($"Server returned {(int)response.StatusCode}: {txt}");
            }

            // The count is returned only after a successful post; a failed post throws before this
            // line.
            return printerObjects.Count;
        }

        public static async Task<JobResponse?> PollForJobAsync()
        {
            var req = CreateRequest(HttpMethod.Post, "/api/agent/jobs/claim");
            var response = await client.SendAsync(req);
            // A non-success status is returned as null rather than thrown, so callers must read
            // null as "no job claimed".
            if (!response.IsSuccessStatusCode) return null;

            var content = await response.Content.ReadAsStringAsync();

            // Parse the full job response with top-level leaseToken and multi-file array
            return JsonConvert.DeserializeObject<JobResponse>(content);
        }

        public static async Task UpdateJobStatusAsync(string jobId, string status, string? errorMessage = null, bool localCleanupConfirmed = false, int completedFiles = 0, int totalFiles = 1, string? leaseToken = null)
        {
            var req = CreateRequest(HttpMethod.Post, $"/api/agent/jobs/{jobId}/status");
            // errorMessage is sent under both errorMessage and failureReason; with the defaults, a
            // call reports 0 of 1 files completed.
            var payload = new
            {
                status,
                errorMessage,
                failureReason = errorMessage,
                localCleanupConfirmed,
                completedFiles,
                totalFiles,
                leaseToken
            };
            req.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            await client.SendAsync(req);
        }

        /// <summary>
        /// Saves a job file to destinationPath. A relative URL goes to the configured server with
        /// the token; an absolute one is fetched as it is, so the token never reaches another host.
        /// </summary>
        public static async Task DownloadFileAsync(string url, string destinationPath)
        {
            bool isAbsolute = Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            // Relative paths and absolute addresses with a non-http scheme both go through
            // CreateRequest, so they are joined onto the configured base URL.
            var req = isAbsolute ? new HttpRequestMessage(HttpMethod.Get, uri) : CreateRequest(HttpMethod.Get, url);
            var response = await client.SendAsync(req);
            // The status check comes before File.Create, so a failed response neither creates nor
            // overwrites anything at destinationPath.
            if (!response.IsSuccessStatusCode)
            {
                var txt = await response.Content.ReadAsStringAsync();
                throw new Exception($"Server returned {(int)response.StatusCode}: {txt}");
            }
            // File.Create replaces any existing file at the path; the stream is closed when the
            // method returns after the copy.
            using var file = File.Create(destinationPath);
            await response.Content.CopyToAsync(file);
        }

        // --- QUEUE MONITORING ---
        public static async Task<OrderResponse?> PollForPendingOrderAsync()
        {
            var req = CreateRequest(HttpMethod.Get, "/api/agent/orders/pending");
            var response = await client.SendAsync(req);
            if (!response.IsSuccessStatusCode) return null;

            var content = await response.Content.ReadAsStringAsync();
            var parsed = JsonConvert.DeserializeObject<PendingOrderResult>(content);
            // Null when the request fails or the reply carries no order.
            return parsed?.Order;
        }

        public static async Task UpdateOrderStatusAsync(string orderId, string status, string? rejectionReason = null)
        {
            var req = CreateRequest(HttpMethod.Post, $"/api/agent/orders/{orderId}/status");
            // A null rejectionReason is still serialized, as a JSON null.
            var payload = new { status, rejectionReason };
            req.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            await client.SendAsync(req);
        }
    }
}
