using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using System.Text.Json;
using KopiaCentral.Contracts;

namespace KopiaCentral.Agent;

public sealed class AgentStateStore
{
    private readonly string _path;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// A configured StateFile is used as given, a relative one under the working folder. Otherwise
    /// the file goes under common application data on Windows, or under the content root's "state"
    /// folder elsewhere.
    /// </summary>
    public AgentStateStore(IOptions<AgentOptions> options, IHostEnvironment env)
    {
        var configured = options.Value.StateFile;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            _path = Path.GetFullPath(configured);
        }
        else
        {
            var dir = OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
                : Path.Combine(env.ContentRootPath, "state");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "agent-state.json");
        }

        // Also creates the parent folder of a configured path.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public string FilePath => _path;

    public AgentPersistedState? Load()
    {
        // Returns null when no file exists. Read and JSON errors reach the caller.
        if (!File.Exists(_path))
            return null;

        var json = File.ReadAllText(_path);
        return JsonSerializer.Deserialize<AgentPersistedState>(json, JsonOptions);
    }

    /// <summary>The hub URL saved as an override, or null when none is saved or the file is unreadable.</summary>
    public string? GetSavedHubUrl()
    {
        try
        {
            return Load()?.HubUrlOverride;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    public void Save(AgentPersistedState state)
    {
        // The whole file is overwritten on every save.
        File.WriteAllText(_path, JsonSerializer.Serialize(state, JsonOptions));
    }
}

/// <summary>
/// A null KopiaManagementEnabled means no local override is set.
/// </summary>
public sealed class AgentPersistedState
{
    public Guid AgentId { get; set; }
    public string ApiKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTimeOffset? LastMySqlBackupUtc { get; set; }
    public DateTimeOffset? LastMySqlAttemptUtc { get; set; }
    public string? LastMySqlBackupZip { get; set; }
    public long? LastMySqlBackupSizeBytes { get; set; }
    public DateTimeOffset? LastDiskImageUtc { get; set; }
    public string? LastDiskImagePath { get; set; }
    public long? LastDiskImageSizeBytes { get; set; }
    public DateTimeOffset? LastDiskImageAttemptUtc { get; set; }
    public string? HubUrlOverride { get; set; }
    public string? EnrollmentTokenOverride { get; set; }

    /// <summary>Override locale gestione Kopia (installazioni avanzate).</summary>
    public bool? KopiaManagementEnabled { get; set; }
}
