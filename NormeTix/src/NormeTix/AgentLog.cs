using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace NormeTix
{
    /// <summary>
    /// The agent's own record of what failed and where, kept in an agent-owned, user-writable
    /// folder under the data directory.
    /// </summary>
    internal static class AgentLog
    {
        private static readonly object Sync = new object();
        private static string folder;

        /// <summary>Where the log lives.</summary>
        public static string Folder { get { return folder; } }

        /// <summary>
        /// Picks the folder, creates it, and sweeps files older than two weeks. A null data
        /// directory falls back to Ellenex\Licensing under LocalAppData.
        /// </summary>
        public static void Init(string dataDirectory)
        {
            // With a null directory the folder is LocalAppData\Ellenex\Licensing\logs. Otherwise
            // it is <dataDirectory>\logs.
            folder = Path.Combine(dataDirectory
                                  ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                  "Ellenex", "Licensing"), "logs");
            try
            {
                Directory.CreateDirectory(folder);
                // Two weeks is past every bug report the team will ever take.
                foreach (var stale in Directory.GetFiles(folder, "normetix-*.log"))
                {
                    // Compared by last write time in UTC. A file still being appended to is never
                    // swept.
                    if (File.GetLastWriteTimeUtc(stale) < DateTime.UtcNow.AddDays(-14))
                    {
                        File.Delete(stale);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // No writable log location is survivable: the agent must start regardless. A stale
                // file that cannot be swept keeps the folder, so it does not silence every later run.
                if (!Directory.Exists(folder)) folder = null;
            }
        }

        /// <summary>
        /// Appends "timestamp [thread] message". A failing log write is ignored so it never
        /// stops the agent.
        /// </summary>
        public static void Write(string message)
        {
            // After a failed Init every write is dropped silently.
            if (folder == null) return;
            // Local time with invariant culture, so the digits and separators are fixed whatever
            // the user's locale.
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                       " [" + Environment.CurrentManagedThreadId + "] " + message +
                       Environment.NewLine;
            // The lock serialises appends from threads in this process only.
            lock (Sync)
            {
                try
                {
                    // One file per day.
                    File.AppendAllText(Path.Combine(folder, "normetix-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"),
                                       line, Encoding.UTF8);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
