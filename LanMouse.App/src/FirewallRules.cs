using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace LanMouse.App;

/// <summary>
/// Each copy's firewall rules are named under a group that embeds a hash of ITS OWN
/// executable directory, so a rule can only be found and removed by the copy it belongs to.
/// </summary>
internal static class FirewallRules {
    /// <summary>The four rules each owner uses – inbound plus outbound, UDP plus TCP.</summary>
    public static readonly string[] Suffixes = [ "UDP-In", "TCP-In", "UDP-Out", "TCP-Out" ];

    /// <summary>
    /// The group depends only on the directory, upper-cased before hashing, so a path that differs
    /// only in letter case yields the same group; the first 16 hex characters (64 bits) of the
    /// SHA-256 are kept.
    /// </summary>
    public static string GroupFor(string executable) {
        string directory = Path.GetDirectoryName(Path.GetFullPath(executable))!;
        string hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(directory.ToUpperInvariant())))[..16];
        return $"LanMousePlus-{hash}";
    }

    /// <summary>
    /// Whether all of this copy's rules are in place, via the Windows firewall COM API.
    /// null when the API is unavailable, rather than a false answer.
    /// </summary>
    public static bool? Present(string executable) {
        try {
            Type? type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false);
            if (type is null) {
                return null;
            }

            dynamic policy = Activator.CreateInstance(type)!;
            string group = GroupFor(executable);
            foreach (string suffix in Suffixes) {
                try {
                    // Item throws for an unknown name instead of returning null, so a missing rule
                    // shows up as an exception.
                    _ = policy.Rules.Item($"{group}-{suffix}");
                } catch (Exception e) when (IsMissing(e)) {
                    // One missing rule is enough to report the set as incomplete.
                    return false;
                }
            }
            return true;
        } catch (Exception e) when (e is not OutOfMemoryException) {
            return null;
        }
    }

    /// <summary>
    /// Only these exception types count as "rule not found"; anything else escapes to the outer
    /// handler and yields null.
    /// </summary>
    private static bool IsMissing(Exception e) =>
        e is FileNotFoundException or System.Runtime.InteropServices.COMException;

    /// <summary>
    /// Whether ANY of this copy's rules is in place – unlike <see cref="Present"/>,
    /// a partly-finished install or removal is seen too.
    /// null when the API is unavailable.
    /// </summary>
    public static bool? AnyPresent(string executable) {
        try {
            Type? type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false);
            if (type is null) {
                return null;
            }

            dynamic policy = Activator.CreateInstance(type)!;
            string group = GroupFor(executable);
            foreach (string suffix in Suffixes) {
                try {
                    _ = policy.Rules.Item($"{group}-{suffix}");
                    // One found rule is enough; the rest are not checked.
                    return true;
                } catch (Exception e) when (IsMissing(e)) {
                    // Keep looking at the other rules.
                }
            }
            return false;
        } catch (Exception e) when (e is not OutOfMemoryException) {
            return null;
        }
    }

    /// <summary>
    /// Runs the firewall script next to the executable, elevated. With
    /// <paramref name="copyToTemp"/> the script runs from a private %TEMP% copy; the
    /// executable path is still passed unchanged.
    /// </summary>
    public static bool Run(string action, string executable, TimeSpan wait,
        UpdateLog? log = null, bool copyToTemp = false) {
        string fullExe = Path.GetFullPath(executable);
        string source = Path.Combine(Path.GetDirectoryName(fullExe)!, "Configure-Firewall.ps1");
        if (!File.Exists(source)) {
            log?.Warn($"防火墙脚本不存在：{source}");
            return false;
        }

        // Invoke Windows PowerShell by its absolute path.
        string powershell = Path.Combine(Environment.SystemDirectory,
            "WindowsPowerShell", "v1.0", "powershell.exe");
        // With copyToTemp the script runs from its own copy, so deleting the install directory
        // does not depend on a running script file.
        string? temporaryScript = null;
        if (copyToTemp) {
            temporaryScript = Path.Combine(Path.GetTempPath(),
                $"LanMousePlus-firewall-{Guid.NewGuid():N}.ps1");
            File.Copy(source, temporaryScript);
            source = temporaryScript;
        }

        // Verb "runas" works only with UseShellExecute, which is why the shell starts the process
        // and the UAC prompt appears.
        ProcessStartInfo info = new() {
            FileName = powershell,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        info.ArgumentList.Add("-NoProfile");
        info.ArgumentList.Add("-NonInteractive");
        info.ArgumentList.Add("-ExecutionPolicy");
        info.ArgumentList.Add("Bypass");
        info.ArgumentList.Add("-WindowStyle");
        info.ArgumentList.Add("Hidden");
        info.ArgumentList.Add("-File");
        info.ArgumentList.Add(source);
        info.ArgumentList.Add("-Action");
        info.ArgumentList.Add(action);
        info.ArgumentList.Add("-Executable");
        info.ArgumentList.Add(fullExe);

        try {
            using (Process? process = Process.Start(info)) {
                if (process is null) {
                    return false;
                }

                if (!process.WaitForExit((int)wait.TotalMilliseconds)) {
                    log?.Warn($"防火墙{action}超时");
                    // The script may still be running; leave its copy in place.
                    temporaryScript = null;
                    return false;
                }
                log?.Info($"防火墙{action}：退出码 {process.ExitCode}");
                return process.ExitCode == 0;
            }
        } catch (System.ComponentModel.Win32Exception e) {
            log?.Info($"防火墙{action}未执行（" +
                $"{(e.NativeErrorCode == 1223 ? "用户取消了管理员确认" : e.Message)}）");
            return false;
        } finally {
            // Deletion is best effort; a locked or denied file is left in place.
            if (temporaryScript is not null) {
                try {
                    File.Delete(temporaryScript);
                } catch (System.IO.IOException) {
                } catch (UnauthorizedAccessException) {
                }
            }
        }
    }
}
