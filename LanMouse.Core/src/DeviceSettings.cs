using System.Text.Json.Serialization;
using System.Linq;

namespace LanMouse.Core;

public sealed record DeviceSettings
{
    [JsonRequired] public int SchemaVersion { get; init; } = 1;
    [JsonRequired] public Guid DeviceId { get; init; } = Guid.NewGuid();
    [JsonRequired] public string DisplayName { get; init; } = "";
    [JsonRequired] public ComputerRole Role { get; init; }
    public bool SharingPaused { get; init; }
    public bool StartWithWindows { get; init; }
    public bool WakePeerWhenActive { get; init; } = true;
    /// <summary>
    /// First 8 hex digits of the id, upper-case, such as a short tag for telling names apart.
    /// </summary>
    [JsonIgnore] public string ShortId => DeviceId.ToString("N")[..8].ToUpperInvariant();
    [JsonIgnore] public string DeviceLabel => $"{DisplayName} · {ShortId}";
    public DeviceSettings Validate()
    {
        // Only version 1 is accepted, so any other version fails instead of being read loosely.
        if (SchemaVersion != 1) throw new NotSupportedException("设置版本不受支持，请使用匹配的软件版本。");
        if (DeviceId == Guid.Empty) throw new InvalidDataException("设置中的设备标识无效。");
        if (!Enum.IsDefined(Role)) throw new InvalidDataException("设置中的电脑角色无效。");
        // Returns a copy with the trimmed, composed name; throws if the name is invalid.
        return this with { DisplayName = DeviceName.Normalize(DisplayName) };
    }
}
public static class DeviceName
{
    public static string Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) throw new ArgumentException("请填写电脑名称，例如张三1。");
        // NFC makes names that look the same compare equal and count the same.
        var name = input.Trim().Normalize(System.Text.NormalizationForm.FormC);
        if (name.Any(c => char.IsControl(c) || c is '\u2028' or '\u2029')) throw new ArgumentException("电脑名称不能包含换行或控制字符。");
        // Counts user-visible characters, so an emoji or combined letter counts as one.
        if (new System.Globalization.StringInfo(name).LengthInTextElements > 32) throw new ArgumentException("电脑名称最多32个字符。");
        return name;
    }
}
