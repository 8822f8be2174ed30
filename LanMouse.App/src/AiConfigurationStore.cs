using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanMouse.App;

/// <summary>
/// The AI service the person set on the AI page. Nothing else in the program calls the service;
/// the search page only shows whether it is set.
/// </summary>
internal sealed record AiConfiguration(string Endpoint = "", string Model = "", string ApiKey = "")
{
    [JsonIgnore] internal bool IsConfigured => Endpoint.Length != 0 && Model.Length != 0 && ApiKey.Length != 0;
}

/// <summary>
/// Keeps the AI settings as ai.json in the program's data folder, beside settings.json.
/// </summary>
internal sealed class AiConfigurationStore(string dataDirectory)
{
    private readonly string path = Path.Combine(dataDirectory, "ai.json");

    /// <summary>
    /// A missing file means nothing was set yet; an unreadable one throws IOException or
    /// JsonException so the pages can say so instead of showing empty settings.
    /// </summary>
    internal AiConfiguration Load() =>
        File.Exists(path) ? JsonSerializer.Deserialize<AiConfiguration>(File.ReadAllText(path)) ?? new() : new();

    /// <summary>
    /// Trims the values and checks the address; an empty address, model and key clears the settings.
    /// The file is replaced through a temporary file so a failed write never leaves half a file.
    /// </summary>
    internal AiConfiguration Save(AiConfiguration value)
    {
        value = new(value.Endpoint.Trim(), value.Model.Trim(), value.ApiKey.Trim());
        if (value.Endpoint.Length != 0 && !(Uri.TryCreate(value.Endpoint, UriKind.Absolute, out Uri? uri) && uri.Scheme is "http" or "https"))
            throw new ArgumentException("服务地址需要以 http:// 或 https:// 开头，例如 https://api.example.com/v1");
        Directory.CreateDirectory(dataDirectory);
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value));
        File.Move(temporary, path, true);
        return value;
    }
}
