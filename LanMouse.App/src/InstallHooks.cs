/*
 * Runs the Velopack lifecycle hooks and records what they did in an UpdateLog. After install, it
 * applies the installer's autostart choice to the Run registry key. Before uninstall, it turns
 * autostart off and removes this copy's firewall rules if any are found. It then deletes the user
 * data directory, unless the older install recorded under LegacyUninstallKey still shares it. The
 * internal methods accept optional paths, registry keys and a firewall delegate in place of the
 * defaults.
 */
using LanMouse.Core;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using Velopack;
using Velopack.Logging;

namespace LanMouse.App;

/// <summary>
/// Installer and upgrade lifecycle. Hooks are no-ops during normal launch because Velopack
/// only enters this path for the fixed installer/update/uninstall arguments.
/// </summary>
internal static class InstallHooks {
    /// <summary>
    /// Read by FindLegacyExecutable from the 64-bit HKLM view.
    /// </summary>
    public const string LegacyUninstallKey =
        "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\LanMousePlus_is1";

    /// <summary>
    /// Set only by the OnRestarted callback during Run; it stays null otherwise.
    /// </summary>
    public static string? RestartedVersion { get; private set; }

    public static bool FirstRun { get; private set; }

    public static void Run(string[] args) {
        UpdateLog log = new(ProductIdentity.DefaultDataDirectory, 524288L) {
            // The log stays closed unless this is a Velopack lifecycle call
            // or an installed copy.
            Closed = !args.Any(a => a.StartsWith("--veloapp-", StringComparison.OrdinalIgnoreCase))
                && !LooksInstalled(AppContext.BaseDirectory),
        };
        // Pending updates are not applied automatically at startup. The uninstall hook gets a null
        // log in Guard, so no completion entry is written after BeforeUninstall has closed the log
        // and may have deleted its directory.
        VelopackApp.Build()
            .SetArgs(args)
            .SetAutoApplyOnStartup(false)
            .SetLogger(log)
            .OnAfterInstallFastCallback(version => Guard(log, "install",
                () => AfterInstall(version.ToString(), log)))
            .OnBeforeUninstallFastCallback(_ => Guard(null, "uninstall",
                () => BeforeUninstall(Environment.ProcessPath!, log)))
            .OnFirstRun(_ => FirstRun = true)
            .OnRestarted(version => RestartedVersion = version.ToString())
            .Run();
    }

