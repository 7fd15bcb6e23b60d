/*
 * Round-trips settings through SettingsStore in a temporary config folder. The test saves a
 * session, reads it back with a new store, then clears it and checks that only the token went.
 */
using System;
using System.IO;
using Xunit;

namespace TorbeDor.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void SavedSessionComesBackAndLogOutDropsOnlyTheToken()
    {
        // On Linux the application-data folder follows XDG_CONFIG_HOME; it must exist to be used.
        var folder = Directory.CreateTempSubdirectory().FullName;
        // This has to be set before the SettingsStore is constructed, because its path is fixed
        // when the field is initialized. The variable is process-wide.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        try
        {
            var store = new SettingsStore();
            Assert.Equal("", store.Load().Token);

            store.Save(new LauncherSettings { ApiUrl = "http://localhost:5999", Token = "abc" });
            Assert.True(File.Exists(Path.Combine(folder, "MidaVik", "settings.json")));
            var restored = new SettingsStore().Load();
            Assert.Equal("http://localhost:5999", restored.ApiUrl);
            Assert.Equal("abc", restored.Token);

            store.Clear();
            var afterLogout = new SettingsStore().Load();
            Assert.Equal("", afterLogout.Token);
            Assert.Equal("http://localhost:5999", afterLogout.ApiUrl);
        }
        finally
        {
            // Unsetting the variable restores the normal folder for anything that runs later in
            // the same process.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Directory.Delete(folder, recursive: true);
        }
    }
}
