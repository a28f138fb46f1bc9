using System.Text.Json;

namespace KopiaCentral.Agent;

/// <summary>Reads the JSON state files that the stores write atomically (temp file, then move).</summary>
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
}
