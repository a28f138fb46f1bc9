/*
 * Saves, for each normalized source path, one pending snapshot request and a short list of
 * snapshot start times already tied to a trigger kind. Everything lives in a JSON file. Remember
 * sets the pending request, and Forget withdraws it when the trigger call failed. Describe turns
 * the pending request into a match the first time a snapshot start falls inside its window. State
 * is loaded once in the constructor, and every change rewrites the whole file under a lock.
 */
using Microsoft.Extensions.Hosting;

namespace KopiaCentral.Agent;

/// <summary>
/// Records what started each snapshot run so schedule indicators can be drawn later.
/// Matched triggers are kept only for the last ten snapshots of a path.
/// </summary>
public sealed class SnapshotTriggerStore
{
    /// <summary>
    /// A snapshot that starts up to twelve hours after the request can still be matched to it.
    /// </summary>
    public static readonly TimeSpan MatchWindow = TimeSpan.FromHours(12);
    /// <summary>
    /// Also accepts a start up to one minute before the recorded request time.
    /// </summary>
    private static readonly TimeSpan EarlyTolerance = TimeSpan.FromMinutes(1);

    private const int MatchedPerPath = 10;

    private sealed class StoredTriggers
    {
        /// <summary>
        /// Set only when a fresh file is created. Unmatched snapshots that start before this time
        /// get null instead of "kopia".
        /// </summary>
        public DateTimeOffset TrackingSinceUtc { get; set; }
        public Dictionary<string, PathTriggers> Paths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class PathTriggers
    {
        /// <summary>
        /// Each path has a single slot, so a new Remember replaces an earlier request that was
        /// never matched.
        /// </summary>
        public PendingRequest? Pending { get; set; }
        public List<MatchedSnapshot> Matched { get; set; } = [];
    }

    private sealed class PendingRequest
    {
        public string Kind { get; set; } = "manual";
        public DateTimeOffset RequestedUtc { get; set; }
    }

    private sealed class MatchedSnapshot
    {
        public DateTimeOffset StartUtc { get; set; }
        public string Kind { get; set; } = "manual";
    }

    private readonly string _path;
    private readonly StoredTriggers _state;
    private readonly Lock _gate = new();
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public SnapshotTriggerStore(IHostEnvironment env)
    {
        var stateDir = OperatingSystem.IsWindows()
            ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
            : System.IO.Path.Combine(env.ContentRootPath, "state");
        Directory.CreateDirectory(stateDir);
        _path = System.IO.Path.Combine(stateDir, "snapshot-triggers.json");
        // If the file is missing or cannot be parsed, Load writes a new one, and that resets
        // TrackingSinceUtc to now.
        _state = Load();
    }

    public void Remember(string path, string kind, DateTimeOffset requestedUtc)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        lock (_gate)
        {
            Entry(path).Pending = new PendingRequest { Kind = kind, RequestedUtc = requestedUtc };
            Save();
        }
    }

    /// <summary>Drops a request that Kopia never turned into a snapshot, so it cannot
    /// be matched against one started by something else later on.</summary>
    public void Forget(string path, DateTimeOffset requestedUtc)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        lock (_gate)
        {
            // Clears the request only if it is still the same one. A newer Remember made in the
            // meantime survives.
            if (!_state.Paths.TryGetValue(Normalize(path), out var entry)
                || entry.Pending?.RequestedUtc != requestedUtc)
                return;
            entry.Pending = null;
            Save();
        }
    }

    /// <summary>Which trigger, if known, started the snapshot that began at the given time.</summary>
    public string? Describe(string path, DateTimeOffset? startUtc)
    {
        if (string.IsNullOrWhiteSpace(path) || startUtc is not { } start)
            return null;
        lock (_gate)
        {
            var entry = _state.Paths.GetValueOrDefault(Normalize(path));
            // The match is on exact start time, so later calls for an already matched snapshot
            // return its kind without needing a pending request.
            var known = entry?.Matched.FirstOrDefault(m => m.StartUtc == start);
            if (known != null)
                return known.Kind;

            var pending = entry?.Pending;
            // Example: with a request at 10:00, starts from 09:59 through 22:00 match, while 09:58
            // or 22:01 do not.
            if (pending != null && start >= pending.RequestedUtc - EarlyTolerance
                && start - pending.RequestedUtc <= MatchWindow)
            {
                entry!.Matched.Add(new MatchedSnapshot { StartUtc = start, Kind = pending.Kind });
                if (entry.Matched.Count > MatchedPerPath)
                    entry.Matched.RemoveRange(0, entry.Matched.Count - MatchedPerPath);
                // Consuming the request means it can be attributed to only one snapshot.
                entry.Pending = null;
                Save();
                return pending.Kind;
            }

            // Nothing we started: don't attribute it to us.
            return start >= _state.TrackingSinceUtc ? "kopia" : null;
        }
    }

    private PathTriggers Entry(string path)
    {
        var key = Normalize(path);
        if (!_state.Paths.TryGetValue(key, out var entry))
            _state.Paths[key] = entry = new PathTriggers();
        return entry;
    }

    private StoredTriggers Load()
    {
        try
        {
            if (File.Exists(_path)
                && System.Text.Json.JsonSerializer.Deserialize<StoredTriggers>(File.ReadAllText(_path), JsonOptions) is { } loaded)
            {
                // Rebuilds the dictionary because the deserialized one compares keys
                // case-sensitively, and lookups here rely on case-insensitive matching.
                loaded.Paths = new Dictionary<string, PathTriggers>(loaded.Paths, StringComparer.OrdinalIgnoreCase);
                return loaded;
            }
        }
        catch
        {
        }
        var fresh = new StoredTriggers { TrackingSinceUtc = DateTimeOffset.UtcNow };
        // Written at once so TrackingSinceUtc survives a restart even if nothing is ever
        // remembered.
        File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(fresh, JsonOptions));
        return fresh;
    }

    private void Save() => File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(_state, JsonOptions));

    /// <summary>
    /// Trims whitespace, then trailing slashes of either kind. For example, " C:\Data\ " becomes
    /// "C:\Data", and with the case-insensitive comparer "c:\data/" finds the same entry.
    /// </summary>
    private static string Normalize(string path) => path.Trim().TrimEnd('\\', '/');
}
