using System.IO.Compression;
using LanMouse.App;
using LanMouse.Core;
using LanMouse.Network;
using Xunit;

namespace LanMouse.Tests;

/// <summary>
/// Uses its own temp data folder, which Dispose deletes.
/// </summary>
public sealed class DiagnosticsTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "lanmouse-diag-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    [Fact]
    public async Task ExportWritesSnapshotEventsAndDataFolderFilesIntoZip()
    {
        Directory.CreateDirectory(directory);
        // Any file in the data folder is expected in the export, not only the log.
        File.WriteAllText(Path.Combine(directory, "activation-error.txt"), "激活失败");
        var log = new DiagnosticLog(directory);
        var settings = new DeviceSettings { DisplayName = "张三1", Role = ComputerRole.Main };
        log.Record(new("network", "peer-state") { PeerId = Guid.NewGuid(), Reason = "Connected" });
        var topology = CoreTests.Topology(settings.DeviceId, ("A", 0, 0, 1920, 1080));
        var network = new NetworkSnapshot("已连接 李四", "李四", "", Array.Empty<PeerView>());
        var target = Path.Combine(directory, "export.zip");
        // An older file at the target must be replaced.
        File.WriteAllText(target, "older export");

        // Awaited before any control exists: creating one installs Windows Forms' synchronization
        // context on this thread, and a continuation posted there would wait for a message loop.
        await log.DisposeAsync();
        // The log is disposed before export, and events.jsonl is still expected to hold the
        // recorded event.
        using (var form = new DiagnosticsForm(log, () => new DiagnosticSnapshot(settings, network, topology, null, null)))
            form.WriteZip(target);

        using var zip = ZipFile.OpenRead(target);
        // export.zip sits in the same folder but must not be packed into itself.
        Assert.Equal(new[] { "activation-error.txt", "events.jsonl", "snapshot.json" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
        string Read(string name) { using var reader = new StreamReader(zip.GetEntry(name)!.Open()); return reader.ReadToEnd(); }
        // snapshot.json is written indented, while each line of events.jsonl is compact.
        Assert.Contains("\"DisplayName\": \"张三1\"", Read("snapshot.json"));
        Assert.Contains("已连接 李四", Read("snapshot.json"));
        Assert.Contains("\"Name\":\"peer-state\"", Read("events.jsonl"));
        Assert.Equal("激活失败", Read("activation-error.txt"));
        // The zip is written through a temporary file, and none may be left over.
        Assert.Empty(Directory.GetFiles(directory, "*.tmp"));
    }
}
