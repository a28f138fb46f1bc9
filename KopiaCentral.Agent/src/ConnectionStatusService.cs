/*
 * Tracks the live connection state of two targets, Hub and Kopia, and keeps a fixed-size ring
 * buffer of log entries. Each Record method turns one outcome into a state, level, message and
 * detail, then passes them to Update. Update changes the target under one lock and decides whether
 * to append a log. GetSnapshot copies both targets and returns the matching logs newest first.
 */
namespace KopiaCentral.Agent;

public sealed class ConnectionLogEntry
{
    public long Id { get; init; }
    public DateTimeOffset Utc { get; init; }
    /// <summary>Hub | Kopia</summary>
    public string Target { get; init; } = "";
    public string Level { get; init; } = "Information";
    public string Message { get; init; } = "";
    public string? Detail { get; init; }
}

public sealed class ConnectionTargetSnapshot
{
    public string Target { get; init; } = "";
    /// <summary>unknown | connecting | connected | disconnected | error</summary>
    public string State { get; set; } = "unknown";
    public string? Endpoint { get; set; }
    public string? Detail { get; set; }
    public DateTimeOffset? LastSuccessUtc { get; set; }
    public DateTimeOffset? LastFailureUtc { get; set; }
    public string? LastError { get; set; }
    public string? LastMessage { get; set; }
}

public sealed class ConnectionsSnapshot
{
    public required ConnectionTargetSnapshot Hub { get; init; }
    public required ConnectionTargetSnapshot Kopia { get; init; }
    public required IReadOnlyList<ConnectionLogEntry> Logs { get; init; }
    public int LogCapacity { get; init; }
}

public sealed class ConnectionStatusService
{
    /// <summary>
    /// A repeated success with an unchanged state is logged at most once per this interval for each
    /// target.
    /// </summary>
    private static readonly TimeSpan PeriodicLogInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Ring buffer: _head is the next slot to write and _count is how many slots are filled, up to
    /// the buffer length.
    /// </summary>
    private readonly ConnectionLogEntry[] _buffer;
    private int _count;
    private int _head;
    private readonly object _gate = new();
    /// <summary>
    /// AddLog takes Increment minus one, so the first entry gets Id 1.
    /// </summary>
    private long _nextId = 1;

    private readonly ConnectionTargetSnapshot _hub = new() { Target = "Hub" };
    private readonly ConnectionTargetSnapshot _kopia = new() { Target = "Kopia" };
    /// <summary>
    /// MinValue makes the periodic timer due on the first repeated success.
    /// </summary>
    private DateTimeOffset _lastHubPeriodicLog = DateTimeOffset.MinValue;
    private DateTimeOffset _lastKopiaPeriodicLog = DateTimeOffset.MinValue;

    public ConnectionStatusService(int capacity = 1500)
    {
        // The capacity is clamped to 100..10000, so a request of 50 gives 100 slots and the
        // default gives 1500.
        _buffer = new ConnectionLogEntry[Math.Clamp(capacity, 100, 10_000)];
    }

    public int LogCapacity => _buffer.Length;

    public void RecordHubSuccess(string endpoint, Guid? agentId, string? message = null)
    {
        // AgentId goes into the detail only when it has a value that is not Guid.Empty.
        var detail = agentId is { } id && id != Guid.Empty ? $"AgentId={id}" : null;
        Update(_hub, "connected", endpoint, "Information", message ?? "Connessione Hub OK", detail, ref _lastHubPeriodicLog);
    }

    /// <summary>Heartbeat success, with the hub URL saved in the agent state as detail.</summary>
    public void RecordHubSuccess(string endpoint, string? savedHubUrl) =>
        Update(_hub, "connected", endpoint, "Information", "Connessione Hub OK", HubDetail(0, savedHubUrl), ref _lastHubPeriodicLog);

    public void RecordHubFailure(string endpoint, string error, int statusCode = 0, string? savedHubUrl = null) =>
        Update(_hub, "error", endpoint, "Error", error, HubDetail(statusCode, savedHubUrl), ref _lastHubPeriodicLog, forceLog: true);

