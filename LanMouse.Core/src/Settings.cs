/*
 * Loads and saves device settings as indented JSON in settings.json under one directory, keeping a
 * .bak copy beside it. Load falls back to the backup when the main file is missing or fails to
 * parse or validate, and reports this through RecoveredFromBackup. Save writes to a unique temp
 * file first, then swaps it into place.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanMouse.Core;

public sealed record SettingsLoadResult(DeviceSettings? Settings, bool RecoveredFromBackup);

public sealed class SettingsStore
{
    /// <summary>
    /// Only ComputerRole values are written as names; other enums keep the default numeric form.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter<ComputerRole>() }
    };

    public SettingsStore(string directory)
    {
        DirectoryPath = Path.GetFullPath(directory);
    }

    public string DirectoryPath { get; }
    public string FilePath => Path.Combine(DirectoryPath, "settings.json");
    public string BackupPath => FilePath + ".bak";

    public SettingsLoadResult Load()
    {
        if (!File.Exists(FilePath))
        {
            // A backup read here is not wrapped in a try, so its errors propagate unchanged.
            return File.Exists(BackupPath)
                ? new SettingsLoadResult(Read(BackupPath), true)
                : new SettingsLoadResult(null, false);
        }

        try
        {
            return new SettingsLoadResult(Read(FilePath), false);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidDataException)
        {
            if (File.Exists(BackupPath))
                try
                {
                    return new SettingsLoadResult(Read(BackupPath), true);
                }
                catch (Exception backupException) when (backupException is JsonException or ArgumentException or InvalidDataException)
                {
                    throw new InvalidDataException("电脑设置及备份均损坏。原文件已保留，请检查设置文件后重试。", ex);
                }

            throw new InvalidDataException("电脑设置损坏。原文件已保留，请检查设置文件后重试。", ex);
        }
    }

    private static DeviceSettings Read(string path)
    {
        using var stream = File.OpenRead(path);
        // A JSON literal null deserializes to null and becomes an InvalidDataException, so Load
        // can fall back.
        var settings = JsonSerializer.Deserialize<DeviceSettings>(stream, JsonOptions) ??
                       throw new InvalidDataException("电脑设置为空。");
        return settings.Validate();
    }

    public void Save(DeviceSettings settings)
    {
        settings = settings.Validate();
        Directory.CreateDirectory(DirectoryPath);
        var temp = Path.Combine(DirectoryPath, $"settings.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, settings, JsonOptions);
                // Flushing to disk before the swap means a crash leaves the old file intact rather
                // than a truncated one.
                stream.Flush(true);
            }

            // File.Replace moves the previous main file to BackupPath, so the backup holds the
            // prior save.
            if (File.Exists(FilePath))
                File.Replace(temp, FilePath, BackupPath);
            else
                File.Move(temp, FilePath);
        }
        finally
        {
            // The temp file remains only if writing or the swap failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
