using LanMouse.App;
using LanMouse.Core;
using Microsoft.Win32;
using Xunit;

namespace LanMouse.Tests;

public sealed class AppStartTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "lanmouse-start-" + Guid.NewGuid().ToString("N"));
    private readonly string testKey = @"Software\LanMouseTests-" + Guid.NewGuid().ToString("N");
    private string RunKey => testKey + @"\Run";
    private string Data => Path.Combine(root, "data");
    private string Install => Path.Combine(root, "app");
    private string Executable => Path.Combine(Install, "LanMouse.App.exe");

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(testKey, false);
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    private void Store(bool startWithWindows) => new SettingsStore(Data).Save(new DeviceSettings
    {
        DisplayName = "李四", Role = ComputerRole.Main, StartWithWindows = startWithWindows,
    });

    [Theory]
    // Nothing stored: the installer's role and name are saved with the Run entry's state.
    [InlineData(null, true, true, ComputerRole.Secondary, true)]
    // Nothing stored and no installer file: no settings, so the wizard opens.
    [InlineData(null, false, true, null, false)]
    // Stored settings win over the installer file; an enabled Run entry turns a saved "off" on.
    [InlineData(false, true, true, ComputerRole.Main, true)]
    // With the Run entry off the saved choice stays.
    [InlineData(false, false, false, ComputerRole.Main, false)]
    public void StartLoadsSettingsInAgreementWithTheRunEntry(
        bool? stored, bool installerFile, bool runEntry, ComputerRole? role, bool startWithWindows)
    {
        Directory.CreateDirectory(Install);
        if (installerFile) File.WriteAllText(Path.Combine(Install, "installation.json"), "{\"Role\":\"Secondary\",\"DisplayName\":\" 张三1 \"}");
        if (stored is { } value) Store(value);
        var startup = new StartupRegistration(Executable, RunKey);
        startup.SetEnabled(runEntry);
        var store = new SettingsStore(Data);

        var loaded = Program.LoadSettings(store, startup, Install);

        Assert.False(loaded.RecoveredFromBackup);
        Assert.Equal(role, loaded.Settings?.Role);
        if (role is null)
        {
            Assert.False(File.Exists(store.FilePath));
            return;
        }
        Assert.Equal(stored is null ? "张三1" : "李四", loaded.Settings!.DisplayName);
        Assert.Equal(startWithWindows, loaded.Settings.StartWithWindows);
        Assert.Equal(loaded.Settings, store.Load().Settings);
        Assert.Equal(runEntry, startup.Enabled);
    }

    [Theory]
    // A fresh install adds the Run entry; uninstall removes it and the data folder, log included.
    [InlineData(false, false)]
    // A person who turned start with Windows off keeps it off; with the legacy edition still
    // installed the shared data folder stays.
    [InlineData(true, true)]
    public void InstallHooksAddAndRemoveTheRunEntry(bool storedOff, bool legacy)
    {
        if (storedOff) Store(false);
        var log = new UpdateLog(Data, 64 * 1024);
        var startup = new StartupRegistration(Executable, RunKey);

        Assert.Equal(!storedOff, InstallHooks.AfterInstall("1.2.3", log, Executable, Data, RunKey));
        Assert.Equal(!storedOff, startup.Enabled);
        Assert.Contains("版本 1.2.3", File.ReadAllText(log.FilePath));

        var removed = InstallHooks.BeforeUninstall(Executable, log, Data, RunKey, legacy, _ => true);

        Assert.Equal(new InstallHooks.UninstallResult(true, true, !legacy, legacy), removed);
        Assert.False(startup.Enabled);
        // The closed log must not bring the deleted folder back.
        log.Info("卸载之后");
        Assert.Equal(legacy, Directory.Exists(Data));
    }
}