    private static string? HubDetail(int statusCode, string? savedHubUrl)
    {
        var parts = new List<string>();
        if (statusCode > 0) parts.Add("HTTP " + statusCode);
        if (!string.IsNullOrWhiteSpace(savedHubUrl)) parts.Add("URL salvato: " + savedHubUrl);
        // For example, status 503 with a saved URL gives "HTTP 503 · URL salvato: <url>". With
        // neither, the result is null, so Update keeps the previous Detail.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    public void RecordHubEnrolling(string endpoint, string message) =>
        Update(_hub, "connecting", endpoint, "Information", message, null, ref _lastHubPeriodicLog, forceLog: true);

    public void RecordKopiaSuccess(string endpoint, bool repoConnected, string? repoDescription, string? version)
    {
        var state = repoConnected ? "connected" : "disconnected";
        var level = repoConnected ? "Information" : "Warning";
        var message = repoConnected
            ? "Kopia API OK · repo: " + (repoDescription ?? "connesso")
            : "Kopia API raggiungibile ma repository non connesso";
        // The version is preferred as the detail, for example "v1.2". Without a version, the
        // repository description is used.
        var detail = version is not null ? "v" + version : repoDescription;
        Update(_kopia, state, endpoint, level, message, detail, ref _lastKopiaPeriodicLog);
    }

    public void RecordKopiaFailure(string endpoint, string error, string? detail = null) =>
        Update(_kopia, "error", endpoint, "Error", error, detail, ref _lastKopiaPeriodicLog, forceLog: true);

    public ConnectionsSnapshot GetSnapshot(string? target = null, int take = 200)
    {
        // take is clamped to 1..2000.
        take = Math.Clamp(take, 1, 2000);
        lock (_gate)
        {
            // SnapshotLogs yields entries oldest first, so Reverse followed by Take gives the
            // newest entries. The target filter runs before Take, so take counts only matching
            // entries. A null target matches every entry.
            var logs = SnapshotLogs()
                .Where(e => target is null || string.Equals(e.Target, target, StringComparison.OrdinalIgnoreCase))
                .Reverse()
                .Take(take)
                .ToList();

            // Copies are returned, so later updates do not change a snapshot a caller already
            // holds.
            return new ConnectionsSnapshot
            {
                Hub = CloneSnapshot(_hub),
                Kopia = CloneSnapshot(_kopia),
                Logs = logs,
                LogCapacity = _buffer.Length
            };
        }
    }

    private void Update(
        ConnectionTargetSnapshot snap,
        string state,
        string endpoint,
        string level,
        string message,
        string? detail,
        ref DateTimeOffset lastPeriodic,
        bool forceLog = false)
    {
        var now = DateTimeOffset.UtcNow;
        // The previous state and the periodic timer are read under the same lock that updates
        // them, so concurrent updates of one target each see the other's result.
        lock (_gate)
        {
            var stateChanged = !string.Equals(snap.State, state, StringComparison.OrdinalIgnoreCase);
            // Warning counts as an error here, so a Kopia instance that is reachable but has its
            // repository disconnected is logged on every call.
            var isError = string.Equals(level, "Error", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(level, "Warning", StringComparison.OrdinalIgnoreCase);
            // A periodic log is only for quiet repeats: same state, not an error, not forced, and
            // at least five minutes since the last periodic log.
            var periodicDue = !forceLog && !stateChanged && !isError && (now - lastPeriodic) >= PeriodicLogInterval;

            snap.State = state;
            snap.Endpoint = endpoint;
            snap.LastMessage = message;
            // A blank detail keeps the previous Detail instead of clearing it.
            if (!string.IsNullOrWhiteSpace(detail))
                snap.Detail = detail;

            // "connected" records a success and clears LastError. "error" and "disconnected"
            // record a failure. "connecting" changes neither time.
            if (string.Equals(state, "connected", StringComparison.OrdinalIgnoreCase))
            {
                snap.LastSuccessUtc = now;
                snap.LastError = null;
            }
            else if (string.Equals(state, "error", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(state, "disconnected", StringComparison.OrdinalIgnoreCase))
            {
                snap.LastFailureUtc = now;
                snap.LastError = message;
            }

            if (forceLog || stateChanged || isError || periodicDue)
            {
                AddLog(snap.Target, level, message, detail);
                // Only a periodic log resets the timer. Logs written because of a state change, an
                // error or forceLog leave it alone.
                if (periodicDue)
                    lastPeriodic = now;
            }
        }
    }

    /// <summary>
    /// AddLog is called only from Update while _gate is held, so the buffer fields change under
    /// that lock.
    /// </summary>
    private void AddLog(string target, string level, string message, string? detail)
    {
        var entry = new ConnectionLogEntry
        {
            Id = Interlocked.Increment(ref _nextId) - 1,
            Utc = DateTimeOffset.UtcNow,
            Target = target,
            Level = level,
            Message = Truncate(message, 2000),
            Detail = detail is null ? null : Truncate(detail, 4000)
        };
        // Once the buffer is full, this overwrites the oldest entry, which sits at _head.
        _buffer[_head] = entry;
        _head = (_head + 1) % _buffer.Length;
        if (_count < _buffer.Length)
            _count++;
    }

    private IEnumerable<ConnectionLogEntry> SnapshotLogs()
    {
        // Until the buffer fills, the oldest entry is at slot 0. After that, it is at _head. For
        // example, with 100 slots after 103 writes, _head is 3 and the read order is slots 3..99
        // and then 0..2.
        var start = _count < _buffer.Length ? 0 : _head;
        for (var i = 0; i < _count; i++)
        {
            var idx = (start + i) % _buffer.Length;
            var e = _buffer[idx];
            if (e is not null)
                yield return e;
        }
    }

    private static ConnectionTargetSnapshot CloneSnapshot(ConnectionTargetSnapshot src) => new()
    {
        Target = src.Target,
        State = src.State,
        Endpoint = src.Endpoint,
        Detail = src.Detail,
        LastSuccessUtc = src.LastSuccessUtc,
        LastFailureUtc = src.LastFailureUtc,
        LastError = src.LastError,
        LastMessage = src.LastMessage
    };

    /// <summary>
    /// A cut string gets an ellipsis appended, so it ends up max + 1 characters long.
    /// </summary>
    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max] + "…";
}
