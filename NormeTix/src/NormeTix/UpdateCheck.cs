/*
 * Launches an updater executable from a given folder and remembers the last process it started.
 * While that process runs, another check reports Busy instead of starting a second copy. The two
 * TimeSpans are the first delay and the repeat interval for a caller that schedules checks.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace NormeTix
{
    // Starts the product's updater, when it lies in the agent's folder.
    internal sealed class UpdateCheck
    {
        public static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

        private readonly string path;
        private Process running;

        public UpdateCheck(string folder, string updater)
        {
            // A null updater name leaves path null, which makes Available false and Start return
            // Failed.
            path = updater == null ? null : Path.Combine(folder, updater);
        }

        public enum Result { Started, Busy, Failed }

        public bool Available => path != null && File.Exists(path);

        public Result Start(bool interactive)
        {
            if (path == null)
            {
                return Result.Failed;
            }
            if (running != null && !running.HasExited)
            {
                return Result.Busy;
            }
            try
            {
                // Checks started without a user get "/silent"; interactive ones pass no arguments.
                running = Process.Start(path, interactive ? string.Empty : "/silent");
                return Result.Started;
            }
            catch (Win32Exception)
            {
                // Win32Exception is what Process.Start throws when the file cannot be started,
                // e.g. when it is missing.
                return Result.Failed;
            }
        }
    }
}
