/*
 * Keeps the saved start-with-Windows setting and the per-user Run registry entry in step.
 * StartupPreference decides which side wins. StartupRegistration reads and writes a Run value
 * named after a hash of the install folder, and it only changes that value when it holds this
 * executable's own command.
 */
using LanMouse.Core;

namespace LanMouse.App;

internal static class StartupPreference
{
    public static bool ApplyInstallerChoice(SettingsStore store, StartupRegistration startup)
    {
        SettingsLoadResult? loaded;
        // Settings that cannot be read count as absent, so the installer default below still
        // applies.
        try { loaded = store.Load(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or ArgumentException) { loaded = null; }

        if (startup.Enabled)
        {
            // Settings restored from a backup are left alone rather than overwritten.
            if (loaded is not null && !loaded.RecoveredFromBackup &&
                loaded.Settings is { } current && !current.StartWithWindows)
                store.Save(current with { StartWithWindows = true });
            return true;
        }
        var settings = loaded?.Settings;
        // Only an explicit false in readable settings keeps the entry off; missing or unreadable
        // settings lead to enabling it.
        if (settings is not null && !settings.StartWithWindows) return false;
        startup.SetEnabled(true);
        return true;
    }

    public static SettingsLoadResult Reconcile(
        SettingsStore store,
        SettingsLoadResult loaded,
        bool startupEnabled)
    {
        // Saves true only when the Run entry exists, the settings did not come from a backup and
        // they say false; the reload returns what was actually stored.
        if (!startupEnabled || loaded.RecoveredFromBackup ||
            loaded.Settings is not { StartWithWindows: false } settings)
            return loaded;
        store.Save(settings with { StartWithWindows = true });
        return store.Load();
    }
}

/// <summary>Small wrapper around the per-user Run key used by Windows.</summary>
internal sealed class StartupRegistration(string executable,
    string registryPath = @"Software\Microsoft\Windows\CurrentVersion\Run")
{
    private readonly string path = Path.GetFullPath(executable);
    /// <summary>
    /// Example: any executable under C:\Apps\LanMouse maps to the same name whatever the path
    /// casing, because the directory is upper-cased before hashing; copies in other folders get
    /// separate names.
    /// </summary>
    internal string ValueName => "LanMousePlus-" + InstallationKey(path);
    internal string Command => $"\"{path}\" --startup";
    internal static string InstallationKey(string executable)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(executable))!.ToUpperInvariant();
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(directory));
        // Keeps the first 16 hex characters, which is 8 of the 32 hash bytes.
        return Convert.ToHexString(hash)[..16];
    }
    public bool Enabled
    {
        get
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryPath);
            // Counts as enabled only when the stored command matches, ignoring path casing as
            // Windows does; a missing key or a different path reads as disabled.
            return IsCommand(key?.GetValue(ValueName));
        }
    }
    public void SetEnabled(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryPath, true)!;
        if (enabled)
        {
            var existing = key.GetValue(ValueName);
            // Refuses to overwrite a value of the same name that holds another command.
            if (existing is not null && !IsCommand(existing))
                throw new InvalidDataException("同名启动项属于其他命令，未覆盖。请检查启动设置。");
            key.SetValue(ValueName, Command, Microsoft.Win32.RegistryValueKind.String);
        }
        else if (IsCommand(key.GetValue(ValueName)))
        {
            key.DeleteValue(ValueName, false);
        }
    }
    /// <summary>
    /// Non-string values become null and never match.
    /// </summary>
    private bool IsCommand(object? value) => string.Equals(value as string, Command, StringComparison.OrdinalIgnoreCase);
    /// <summary>Removes loaded account entries only when they use this installation's exact key.</summary>
    public static void RemoveForLoadedUsers(string executable)
    {
        new StartupRegistration(executable).SetEnabled(false);
        // It then also checks each HKEY_USERS subkey starting with S-1-5-, skipping the _Classes
        // ones.
        foreach (var sid in Microsoft.Win32.Registry.Users.GetSubKeyNames().Where(s =>
            s.StartsWith("S-1-5-", StringComparison.Ordinal) && !s.EndsWith("_Classes", StringComparison.Ordinal)))
        {
            using var key = Microsoft.Win32.Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Run", true);
            // A missing Run key gives a null value, which never matches, so DeleteValue is only
            // reached on an open key.
            var startup = new StartupRegistration(executable);
            // Deletes only this command, path casing aside; other users' different entries stay.
            if (startup.IsCommand(key?.GetValue(startup.ValueName)))
                key.DeleteValue(startup.ValueName, false);
        }
    }
}
