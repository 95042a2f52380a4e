/*
 * Keeps the agent's settings in a JSON file under the user's application data folder, and its
 * autostart entry in the Windows Run registry key. Each getter rereads and parses the file. A
 * missing or unreadable file yields null, which the getters turn into an empty token and the
 * localhost base URL. Both save methods start from the current file contents so that the field
 * they do not set is kept, then rewrite the whole file.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace AutoPrintAgent.Services
{
    public static class ConfigService
    {
        private static readonly string ConfigFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AutoPrint"
        );

        private static readonly string ConfigPath = Path.Combine(ConfigFolder, "config.json");

        public class ConfigData
        {
            public string? ApiToken { get; set; }
            /// <summary>
            /// This default also applies when the file exists but has no base URL property.
            /// </summary>
            public string ApiBaseUrl { get; set; } = "http://localhost:3000";
        }

        public static string GetToken()
        {
            var config = GetConfig();
            return config?.ApiToken ?? string.Empty;
        }

        public static string GetBaseUrl()
        {
            var config = GetConfig();
            return config?.ApiBaseUrl ?? "http://localhost:3000";
        }

        public static void SaveToken(string token)
        {
            // Keeps any saved base URL; the token is stored exactly as given, without the trimming
            // that SaveConfig applies.
            var config = GetConfig() ?? new ConfigData();
            config.ApiToken = token;

            if (!Directory.Exists(ConfigFolder))
                Directory.CreateDirectory(ConfigFolder);

            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        public static string NormalizeBaseUrl(string? url)
        {
            // Blank or unparsable input falls back to the localhost default rather than throwing.
            if (string.IsNullOrWhiteSpace(url)) return "http://localhost:3000";
            var trimmed = url.Trim();
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            {
                bool isLocal = uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || uri.Host == "127.0.0.1" || uri.Host == "[::1]";
                // Non-local http addresses are moved to https: port 80 becomes 443, which is then
                // the default and drops out of the text, while a port such as 8080 is kept. Local
                // hosts keep http.
                if (!isLocal && uri.Scheme == Uri.UriSchemeHttp)
                {
                    var builder = new UriBuilder(uri)
                    {
                        Scheme = Uri.UriSchemeHttps,
                        Port = uri.Port == 80 ? 443 : uri.Port
                    };
                    // ToString adds a slash after a bare host, which TrimEnd removes so that
                    // CreateRequest's path join keeps a single slash.
                    return builder.Uri.ToString().TrimEnd('/');
                }
                return uri.ToString().TrimEnd('/');
            }
            return "http://localhost:3000";
        }

        public static void SaveConfig(string token, string baseUrl)
        {
            var config = GetConfig() ?? new ConfigData();
            config.ApiToken = token?.Trim() ?? string.Empty;
            config.ApiBaseUrl = NormalizeBaseUrl(baseUrl);

            if (!Directory.Exists(ConfigFolder))
                Directory.CreateDirectory(ConfigFolder);

            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        public static bool IsAutoStartEnabled()
        {
            try
            {
                using var userRunKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false);
                // The per-user value is checked first, then the machine-wide one; either counts as
                // enabled, and a registry error reads as disabled.
                if (userRunKey?.GetValue("AutoPrintAgent") != null) return true;

                using var machineRunKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false);
                return machineRunKey?.GetValue("AutoPrintAgent") != null;
            }
            catch
            {
                return false;
            }
        }

        public static void SetAutoStart(bool enabled)
        {
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (key == null) return;

                    if (enabled)
                    {
                        string exePath = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? Application.ExecutablePath;
                        // The quotes keep a path with spaces intact, and --minimized makes Main
                        // pass startMinimized to the dashboard.
                        key.SetValue("AutoPrintAgent", $"\"{exePath}\" --minimized");
                    }
                    else
                    {
                        // Only the per-user value is removed; false means a missing value is not
                        // an error.
                        key.DeleteValue("AutoPrintAgent", false);
                    }
                }
            }
            catch { }
        }

        private static ConfigData? GetConfig()
        {
            if (!File.Exists(ConfigPath)) return null;
            try
            {
                var json = File.ReadAllText(ConfigPath);
                return JsonConvert.DeserializeObject<ConfigData>(json);
            }
            catch
            {
                return null;
            }
        }
    }
}
