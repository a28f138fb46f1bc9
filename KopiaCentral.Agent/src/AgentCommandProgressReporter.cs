/*
 * Keeps the context of one operator command, set by Begin and reset by Clear, and builds a
 * timestamped log of its steps. Each ReportAsync call appends a line under a lock and then,
 * outside the lock, sends the step, the percentage and the whole log so far to the hub. Without a
 * context the step is only logged locally. Hub failures become warnings, while cancellation still
 * propagates.
 */
using Microsoft.Extensions.Logging;
using KopiaCentral.Contracts;

namespace KopiaCentral.Agent;

/// <summary>Invia stato di avanzamento al Hub durante comandi operator (repository connect/create, backup, ecc.).</summary>
public sealed class AgentCommandProgressReporter
{
    private readonly HubApiClient _hub;
    private readonly ILogger<AgentCommandProgressReporter> _logger;
    private readonly object _lock = new();
    private Guid? _commandId;
    private Guid? _agentId;
    private string? _apiKey;
    /// <summary>
    /// Holds every step of the current command; only Begin and Clear empty it.
    /// </summary>
    private readonly System.Text.StringBuilder _log = new();

    public AgentCommandProgressReporter(HubApiClient hub, ILogger<AgentCommandProgressReporter> logger)
    {
        _hub = hub;
        _logger = logger;
    }

    public void Begin(Guid agentId, string apiKey, Guid commandId)
    {
        lock (_lock)
        {
            _agentId = agentId;
            _apiKey = apiKey;
            _commandId = commandId;
            // Clearing here keeps lines from the previous command out of the new command's log.
            _log.Clear();
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _commandId = null;
            _agentId = null;
            _apiKey = null;
            _log.Clear();
        }
    }

    public string GetLog()
    {
        lock (_lock)
            return _log.ToString();
    }

    public async Task ReportAsync(string step, int? percent = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(step))
            return;

        Guid? commandId;
        Guid? agentId;
        string? apiKey;
        string fullLog;

        // Context and log are read together under the lock, so the network call below runs without
        // holding it and always sees a consistent triple.
        lock (_lock)
        {
            commandId = _commandId;
            agentId = _agentId;
            apiKey = _apiKey;

            var ts = KcTime.Clock(DateTimeOffset.UtcNow);
            // With percent 40 and step " Snapshot ", this gives "[ts] (40%) Snapshot".
            var line = percent is { } pct
                ? $"[{ts}] ({pct}%) {step.Trim()}"
                : $"[{ts}] {step.Trim()}";
            // Newlines go only between lines, so the log never ends with a blank line.
            if (_log.Length > 0)
                _log.AppendLine();
            _log.Append(line);
            fullLog = _log.ToString();
        }

        _logger.LogInformation("Comando {CommandId}: {Step}", commandId, step);

        // The step has already been added to the log even when no command context is set or the
        // key is blank.
        if (commandId is null || agentId is null || string.IsNullOrWhiteSpace(apiKey))
            return;

        try
        {
            await _hub.ReportCommandProgressAsync(
                    agentId.Value,
                    apiKey,
                    commandId.Value,
                    new CommandProgressRequest
                    {
                        Message = step.Trim(),
                        Percent = percent,
                        FullLog = fullLog
                    },
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The when filter keeps OperationCanceledException out of this catch, so cancellation
            // still reaches the caller.
            _logger.LogWarning(ex, "Invio progresso comando {CommandId} fallito", commandId);
        }
    }
}
