using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ixveren.Licensing.Net48.Config;

namespace NormeTix
{
    /// <summary>What the agent talks to and trusts.</summary>
    internal sealed class AgentConfig
    {
        /// <summary>The one cloud entry, embedded rather than configured.</summary>
        public static readonly System.Uri ProductionNode = new System.Uri("https://licences.vendor.example/");

        private AgentConfig(IReadOnlyList<System.Uri> nodes, IReadOnlyDictionary<string, string> keys,
                            IReadOnlyList<string> legacyRoots, string dataDirectory)
        {
            Nodes = nodes;
            TrustedKeys = keys;
            LegacyRoots = legacyRoots;
            DataDirectory = dataDirectory;
        }

        /// <summary>The entries the agent talks to.</summary>
        public IReadOnlyList<System.Uri> Nodes { get; }

        /// <summary>The kid=pem set of trusted keys, embedded in the assembly.</summary>
        public IReadOnlyDictionary<string, string> TrustedKeys { get; }

        /// <summary>The roots a pre-account install stored its data under.</summary>
        public IReadOnlyList<string> LegacyRoots { get; }

        /// <summary>Agent-owned mutable state.</summary>
        public string DataDirectory { get; }

        /// <summary>Production always; embedded trust only — no file, no environment to drift.</summary>
        public static AgentConfig Load()
        {
            var keys = EmbeddedKeys();
            // A single node. Keys pass through the release policy. Legacy roots and the data
            // directory are null, and AgentLog.Init falls back to LocalAppData when given null.
            return new AgentConfig(new[] { ProductionNode }, TrustedKeyPolicy.ForRelease(keys), null, null);
        }

        private static Dictionary<string, string> EmbeddedKeys()
        {
            var assembly = typeof(AgentConfig).Assembly;
            // Ordinal, so kids differ by case.
            var keys = new Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach (var name in assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith("Keys.", System.StringComparison.Ordinal) && n.EndsWith(".pem", System.StringComparison.Ordinal)))
            {
                // Keys.<kid>.pem — the kid is the exact middle, '.' and all; nothing else is a key.
                var kid = name.Substring("Keys.".Length, name.Length - "Keys.".Length - ".pem".Length);
                using (var stream = assembly.GetManifestResourceStream(name))
                using (var reader = new StreamReader(stream))
                {
                    // Resource names are unique, so each kid is read once.
                    keys[kid] = reader.ReadToEnd();
                }
            }
            return keys;
        }
    }
}
