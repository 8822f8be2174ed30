using System.IO.Pipes;
using System.Text.Json;
using LanMouse.Core;

namespace LanMouse.App;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Velopack's install, update and uninstall hooks run first and end the process there.
        InstallHooks.Run(args);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var store = new SettingsStore(ProductIdentity.DefaultDataDirectory);
        // One copy per data folder, which is per user: a second start brings the first forward.
        string pipe = "LanMousePlus-" + StartupRegistration.InstallationKey(store.FilePath);
        if (SignalRunningCopy(pipe, 300)) return 0;
        // The pipe answers only once the first copy is up; the mutex also catches two starts at
        // the same moment on Windows (Mono keeps named mutexes inside one process).
        using var once = new Mutex(true, @"Local\" + pipe, out bool first);
        if (!first)
        {
            SignalRunningCopy(pipe, 5_000);
            return 0;
        }
        var startup = new StartupRegistration(Environment.ProcessPath!);
        SettingsLoadResult loaded;
        try
        {
            loaded = LoadSettings(store, startup);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or NotSupportedException or ArgumentException or JsonException or System.Security.SecurityException)
        {
            // Nothing is overwritten: the person is told where the file is and starts again after
            // checking it.
            ThemeDialogs.Message(null, $"无法读取电脑设置：{error.Message}\r\n\r\n设置文件：{store.FilePath}", ProductIdentity.Name);
            return 1;
        }
        using var context = new TrayApplicationContext(store, loaded);
        if (InstallHooks.RestartedVersion is { } version) context.NotifyRestartedAfterUpdate(version);
        new Thread(() => ListenForActivation(pipe, context)) { IsBackground = true, Name = "Activation" }.Start();
        // A start by the person opens the window; the Run entry's start at sign-in stays in the tray.
        if (!args.Contains("--startup", StringComparer.OrdinalIgnoreCase)) context.ActivateMainWindow();
        Application.Run(context);
        // The network and the diagnostics log finish in the background; a hung peer does not keep
        // the process alive for long.
        try { context.ShutdownCompletion.Wait(TimeSpan.FromSeconds(15)); }
        catch (AggregateException) { }
        return 0;
    }

    /// <summary>
    /// The stored settings, else the installer's defaults (saved with the Run entry's state), then
    /// agreed with the Run entry, which wins when it is on.
    /// </summary>
    internal static SettingsLoadResult LoadSettings(SettingsStore store, StartupRegistration startup, string? installDirectory = null)
    {
        bool enabled = startup.Enabled;
        return StartupPreference.Reconcile(store, InstallationDefaults.Initialize(store, enabled, installDirectory), enabled);
    }

    /// <summary>Connecting is the whole message: the running copy answers each connection by coming forward.</summary>
    private static bool SignalRunningCopy(string pipe, int timeoutMs)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out);
            client.Connect(timeoutMs);
            return true;
        }
        catch (Exception error) when (error is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void ListenForActivation(string pipe, TrayApplicationContext context)
    {
        while (true)
        {
            try
            {
                using var server = new NamedPipeServerStream(pipe, PipeDirection.In, 1);
                server.WaitForConnection();
                context.ActivateMainWindow();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // The name is taken or the pipe broke; try again shortly rather than spin.
                Thread.Sleep(1_000);
            }
        }
    }
}