    /// <summary>
    /// True when the given base directory is a Velopack install root: its directory is named
    /// "current" and the folder above it has Velopack's Update.exe.
    /// </summary>
    internal static bool LooksInstalled(string baseDirectory) {
        // AppContext.BaseDirectory ends in a separator, so trimming is needed for GetFileName to
        // return "current". For example, "C:\App\current\" becomes "current", and the method then
        // checks for "C:\App\Update.exe".
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory));
        return string.Equals(Path.GetFileName(full), "current", StringComparison.OrdinalIgnoreCase) &&
            File.Exists(Path.Combine(Path.GetDirectoryName(full)!, "Update.exe"));
    }

    /// <summary>
    /// Catches everything except OutOfMemoryException, so a failing hook logs a warning instead of
    /// throwing out of the Velopack callback.
    /// </summary>
    private static void Guard(UpdateLog? log, string name, Action action) {
        try { action(); log?.Info($"安装钩子 {name} 完成"); }
        catch (Exception e) when (e is not OutOfMemoryException) { log?.Warn($"安装钩子 {name} 未完成", e); }
    }

    internal static bool AfterInstall(string version, UpdateLog? log = null,
        string? executable = null, string? dataDirectory = null,
        string runKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run") {
        StartupRegistration startup = new(Path.GetFullPath(executable ?? Environment.ProcessPath!), runKeyPath);
        try {
            // Only these four exception types are handled here; any other exception goes up to
            // Guard.
            StartupPreference.ApplyInstallerChoice(
                new SettingsStore(dataDirectory ?? ProductIdentity.DefaultDataDirectory), startup);
        }
        catch (Exception e) when (e
            is IOException or UnauthorizedAccessException
                or InvalidDataException or System.Security.SecurityException) {
            log?.Warn("开机自启设置未完成，可在“电脑设置”里重新勾选", e);
        }
        log?.Info($"安装钩子：版本 {version}，开机自启={(startup.Enabled ? "开" : "关")}");
        // Reads the autostart state after the attempt, so a failed apply reports whatever the
        // registry currently holds.
        return startup.Enabled;
    }

    internal sealed record UninstallResult(bool StartupRemoved, bool? FirewallRemoved,
        bool DataRemoved, bool DataKeptForLegacy);

    internal static UninstallResult BeforeUninstall(string executable, UpdateLog? log = null,
        string? dataDirectory = null, string runKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run",
        bool? legacyInstalled = null, Func<string, bool?>? firewall = null) {
        StartupRegistration startup = new(executable, runKeyPath);
        startup.SetEnabled(false);

        bool? firewallRemoved = null;
        // When a delegate is injected, the presence check is skipped and the rules are treated as
        // present. A null result (firewall API unavailable) still runs removal, because only a
        // definite false skips it.
        bool? anyPresent = firewall is null
            ? FirewallRules.AnyPresent(executable) : true;
        if (anyPresent != false) {
            // The script is copied to %TEMP% and run from there, with a 20-second wait.
            firewallRemoved = firewall is null
                ? FirewallRules.Run("Remove", executable, wait: TimeSpan.FromSeconds(20),
                    log: log, copyToTemp: true)
                : firewall(executable);
        }
        log?.Info($"卸载：开机自启已删除，防火墙规则=" +
            $"{(anyPresent == false ? "没有" : firewallRemoved == true ? "已删除" : "未删除（取消或失败）")}");

        string data = dataDirectory ?? ProductIdentity.DefaultDataDirectory;
        // With no override, the legacy copy counts as installed whenever its uninstall record
        // yields a path.
        bool legacy = legacyInstalled ?? FindLegacyExecutable() is not null;
        bool dataRemoved = false;
        if (!legacy) {
            if (log is not null) {
                // The log is closed before the data directory, its default home, is deleted.
                log.Closed = true;
            }
            dataRemoved = DeleteDirectory(data);
        } else {
            log?.Info("本机还装着旧版无疆鼠，保留共用的用户数据目录");
        }
        return new UninstallResult(!startup.Enabled, firewallRemoved, dataRemoved, legacy);
    }

    internal static bool DeleteDirectory(string path) {
        // Tries up to five times, 300 ms apart. Attributes are reset to Normal so read-only files
        // don't block the recursive delete.
        for (int attempt = 0; attempt < 5; attempt++) {
            try {
                if (!Directory.Exists(path)) {
                    return true;
                }
                foreach (string file
                    in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)) {
                    File.SetAttributes(file, FileAttributes.Normal);
                }
                Directory.Delete(path, true);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                Thread.Sleep(300);
            }
        }
        // After the fifth failure, it still reports success if the directory is gone.
        return !Directory.Exists(path);
    }

    /// <summary>The old 无疆鼠's uninstall record gives its executable path.</summary>
    internal static string? FindLegacyExecutable() {
        try {
            using RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                RegistryView.Registry64);
            using RegistryKey? key = view.OpenSubKey(LegacyUninstallKey);
            string? location = key?.GetValue("InstallLocation") as string;
            if (location is null || string.IsNullOrWhiteSpace(location)) {
                return null;
            }
            // Surrounding whitespace and quotes are trimmed, so an InstallLocation of "C:\Old"
            // (with its quotes) gives C:\Old\LanMousePlus.exe.
            return Path.Combine(Path.GetFullPath(
                location.Trim().Trim('"')), "LanMousePlus.exe");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or ArgumentException or NotSupportedException) {
            // A failed registry read counts as no legacy install, so uninstall deletes the data.
            return null;
        }
    }
}
