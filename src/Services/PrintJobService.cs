using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace AutoPrintAgent.Services
{
    /// <summary>
    /// The print job flow: claim, download, print each file through a child process of this same
    /// exe (so that a crash or hang in a printer driver cannot take the dashboard down with it),
    /// report progress with the lease token, and clean up the local files.
    /// </summary>
    public static class PrintJobService
    {
        /// <summary>
        /// Claims the next job and prints all its files, keeping the job's row in local_jobs.
        /// Returns a line for the dashboard, or null when no job was waiting.
        /// </summary>
        public static async Task<string?> ProcessNextJobAsync()
        {
            var job = await ApiService.PollForJobAsync();
            if (job?.JobId == null) return null;
            string jobId = job.JobId;

            // A job without a file list is one file, described by the job itself.
            var files = job.Files?.Count > 0 ? job.Files : new List<JobFileItem>
            {
                new JobFileItem { Name = job.FileName, DownloadUrl = job.DownloadUrl, TargetPrinterName = job.PrinterName, Copies = job.Copies }
            };
            string folder = Path.Combine(Path.GetTempPath(), "AutoPrintAgent", Path.GetFileName(jobId));
            SaveLocalJob(jobId, "PRINTING", folder, job.PrinterName, null);
            int completed = 0;
            try
            {
                Directory.CreateDirectory(folder);
                foreach (var file in files)
                {
                    // The index keeps two files of the same name apart.
                    string path = Path.Combine(folder, $"{completed + 1}_{Path.GetFileName(file.Name)}");
                    await ApiService.DownloadFileAsync(file.DownloadUrl ?? "", path);
                    string printer = string.IsNullOrEmpty(file.TargetPrinterName) ? job.PrinterName ?? "" : file.TargetPrinterName!;
                    int copies = file.Copies > 0 ? file.Copies : job.Copies;
                    await RunAgentCommandAsync("print", path, printer, copies.ToString());
                    completed++;
                    await ApiService.UpdateJobStatusAsync(jobId, "PRINTING", null, false, completed, files.Count, job.LeaseToken);
                }
                bool cleaned = DeleteFolder(folder);
                await ApiService.UpdateJobStatusAsync(jobId, "COMPLETED", null, cleaned, completed, files.Count, job.LeaseToken);
                SaveLocalJob(jobId, "COMPLETED", folder, job.PrinterName, null);
                return $"Job {jobId}: printed {completed} file(s)";
            }
            catch (Exception ex)
            {
                bool cleaned = DeleteFolder(folder);
                SaveLocalJob(jobId, "FAILED", folder, job.PrinterName, ex.Message);
                await ApiService.UpdateJobStatusAsync(jobId, "FAILED", ex.Message, cleaned, completed, files.Count, job.LeaseToken);
                return $"Job {jobId} failed: {ex.Message}";
            }
        }

        // Answers whether the folder is gone.
        private static bool DeleteFolder(string folder)
        {
            try
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            catch (Exception ex)
            {
                Logger.Log("Cleanup of " + folder + " failed: " + ex.Message);
            }
            return !Directory.Exists(folder);
        }

        private static void SaveLocalJob(string id, string status, string filePath, string? printerName, string? errorMessage)
        {
            try
            {
                using var conn = new SqliteConnection(DatabaseService.GetConnectionString());
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    INSERT INTO local_jobs (id, status, file_path, printer_name, error_message)
                    VALUES ($id, $status, $filePath, $printerName, $errorMessage)
                    ON CONFLICT(id) DO UPDATE SET status = excluded.status, error_message = excluded.error_message;
                ";
                cmd.Parameters.AddWithValue("$id", id);
                cmd.Parameters.AddWithValue("$status", status);
                cmd.Parameters.AddWithValue("$filePath", filePath);
                cmd.Parameters.AddWithValue("$printerName", (object?)printerName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$errorMessage", (object?)errorMessage ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The local record is a log of what happened; a failure to write it does not stop
                // the job.
                Logger.Log("local_jobs write failed for " + id + ": " + ex.Message);
            }
        }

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
