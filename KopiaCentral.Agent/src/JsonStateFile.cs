using System.Text.Json;

namespace KopiaCentral.Agent;

/// <summary>Reads and writes the JSON state files of the stores, written atomically (temp file, then move).</summary>
internal static class JsonStateFile
{
    /// <summary>Null when the file is missing or cannot be read or parsed; the store starts empty.</summary>
    public static T? Read<T>(string path, JsonSerializerOptions options, ILogger logger) where T : class
    {
        if (!File.Exists(path))
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), options);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning(ex, "File di stato non leggibile: {Path}", path);
            return null;
        }
    }

    public static void Write<T>(string path, T value, JsonSerializerOptions options)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, options));
        File.Move(tmp, path, overwrite: true);
    }
}
