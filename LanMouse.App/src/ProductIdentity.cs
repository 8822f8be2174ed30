using System.Reflection;

namespace LanMouse.App;

/// <summary>The name, version and data folder that the tray, the installer hooks and the updater share.</summary>
internal static class ProductIdentity
{
    public const string Name = "无疆鼠";

    /// <summary>
    /// The assembly's informational version without the "+commit" suffix the SDK appends, so the
    /// update feed and the User-Agent compare plain release numbers.
    /// </summary>
    public static string Version { get; } =
        (typeof(ProductIdentity).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(ProductIdentity).Assembly.GetName().Version?.ToString() ?? "0.0.0").Split('+')[0];

    /// <summary>
    /// Per user and local (not roaming): settings, pairings and certificates belong to this
    /// computer. The legacy edition uses the same folder (see InstallHooks.BeforeUninstall).
    /// </summary>
    public static string DefaultDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanMousePlus");
}
