using System.Text.Json;
using LanMouse.Core;

namespace LanMouse.App;

internal static class InstallationDefaults
{
    public static DeviceSettings Create(string? directory = null)
    {
        var path = Path.Combine(directory ?? AppContext.BaseDirectory, "installation.json");
        // No installer file yields plain defaults.
        if (!File.Exists(path)) return new DeviceSettings();
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        var element = document.RootElement;
        var value = element.GetProperty("Role").GetString();
        // Role text must be exactly "Main" or "Secondary"; any other value, including null,
        // throws.
        var role = value switch
        {
            nameof(ComputerRole.Main) => ComputerRole.Main,
            nameof(ComputerRole.Secondary) => ComputerRole.Secondary,
            _ => throw new InvalidDataException("安装角色无效，请重新安装。")
        };
        var settings = new DeviceSettings { Role = role };
        if (element.TryGetProperty("DisplayName", out var name))
        {
            settings = settings with { DisplayName = DeviceName.Normalize(name.GetString()) };
        }
        return settings;
    }

    public static SettingsLoadResult Initialize(
        SettingsStore store, bool startupEnabled, string? directory = null)
    {
        var result = store.Load();
        // Settings already stored win; the installer file is read only when Load returns no
        // settings.
        if (result.Settings is not null) return result;
        var defaults = Create(directory);
        // Without a display name from the installer file, nothing is saved and the empty load
        // result is returned.
        if (string.IsNullOrWhiteSpace(defaults.DisplayName)) return result;
        store.Save(defaults with { StartWithWindows = startupEnabled });
        return store.Load();
    }
}
