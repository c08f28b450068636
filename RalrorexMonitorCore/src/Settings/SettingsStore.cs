using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralrorex.Monitor.Core.Settings;

public static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Missing file or corrupt JSON → a fresh <see cref="AppSettings"/> (never throws).</summary>
    public static AppSettings Load(string path)
    {
        AppSettings settings;
        try
        {
            // A file containing the JSON literal null deserializes to null, so it falls back to
            // defaults like a missing file.
            settings = File.Exists(path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            settings = new AppSettings();
        }
        // Runs on every path, defaults included, so callers always receive repaired values.
        settings.Normalize();
        return settings;
    }

    /// <summary>Writes to a temp file then swaps it in, so a crash mid-save can't truncate the existing settings.json.</summary>
    public static void Save(string path, AppSettings settings)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The temp file sits beside the target so the move stays on the same volume and replaces
        // settings.json in one step.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
        // A leftover .tmp from an earlier failed save is simply overwritten by the next save.
        File.Move(tmp, path, overwrite: true);
    }
}
