/*
 * Checks that settings survive a save and reload through the store. Also checks that a file that
 * cannot be parsed loads as defaults instead of failing.
 */
using Mind.Core.Persistence;
using Mind.Core.Settings;

namespace Mind.Platform.Tests;

public class SettingsTests
{
    private static AppPaths NewFolder() => new(Directory.CreateTempSubdirectory("mind-settings").FullName);

    [Fact]
    public void Settings_saved_are_loaded_again()
    {
        var paths = NewFolder();
        var (settings, work) = Workspaces.Add(AppSettingsStore.Load(paths.SettingsPath), "Trabajo");
        var tab = Guid.NewGuid();
        // Activate returns a new settings value, and the with-expression then sets one open tab
        // and makes it the active one.
        settings = Workspaces.Activate(settings, work.Id) with { OpenTabs = [tab], ActiveTab = tab };

        AppSettingsStore.Save(paths.SettingsPath, settings);
        var loaded = AppSettingsStore.Load(paths.SettingsPath);

        Assert.Equal(settings.Workspaces, loaded.Workspaces);
        Assert.Equal(work.Id, loaded.ActiveWorkspaceId);
        Assert.Equal(settings.DeviceId, loaded.DeviceId);
        Assert.Equal(new[] { tab }, loaded.OpenTabs);
        Assert.Equal(tab, loaded.ActiveTab);
        // The added workspace is still pending after the round trip.
        Assert.Equal(new[] { work.Id }, loaded.PendingWorkspaceIds);
    }

    [Fact]
    public void An_unreadable_settings_file_gives_the_defaults()
    {
        var paths = NewFolder();
        // This JSON is cut off, so the load cannot parse it.
        File.WriteAllText(paths.SettingsPath, "{ \"Workspaces\": [ roto");

        var loaded = AppSettingsStore.Load(paths.SettingsPath);

        var only = Assert.Single(loaded.Workspaces);
        Assert.Equal((Workspaces.DefaultName, Workspaces.DefaultFileName), (only.Name, only.FileName));
        Assert.Equal(only.Id, loaded.ActiveWorkspaceId);
        // Even the defaults carry a generated device id.
        Assert.NotEqual(Guid.Empty, loaded.DeviceId);
    }
}
