/*
 * Keeps a list of remembered sign-in accounts in a protected index file beside the legacy
 * stored-login file, plus one protected stored-login file per account. File names and lock names
 * for an account come from Key, a short hash of the trimmed, lower-cased email, so differently
 * cased addresses share one file. Every index change goes through Update, which holds a named
 * mutex across read, change and write so processes using the same mutex name do not lose each
 * other's edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ixveren.Licensing.Net48.Agent;
namespace Ixveren.Licensing.Net48.Storage;
public sealed class AccountIndex
{
    public List<RememberedAccount> Accounts { get; set; } = new();
    public bool AutoSignIn { get; set; }
    public string? Last { get; set; }
}
public sealed class AccountBook
{
    private readonly AgentFiles files;
    private readonly ProtectedFile index;
    private readonly Func<string, IStoredLoginLock> lockFactory;
    private readonly string stem;
    /// <summary>
    /// How long Update waits for the index mutex before giving up and returning false.
    /// </summary>
    internal TimeSpan IndexLockTimeout { get; set; } = TimeSpan.FromSeconds(5);
    public AccountBook(AgentFiles files, Func<string, IStoredLoginLock>? lockFactory = null)
    {
        this.files = files ?? throw new ArgumentNullException(nameof(files));
        this.lockFactory = lockFactory ?? (name => new NamedStoredLoginLock(name));
        // Drops the last four characters, the .bin suffix, so login.bin gives the stem login and
        // the index login.accounts.bin.
        stem = files.StoredLogin.Path.Substring(0, files.StoredLogin.Path.Length - ".bin".Length);
        index = new ProtectedFile(stem + ".accounts.bin", "accounts");
    }
    internal string IndexMutexName => files.MutexName + ".accounts";
    public ProtectedFile Legacy => files.StoredLogin;
    public AccountIndex Read() => index.Read<AccountIndex>() ?? new AccountIndex();
    public ProtectedFile FileFor(string email) => new(stem + "." + Key(email) + ".bin", "stored-login");
    public IStoredLoginLock LockFor(string email) => lockFactory(files.MutexName + "." + Key(email));
    public bool HasStoredLogin(string email)
    {
        var stored = FileFor(email).Read<StoredLogin>();
        // An account counts as stored only if its file yields a non-empty refresh token; a null
        // read result gives false.
        return stored?.RefreshToken is { Length: > 0 };
    }
    public bool Remember(string email, DateTime nowUtc)
    {
        var cleaned = Normalise(email);
        return Update(i =>
        {
            // Removing every case-insensitive match and then inserting at the front keeps one
            // entry per address, with the most recent first.
            i.Accounts.RemoveAll(a => Same(a.Email, cleaned));
            i.Accounts.Insert(0, new RememberedAccount { Email = cleaned, LastUsedUtc = nowUtc });
            i.Last = cleaned;
        });
    }
    public bool Forget(string email)
    {
        // The file is deleted before the index update, so it is gone even when the mutex times out
        // and false is returned.
        FileFor(email).Delete();
        return Update(i =>
        {
            i.Accounts.RemoveAll(a => Same(a.Email, email));
            // If the forgotten account was Last, Last moves to the first remaining entry, or to
            // null when none remain.
            if (i.Last is { } name && Same(name, email)) i.Last = i.Accounts.FirstOrDefault()?.Email;
        });
    }
    public bool SetAutoSignIn(bool on) => Update(i => i.AutoSignIn = on);
    private bool Update(Action<AccountIndex> change)
    {
        using var mutex = new Mutex(false, IndexMutexName);
        // An abandoned mutex still passes ownership to this thread, so the update goes ahead.
        try { if (!mutex.WaitOne(IndexLockTimeout)) return false; }
        catch (AbandonedMutexException) { }
        try
        {
            var current = Read();
            change(current);
            index.Write(current);
            return true;
        }
        finally { mutex.ReleaseMutex(); }
    }
    public static string Key(string email)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Normalise(email).ToLowerInvariant()));
        var hex = new StringBuilder(16);
        // Only the first 8 hash bytes are kept, giving 16 lower-case hex characters.
        for (var i = 0; i < 8; i++) hex.Append(hash[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        return hex.ToString();
    }
    private static string Normalise(string email) => (email ?? throw new ArgumentNullException(nameof(email))).Trim();
    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
public sealed class RememberedAccount
{
    public string Email { get; set; } = string.Empty;
    public DateTime LastUsedUtc { get; set; }
}
