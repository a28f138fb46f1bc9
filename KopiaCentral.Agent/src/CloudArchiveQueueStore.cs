using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace KopiaCentral.Agent;

/// <summary>
/// Coda persistente dei caricamenti cloud in background, salvata su disco per sopravvivere ai
/// riavvii del service.
/// </summary>
public sealed class CloudArchiveQueueStore
{
    private readonly ILogger<CloudArchiveQueueStore> _logger;
    private readonly string _path;
    private readonly object _gate = new();

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public CloudArchiveQueueStore(IHostEnvironment env, ILogger<CloudArchiveQueueStore> logger)
    {
        _logger = logger;
        // Uses the same folder as CloudArchiveConfigStore.
        var baseDir = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
            : Path.Combine(env.ContentRootPath, "state");
        Directory.CreateDirectory(baseDir);
        _path = Path.Combine(baseDir, "cloud-archive-queue.json");
    }

    /// <summary>Esegue <paramref name="change"/> sotto lock e ripersiste atomicamente su disco.</summary>
    public T Update<T>(Func<CloudArchiveQueueState, T> change)
    {
        // If change throws, nothing is written. Otherwise the state is written even when change
        // altered nothing.
        lock (_gate)
        {
            var state = LoadUnlocked();
            var result = change(state);
            // The atomic write leaves the previous file intact after a crash mid-write.
            JsonStateFile.Write(_path, state, JsonOptions);
            return result;
        }
    }

    /// <summary>
    /// Reloads from disk on each call, so changes made inside read are not saved.
    /// </summary>
    public T Read<T>(Func<CloudArchiveQueueState, T> read)
    {
        lock (_gate) return read(LoadUnlocked());
    }

    /// <summary>
    /// When the reader returns null, an empty queue is used.
    /// </summary>
    private CloudArchiveQueueState LoadUnlocked()
        => JsonStateFile.Read<CloudArchiveQueueState>(_path, JsonOptions, _logger) ?? new CloudArchiveQueueState();
}

/// <summary>
/// AfterSnapshot keys ignore case, while Multipart keys compare ordinally, matching case-sensitive
/// S3 object keys.
/// </summary>
public sealed class CloudArchiveQueueState
{
    public List<CloudArchiveQueueItem> Items { get; set; } = new();

    /// <summary>
    /// Eventi "dopo snapshot": chiave → ultima richiesta.
    /// </summary>
    // Filled into the instance above, so the comparer survives a reload.
    [System.Text.Json.Serialization.JsonObjectCreationHandling(System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public Dictionary<string, DateTimeOffset> AfterSnapshot { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Multipart in corso per oggetto S3, persistiti su disco insieme alla coda.
    /// </summary>
    public Dictionary<string, CloudArchiveMultipartState> Multipart { get; set; }
        = new(StringComparer.Ordinal);
}

public sealed class CloudArchiveQueueItem
{
    /// <summary>
    /// These defaults apply only to new items; loaded items keep their stored Id and QueuedUtc.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Kind { get; set; } = "";
    public string? Category { get; set; }
    public string? Path { get; set; }
    public List<string> Files { get; set; } = new();
    public DateTimeOffset QueuedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class CloudArchiveMultipartState
{
    public string Bucket { get; set; } = "";
    public string UploadId { get; set; } = "";
    public string FilePath { get; set; } = "";
    public long Length { get; set; }
    public DateTime LastWriteUtc { get; set; }

    /// <summary>
    /// PartSize usato per iniziare il multipart.
    /// </summary>
    public long PartSize { get; set; }

    /// <summary>UTC di <c>InitiateMultipartUpload</c>.</summary>
    public DateTimeOffset InitiatedUtc { get; set; }
}
