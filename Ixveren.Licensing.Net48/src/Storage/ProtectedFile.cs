using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Ixveren.Licensing.Net48.Storage
{
    /// <summary>
    /// A small secret (a refresh token, a cached dongle licence) stored as Windows DPAPI per-user
    /// ciphertext. Writes go to a unique temp file that then replaces the target, so a reader never
    /// sees a half-written file; a file that cannot be read back reads as nothing.
    /// </summary>
    public sealed class ProtectedFile
    {
        private readonly byte[] entropy;

        public ProtectedFile(string path, string purpose)
        {
            // The purpose string is mixed into the DPAPI entropy, so a file written under one
            // purpose fails to unprotect under another, and Read then returns null.
            entropy = Encoding.UTF8.GetBytes("Ixveren.Licensing.Net48/" + purpose + "/v1");
            Path = path;
        }

        public string Path { get; }

        /// <summary>
        /// Returns null when the file is absent, cannot be unprotected for this user, is not valid
        /// JSON or cannot be read; other exceptions still propagate.
        /// </summary>
        public T Read<T>() where T : class
        {
            if (!File.Exists(Path)) return null;
            try
            {
                // CurrentUser scope ties the ciphertext to the Windows user who wrote it; another
                // account reading the same file gets a CryptographicException, so null.
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(Path), entropy, DataProtectionScope.CurrentUser);
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(plain));
            }
            catch (Exception error) when (error is CryptographicException
                                       || error is JsonException
                                       || error is IOException)
            {
                return null;
            }
        }

        public void Write<T>(T value)
        {
            string folder = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            // Serialized as UTF-8 JSON, the same encoding Read decodes with.
            byte[] ciphertext = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)),
                entropy, DataProtectionScope.CurrentUser);
            // Eight hex characters from a fresh GUID keep two concurrent writers from sharing one
            // temp file.
            string temp = Path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            File.WriteAllBytes(temp, ciphertext);
            // Retries up to ten attempts with waits of 50, 100 and so on up to 450 ms, about 2.25
            // s in total; the tenth IOException propagates and leaves the temp file behind.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // File.Replace needs an existing target, so the first write moves the file
                    // instead; the existence check and the move can race, and that IOException is
                    // retried like any other.
                    if (File.Exists(Path)) File.Replace(temp, Path, null, true);
                    else File.Move(temp, Path);
                    break;
                }
                catch (IOException) when (attempt < 10) { System.Threading.Thread.Sleep(50 * attempt); }
            }
        }

        public void Delete()
        {
            if (File.Exists(Path)) File.Delete(Path);
        }
    }

    /// <summary>One file per (software, edition): two products must never share a token.</summary>
    public sealed class StoredLogin
    {
        public string RefreshToken { get; set; } = string.Empty;
        public System.Collections.Generic.List<string> Nodes { get; set; } = new System.Collections.Generic.List<string>();
    }

    /// <summary>One per (software, edition) as well: a cached dongle licence for one product is no licence at all for another.</summary>
    public sealed class CachedDongleToken
    {
        public string Hid { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
    }

    /// <summary>The account's offline licence, kept as an already signed licence token.</summary>
    public sealed class StoredOffline
    {
        public string Licence { get; set; } = string.Empty;
    }

    /// <summary>
    /// The offline licence's anti-rollback state:
    /// <list type="bullet">
    /// <item><description><b>HighWaterMark</b> - the greatest value seen so far.</description></item>
    /// <item><description><b>UsedNonces</b> - nonces already used, the most recent <see cref="MaxUsedNonces"/> of them.</description></item>
    /// <item><description><b>Pending*</b> - the request being answered now.</description></item>
    /// </list>
    /// </summary>
    public sealed class OfflineGuard
    {
        /// <summary>
        /// Only the last 64 nonces are kept, so a nonce older than that is no longer recognised as
        /// used.
        /// </summary>
        public const int MaxUsedNonces = 64;

        public System.DateTimeOffset? HighWaterMark { get; set; }
        public System.Collections.Generic.List<string> UsedNonces { get; set; } = new System.Collections.Generic.List<string>();
        public string PendingNonce { get; set; }
        public System.DateTime? PendingRequestDate { get; set; }

        /// <summary>Raises the watermark to <paramref name="seen"/>; a value not above it leaves it unchanged.</summary>
        public void Raise(System.DateTimeOffset seen)
        {
            // The first value seen always becomes the watermark; later ones only move it forward.
            if (!HighWaterMark.HasValue || seen > HighWaterMark.Value)
            {
                HighWaterMark = seen;
            }
        }

        /// <summary>Remembers a nonce once, dropping the oldest beyond <see cref="MaxUsedNonces"/>.</summary>
        public void UseNonce(string nonce)
        {
            // A duplicate does not refresh its position, so it ages out by when it was first
            // added.
            if (UsedNonces.Contains(nonce)) return;
            UsedNonces.Add(nonce);
            while (UsedNonces.Count > MaxUsedNonces) UsedNonces.RemoveAt(0);
        }
    }

    /// <summary>The account's manually configured outbound proxy.</summary>
    public sealed class StoredProxy
    {
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public Api.ProxySettings ToSettings()
        {
            // Always enabled: a stored proxy exists only when one was configured.
            return new Api.ProxySettings(true, Host, Port, UserName, Password);
        }
    }

    /// <summary>The agent's files: per (software, edition) a protected login, dongle, offline licence and guard, plus the account's proxy.</summary>
    public sealed class AgentFiles
    {
        public AgentFiles(int softwareId, int editionId, string directory = null)
        {
            Directory = directory ?? System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "Ellenex", "Licensing");
            // For software 3 and edition 7 the stem is "3-7.normetix", giving "3-7.normetix.bin",
            // "3-7.normetix.dongle.bin" and so on.
            string stem = System.IO.Path.Combine(Directory, softwareId + "-" + editionId + ".normetix");
            StoredLogin = new ProtectedFile(stem + ".bin", "stored-login");
            Dongle = new ProtectedFile(stem + ".dongle.bin", "dongle");
            // Separate from the login file, so the two have separate lifecycles.
            Offline = new ProtectedFile(stem + ".offline.bin", "offline");
            // Each file has its own purpose string and thus its own entropy, so one file's
            // contents cannot be passed off as another's.
            Guard = new ProtectedFile(stem + ".guard.bin", "offline-guard");
            // The proxy is the account's, not the product's: one file serves every product.
            Proxy = new ProtectedFile(System.IO.Path.Combine(Directory, "normetix.proxy.bin"), "proxy");
            // The "Local\" prefix scopes the mutex name to the current Windows session.
            MutexName = "Local\\Ellenex.NormeTix." + softwareId + "-" + editionId;
        }

        public string Directory { get; }
        public ProtectedFile StoredLogin { get; }
        public ProtectedFile Dongle { get; }
        public ProtectedFile Offline { get; }
        public ProtectedFile Guard { get; }
        public ProtectedFile Proxy { get; }

        /// <summary>
        /// Session-local: every process of this (software, edition) in the same Windows session shares it.
        /// </summary>
        public string MutexName { get; }
    }
}
