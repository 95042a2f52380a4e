/*
 * Creates the local SQLite store in the same AutoPrint folder as the config file. InitializeDb
 * makes the folder if needed, opens the database, which SQLite creates on first open, and adds the
 * local_jobs table. The IF NOT EXISTS guard makes repeated calls harmless and leaves existing rows
 * untouched.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace AutoPrintAgent.Services
{
    public static class DatabaseService
    {
        private static readonly string DbPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AutoPrint",
            "agent.db"
        );

        public static string GetConnectionString()
        {
            return $"Data Source={DbPath}";
        }

        public static void InitializeDb()
        {
            string? dir = Path.GetDirectoryName(DbPath);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir!);

            using var conn = new SqliteConnection(GetConnectionString());
            conn.Open();

            // LOCAL OFFLINE DATABASE SQL CREATION
            var cmd = conn.CreateCommand();
            // id is a text primary key, so a second row with the same id is rejected; created_at
            // is filled in automatically at insert.
            cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS local_jobs (
                        id TEXT PRIMARY KEY,
                        status TEXT NOT NULL,
                        file_path TEXT,
                        printer_name TEXT,
                        error_message TEXT,
                        created_at DATETIME DEFAULT CURRENT_TIMESTAMP
                    );
                ";
            cmd.ExecuteNonQuery();
        }
    }
}
