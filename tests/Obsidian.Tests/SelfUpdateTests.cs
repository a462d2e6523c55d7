/*
 * Exercises the launcher's self-update file steps in a temporary folder that each test instance
 * creates and Dispose deletes recursively. The steps are Install putting a new executable's
 * content in place of the target with a backup and an optional hash check of the old content,
 * Restore undoing it, argument quoting, and the staging token check.
 */
using System.IO;
using System.Text;
using Obsidian;
using Xunit;

namespace Obsidian.Tests;

/// <summary>The file swap of the self-update and the rules it rests on.</summary>
public sealed class SelfUpdateTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("obsidian-swap-").FullName;
    private string FilePath(string name) => Path.Combine(folder, name);
    private string Write(string name, string text) { File.WriteAllText(FilePath(name), text); return FilePath(name); }

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void InstallSwapsTheTargetKeepingABackupAndRestorePutsItBack()
    {
        var source = Write("new.exe", "new");
        var target = Write("Obsidian.exe", "old");
        var backup = FilePath("rollback.exe");

        // The last argument is the hash the target's current content must have; it matches "old",
        // so the swap proceeds and "old" lands in the backup.
        LauncherUpdater.Install(source, target, backup, UpdateSecurity.Hash(Encoding.UTF8.GetBytes("old")));
        Assert.Equal("new", File.ReadAllText(target));
        Assert.Equal("old", File.ReadAllText(backup));

        // Restore puts the backup's content back while the backup file itself stays, and keeps the
        // rejected content as the backup path plus ".failed".
        LauncherUpdater.Restore(target, backup, hadTarget: true);
        Assert.Equal("old", File.ReadAllText(target));
        Assert.Equal("new", File.ReadAllText(backup + ".failed"));
        // Ordinal order sorts uppercase "Obsidian.exe" before the lowercase names; the listing
        // also shows the source file survives Install.
        Assert.Equal(new[] { "Obsidian.exe", "new.exe", "rollback.exe", "rollback.exe.failed" },
                     Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void InstallRefusesATargetThatChangedOrVanishedAndRestoreRemovesACreatedOne()
    {
        var source = Write("new.exe", "new");
        var target = Write("Obsidian.exe", "changed");
        var expected = UpdateSecurity.Hash(Encoding.UTF8.GetBytes("old"));

        // The hash is of "old" but the target holds "changed", so Install throws and the target
        // keeps its content.
        Assert.Throws<IOException>(() => LauncherUpdater.Install(source, target, FilePath("rollback.exe"), expected));
        Assert.Equal("changed", File.ReadAllText(target));

        var missing = FilePath("Missing.exe");
        Assert.Throws<IOException>(() => LauncherUpdater.Install(source, missing, FilePath("rollback2.exe"), expected));
        Assert.False(File.Exists(missing));

        // Without a hash a missing target is created, and Restore with hadTarget false leaves no
        // file at that path.
        LauncherUpdater.Install(source, missing, FilePath("rollback3.exe"));
        LauncherUpdater.Restore(missing, FilePath("rollback3.exe"), hadTarget: false);
        Assert.False(File.Exists(missing));
        // Of the three backup paths, only rollback.exe from the first refused call remains.
        Assert.Equal(new[] { "Obsidian.exe", "new.exe", "rollback.exe" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void InstallRefusesATargetReachedThroughALink()
    {
        var source = Write("new.exe", "new");
        Directory.CreateDirectory(FilePath("real"));
        Directory.CreateSymbolicLink(FilePath("link"), FilePath("real"));

        // The folder in the target path is a symbolic link, so Install throws and nothing reaches
        // the real folder.
        Assert.Throws<IOException>(() => LauncherUpdater.Install(source, Path.Combine(FilePath("link"), "Obsidian.exe"), FilePath("rollback.exe")));
        Assert.Empty(Directory.GetFiles(FilePath("real")));
    }

    [Theory]
    [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
    [InlineData(@"C:\a b\", "\"C:\\a b\\\\\"")]
    [InlineData(@"a\\""b", "\"a\\\\\\\\\\\"b\"")]
    [InlineData(@"C:\x\y", "\"C:\\x\\y\"")]
    public void QuoteDoublesOnlyTheBackslashesBeforeAQuote(string value, string quoted)
    {
        // Backslashes are doubled only before a quote, including the added closing one: C:\a b\
        // becomes "C:\a b\\", while C:\x\y is only wrapped in quotes.
        Assert.Equal(quoted, LauncherUpdater.Quote(value));
    }

    [Fact]
    public void StageTakesOnlyA32CharacterLowercaseHexToken()
    {
        var token = Guid.NewGuid().ToString("N");
        Assert.Equal(Path.Combine(LauncherUpdater.StageRoot, token), LauncherUpdater.Stage(token));
        // The two path-like cases still have 32 characters, so they are refused for their
        // characters, not their length; token plus "0" has 33.
        foreach (var bad in new[] { null, token.ToUpperInvariant(), token + "0", "..\\" + token[3..], token[..31] + "/" })
            Assert.Throws<InvalidDataException>(() => LauncherUpdater.Stage(bad));
    }
}
