/*
 * Keeps recent warning-and-above log entries in memory for the Agent's operational view.
 * AgentOperationalLoggerProvider gives every category a logger that feeds one
 * AgentOperationalLogStore. The store drops lower levels and Microsoft/System noise below Error,
 * truncates long text and overwrites the oldest entry when full. Query copies the ring under a
 * lock and then filters it, returning the newest entries first.
 */
using Microsoft.Extensions.Logging;

namespace KopiaCentral.Agent;

/// <summary>Voce di log operativa dell'Agent (backup, Kopia, comandi).</summary>
public sealed class AgentLogEntry
{
    public long Id { get; init; }
    public DateTimeOffset Utc { get; init; }
    public string Level { get; init; } = "Information";
    public string Category { get; init; } = "";
    public string Message { get; init; } = "";
    public string? Exception { get; init; }

    /// <summary>
    /// Level holds LogLevel.ToString() output, so it is compared against the enum names.
    /// </summary>
    public bool IsError =>
        string.Equals(Level, nameof(LogLevel.Error), StringComparison.OrdinalIgnoreCase)
        || string.Equals(Level, nameof(LogLevel.Critical), StringComparison.OrdinalIgnoreCase);

    public bool IsWarningOrError =>
        IsError || string.Equals(Level, nameof(LogLevel.Warning), StringComparison.OrdinalIgnoreCase);
}

/// <summary>Buffer circolare thread-safe per log operativi Agent (warning+ + catture dedicate).</summary>
public sealed class AgentOperationalLogStore
{
    /// <summary>
    /// Ring buffer: _head is the next slot to write, and _count grows up to the capacity and then
    /// stays there.
    /// </summary>
    private readonly AgentLogEntry[] _buffer;
    private readonly object _gate = new();
    /// <summary>
    /// Interlocked.Increment returns the new value, so subtracting 1 makes the first Id 1.
    /// </summary>
    private long _nextId = 1;
    private int _count;
    private int _head;

    public AgentOperationalLogStore(int capacity = 3000)
    {
        // Capacity is forced into 100..20000, e.g. 50 becomes 100 and 50000 becomes 20000.
        _buffer = new AgentLogEntry[Math.Clamp(capacity, 100, 20_000)];
    }

    public int Capacity => _buffer.Length;

    public void Add(LogLevel level, string category, string message, Exception? exception)
    {
        if (level < LogLevel.Warning)
            return;

        // Skip high-frequency framework noise that is not actionable.
        if (ShouldSkip(category, level))
            return;

        var entry = new AgentLogEntry
        {
            Id = Interlocked.Increment(ref _nextId) - 1,
            Utc = DateTimeOffset.UtcNow,
            Level = level.ToString(),
            Category = ShortCategory(category),
            Message = Truncate(message, 4000),
            Exception = exception is null ? null : Truncate(exception.ToString(), 12_000)
        };

        lock (_gate)
        {
            _buffer[_head] = entry;
            // Wrapping the head overwrites the oldest entry once the buffer is full.
            _head = (_head + 1) % _buffer.Length;
            if (_count < _buffer.Length)
                _count++;
        }
    }

    public IReadOnlyList<AgentLogEntry> Query(bool errorsOnly = false, string? search = null, int take = 500)
    {
        take = Math.Clamp(take, 1, 5000);
        List<AgentLogEntry> snapshot;
        lock (_gate)
        {
            snapshot = new List<AgentLogEntry>(_count);
            // Once the buffer is full, the oldest entry sits at _head. With capacity 100 after 105
            // adds, head is 5 and reading runs through slots 5..99 and then 0..4.
            var start = _count < _buffer.Length ? 0 : _head;
            for (var i = 0; i < _count; i++)
            {
                var idx = (start + i) % _buffer.Length;
                if (_buffer[idx] is { } e)
                    snapshot.Add(e);
            }
        }

        IEnumerable<AgentLogEntry> query = snapshot;

        // Warnings, errors, criticals and any entry carrying an exception all pass this filter.
        if (errorsOnly)
            query = query.Where(e => e.IsError || e.Exception != null ||
                                     string.Equals(e.Level, nameof(LogLevel.Warning), StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(search))
        {
            var q = search.Trim();
            query = query.Where(e =>
                e.Message.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                e.Category.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (e.Exception?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                e.Level.Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        // The list is reversed first, so take keeps the newest entries.
        return query.Reverse().Take(take).ToList();
    }

    private static bool ShouldSkip(string category, LogLevel level)
    {
        // Framework categories are kept only at Error or above; other categories keep warnings
        // too.
        if ((category.StartsWith("Microsoft.", StringComparison.Ordinal) ||
             category.StartsWith("System.", StringComparison.Ordinal)) &&
            level < LogLevel.Error)
            return true;

        return false;
    }

    private static string ShortCategory(string category)
    {
        if (string.IsNullOrWhiteSpace(category))
            return "";
        var dot = category.LastIndexOf('.');
        // "KopiaCentral.Agent.Worker" becomes "Worker"; a name ending in a dot is kept whole.
        return dot >= 0 && dot < category.Length - 1 ? category[(dot + 1)..] : category;
    }

    /// <summary>
    /// Cutting at max and adding an ellipsis gives max+1 characters, e.g. 4001 for messages.
    /// </summary>
    private static string Truncate(string value, int max)
        => value.Length <= max ? value : value[..max] + "…";
}

/// <summary>Inoltra log Warning+ nel buffer operativo Agent.</summary>
public sealed class AgentOperationalLoggerProvider : ILoggerProvider
{
    private readonly AgentOperationalLogStore _store;

    public AgentOperationalLoggerProvider(AgentOperationalLogStore store)
        => _store = store;

    /// <summary>
    /// Every category gets a new logger, but all of them write to the same store.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new StoreLogger(categoryName, _store);

    public void Dispose()
    {
    }

    private sealed class StoreLogger : ILogger
    {
        private readonly string _category;
        private readonly AgentOperationalLogStore _store;

        public StoreLogger(string category, AgentOperationalLogStore store)
        {
            _category = category;
            _store = store;
        }

        /// <summary>
        /// Scopes are not supported; the returned null means there is nothing to dispose.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            // The formatter runs only after the level check, so dropped levels never build their
            // message.
            _store.Add(logLevel, _category, formatter(state, exception), exception);
        }
    }
}
