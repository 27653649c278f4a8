/*
 * Tests storage. It covers ProtectedFile round trips and their binding to a purpose, and the
 * account book that keys stored logins by normalized email. It also covers reading and deleting
 * the older client's login and proxy files from the documents and roaming folders under the rig.
 */
using System;
using System.IO;
using System.Linq;
using Ixveren.Licensing.Net48.Legacy;
using Ixveren.Licensing.Net48.Storage;
using Xunit;

namespace Ixveren.Licensing.Net48.Tests;

public class StorageTests
{
    [Fact]
    public void ProtectedFileReadsBackOnlyUnderItsPurpose()
    {
        using var rig = new Rig();
        var file = rig.Files.StoredLogin;
        // An absent file reads as null.
        Assert.Null(file.Read<StoredLogin>());
        file.Write(new StoredLogin { RefreshToken = "r-1", Nodes = { "https://a/" } });
        Assert.Equal("https://a/", file.Read<StoredLogin>().Nodes.Single());
        file.Write(new StoredLogin { RefreshToken = "r-2" });
        Assert.Equal("r-2", file.Read<StoredLogin>().RefreshToken);
        // The same file opened under another purpose does not read back.
        Assert.Null(new ProtectedFile(file.Path, "dongle").Read<StoredLogin>());
    }

    [Fact]
    public void AccountBookKeepsOneEntryPerAccount()
    {
        using var rig = new Rig();
        var book = rig.Accounts;
        // Emails are trimmed and lowercased, so the three calls name two accounts. The list keeps
        // first-seen order, and Last follows the latest call.
        Assert.True(book.Remember("Ana@Example.com ", DateTime.UtcNow));
        book.Remember("bo@example.com", DateTime.UtcNow);
        book.Remember(" ana@example.com", DateTime.UtcNow);
        // FileFor and HasStoredLogin normalize the email the same way.
        book.FileFor("ANA@example.com").Write(new StoredLogin { RefreshToken = "r" });
        Assert.True(book.HasStoredLogin(" ana@EXAMPLE.com"));
        Assert.True(book.SetAutoSignIn(true));
        var index = book.Read();
        Assert.Equal(new[] { "ana@example.com", "bo@example.com" }, index.Accounts.Select(a => a.Email));
        Assert.Equal(("ana@example.com", true), (index.Last, index.AutoSignIn));
        // Forgetting also removes the stored login, and Last moves to the remaining account.
        Assert.True(book.Forget("ANA@example.com"));
        Assert.False(book.HasStoredLogin("ana@example.com"));
        index = book.Read();
        Assert.Equal(("bo@example.com", 1), (index.Last, index.Accounts.Count));
    }

    /// <summary>
    /// Writes an older-client file under the given root, in the subfolder the legacy reader looks
    /// in.
    /// </summary>
    static void Put(Rig rig, string root, string name, string xml)
    {
        var folder = Path.Combine(rig.Folder, root, "IxverenCAD");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name), xml);
    }

    [Fact]
    public void LegacyLoginIsReadFromEitherFileAndDeleted()
    {
        using var rig = new Rig();
        Put(rig, "roaming", "login.data.xml", "<licence_root><login-data login=' old@example.com ' pass=' pw '/></licence_root>");
        // The login is trimmed, but the password keeps its spaces.
        Assert.Equal(new LegacyCredentials("old@example.com", " pw "), rig.Legacy.ReadCredentials());
        Put(rig, "documents", "enviroment.status", "<licence_root><user>ana@example.com</user><pass>secret</pass></licence_root>");
        // Once both files exist, the documents file wins.
        Assert.Equal(new LegacyCredentials("ana@example.com", "secret"), rig.Legacy.ReadCredentials());
        // The result counts the files deleted, one per folder.
        Assert.Equal(2, rig.Legacy.DeleteLoginFiles());
        Assert.Null(rig.Legacy.ReadCredentials());
    }

    [Fact]
    public void LegacyLoginIsReadFromAFolderWithPercentInItsName()
    {
        using var rig = new Rig();
        // The percent sign in the folder name must be taken literally, not as an escape.
        Put(rig, "docs%41", "login.data.xml", "<licence_root><login-data login='old@example.com' pass='pw'/></licence_root>");
        var legacy = new LegacyFiles(roots: new[] { Path.Combine(rig.Folder, "docs%41") });
        Assert.Equal(new LegacyCredentials("old@example.com", "pw"), legacy.ReadCredentials());
    }

    /// <summary>
    /// 1 and true, in any case, turn the proxy on, while false, 0 and no leave it off. Documents is
    /// checked before roaming, and the server name is trimmed.
    /// </summary>
    [Theory]
    [InlineData("false", "1", "roaming")]
    [InlineData("TRUE", "true", "documents")]
    [InlineData("0", "no", null)]
    public void LegacyProxyIsTheFirstEnabledOne(string documents, string roaming, string? expected)
    {
        using var rig = new Rig();
        foreach (var (root, use) in new[] { ("documents", documents), ("roaming", roaming) })
            Put(rig, root, "proxy.data.xml", $"<proxy-data useproxy='{use}' server=' {root}.proxy ' port='8080'/>");
        var proxy = rig.Legacy.ReadProxy();
        Assert.Equal(expected == null ? null : expected + ".proxy:8080", proxy == null ? null : proxy.Host + ":" + proxy.Port);
        // Both proxy files are deleted whether or not one was used.
        Assert.Equal(2, rig.Legacy.DeleteProxyFile());
    }
}
