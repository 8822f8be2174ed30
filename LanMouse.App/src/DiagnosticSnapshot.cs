using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanMouse.Core;
using LanMouse.Network;

namespace LanMouse.App;

/// <summary>
/// What the program knows at one moment, for the diagnostics page and its export. Topologies and
/// the layout are null where the program has none yet.
/// </summary>
internal sealed record DiagnosticSnapshot(
    DeviceSettings Settings,
    NetworkSnapshot Network,
    DisplayTopology? LocalTopology,
    DisplayTopology? RemoteTopology,
    ScreenLayout? Layout)
{
    public DateTimeOffset CapturedAt { get; } = DateTimeOffset.Now;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        // Keeps Chinese names readable in the page and in the exported file.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);
}
