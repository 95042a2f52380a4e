using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AutoPrintAgent.Tests
{
    /// <summary>
    /// Runs stubs/server.py on a free port with a queue file in a new folder, and collects the
    /// JSON line it prints for each request.
    /// </summary>
    public sealed class ServerStandIn : IDisposable
    {
        public const string Token = "shop-token";
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        public readonly string Url;
        private readonly Process process;
        private readonly List<JObject> requests = new List<JObject>();

        public ServerStandIn()
        {
            WriteQueue(new { token = Token });
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "server.py");
            var info = new ProcessStartInfo("python3", $"\"{script}\" \"{Path.Combine(Folder, "queue.json")}\" 0") { UseShellExecute = false, RedirectStandardOutput = true };
            process = Process.Start(info)!;
            Url = JObject.Parse(process.StandardOutput.ReadLine()!).Value<string>("listening")!;
            new Thread(() =>
            {
                string? line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    lock (requests) requests.Add(JObject.Parse(line));
            }) { IsBackground = true }.Start();
        }

        public void WriteQueue(object queue) => File.WriteAllText(Path.Combine(Folder, "queue.json"), JsonConvert.SerializeObject(queue));

        /// <summary>The bodies of the requests to this path so far, waiting up to 5 s for count of them.</summary>
        public List<JObject> Requests(string path, int count = 1)
        {
            for (int i = 0; ; i++)
            {
                List<JObject> found;
                lock (requests) found = requests.Where(r => (string?)r["path"] == path).ToList();
                if (found.Count >= count || i == 50) return found;
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            process.Kill();
            Directory.Delete(Folder, true);
        }
    }
}
