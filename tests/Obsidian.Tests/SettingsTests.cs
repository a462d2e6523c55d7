using System.IO;
using Obsidian.Properties;
using Xunit;

namespace Obsidian.Tests;

/// <summary>Shares a collection with the tests that read Settings.Default, since it moves XDG_DATA_HOME.</summary>
[Collection("Settings")]
public sealed class SettingsTests
{
    [Fact]
    public void SettingsAreSavedToTheUserConfigAndReadBack()
    {
        // CustomSettingsProvider keeps the file under the local application data folder, which
        // on Linux follows XDG_DATA_HOME.
        var data = Directory.CreateTempSubdirectory("obsidian-settings-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            var settings = new Settings();
            Assert.False(settings.autoUpdateLauncher);
            Assert.Equal("1", settings.clientVersion);
            settings.autoUpdateLauncher = true;
            settings.gamePath = @"D:\Games\Minecraft";
            settings.memory = 4096;
            settings.Save();

            Assert.True(File.Exists(Path.Combine(data, "Obsidian", "user.config")));
            var reread = new Settings();
            Assert.True(reread.autoUpdateLauncher);
            Assert.Equal(@"D:\Games\Minecraft", reread.gamePath);
            Assert.Equal(4096, reread.memory);
            Assert.Equal("1", reread.clientVersion);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Directory.Delete(data, true);
        }
    }
}
