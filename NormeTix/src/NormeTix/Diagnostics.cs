/*
 * Manages a per-user diagnostics folder through three kinds of file: a per-process crash marker
 * that is looked up by pid, a debug-until timestamp file, and zip reports. CreateReport packs the
 * agent's logs and an optional crash marker, then deletes the marker. DebugUntil and SetDebug
 * share the timestamp file, which is written with the round-trip "o" format and parsed back with
 * RoundtripKind.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace NormeTix
{
    /// <summary>
    /// Crash reports and debug logging. Files in %LocalAppData%\Ellenex\Licensing\diagnostics:
    /// crash-&lt;pid&gt;.txt, left by the product when that process crashed (read, packed, deleted);
    /// debug-until.txt, the end time of debug logging (written here, read by the product);
    /// report-&lt;time&gt;.zip, the agent's logs and the crash marker (written).
    /// </summary>
    internal sealed class Diagnostics
    {
        /// <summary>
        /// One day: each time debug is switched on, a fresh window ending one day from now starts,
        /// replacing any earlier end time.
        /// </summary>
        private static readonly TimeSpan DebugLength = TimeSpan.FromDays(1);
        private readonly string folder;

        private Diagnostics(string folder)
        {
            this.folder = folder;
        }

        private string DebugFile => Path.Combine(folder, "debug-until.txt");

        public static Diagnostics ForThisMachine() => new Diagnostics(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ellenex", "Licensing", "diagnostics"));

        /// <summary>
        /// Returns the marker's full path, or null when that process left no marker.
        /// </summary>
        public string PendingCrash(int pid)
        {
            var marker = Path.Combine(folder, "crash-" + pid + ".txt");
            return File.Exists(marker) ? marker : null;
        }

        /// <summary>
        /// Builds the zip first and deletes the crash marker only after the archive is closed, so a
        /// failure while zipping leaves the marker for a later attempt.
        /// </summary>
        public string CreateReport(string crashMarker)
        {
            Directory.CreateDirectory(folder);
            // The name has one-second resolution: a report at 14:03:07 on 2 March 2024 becomes
            // report-20240302-140307.zip.
            var path = Path.Combine(folder, "report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // With no agent log folder, the report holds only the crash marker, or nothing at
                // all.
                if (AgentLog.Folder != null)
                {
                    foreach (var log in Directory.GetFiles(AgentLog.Folder, "normetix-*.log"))
                    {
                        zip.CreateEntryFromFile(log, Path.GetFileName(log));
                    }
                }
                if (crashMarker != null)
                {
                    zip.CreateEntryFromFile(crashMarker, Path.GetFileName(crashMarker));
                }
            }
            if (crashMarker != null)
            {
                File.Delete(crashMarker);
            }
            return path;
        }

        public static void ShowInExplorer(string path) => System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");

        /// <summary>
        /// Returns null when the file is missing, cannot be parsed, or holds a time already passed,
        /// so an expired window reads the same as off.
        /// </summary>
        public DateTime? DebugUntil()
        {
            return File.Exists(DebugFile)
                   && DateTime.TryParse(File.ReadAllText(DebugFile), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var until)
                   && until > DateTime.Now
                ? until
                : (DateTime?)null;
        }

        public DateTime? SetDebug(bool on)
        {
            if (!on)
            {
                // Switching off removes the file rather than writing a past time.
                File.Delete(DebugFile);
                return null;
            }
            Directory.CreateDirectory(folder);
            // Local time: switching on at 10:00 yields 10:00 the next day, stored as local time
            // with its offset.
            var until = DateTime.Now.Add(DebugLength);
            File.WriteAllText(DebugFile, until.ToString("o", CultureInfo.InvariantCulture));
            return until;
        }
    }
}
