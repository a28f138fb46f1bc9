/*
 * Builds the data for the agent's local dashboard and handles its connection and command actions.
 * GetOverviewAsync gathers Kopia repository, sources and snapshots, MySQL and disk-image status,
 * disk usage, agent identity and hub/connection state into one anonymous object. Each part runs in
 * its own try block, so a failure adds a scoped message to the errors list and the remaining parts
 * still run. Kopia and hub probes and settings saves report their outcomes to the shared
 * connection status service, and commands run inline or in the background depending on their type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FileAttributes = System.IO.FileAttributes;

namespace KopiaCentral.Agent;

/// <summary>
/// Holds only injected services, so every call reads current state from them rather than from
/// cached copies.
/// </summary>
public sealed class LocalDashboardService
{
    private readonly KopiaApiClient _kopia;
    private readonly CompleteSnapshotTracker _completeSnapshots;
    private readonly MySqlBackupService _mysql;
    private readonly DiskImageService _diskImage;
    private readonly DiskUsageProbe _diskUsage;
    private readonly KopiaRepoLocator _repoLocator;
    private readonly CommandExecutor _executor;
    private readonly AgentStateStore _stateStore;
    private readonly HubConnectionSettings _hubConnection;
    private readonly HubEnrollmentService _enrollment;
    private readonly KopiaConnectionSettings _kopiaConnection;
    private readonly ConnectionStatusService _connections;
    private readonly HubApiClient _hubApi;
    private readonly IOptions<AgentOptions> _agentOptions;
    private readonly SourceScheduleStore _schedules;
    private readonly SnapshotTriggerStore _triggers;
    private readonly Microsoft.Extensions.Logging.ILogger<LocalDashboardService> _logger;

    public LocalDashboardService(
        KopiaApiClient kopia,
        CompleteSnapshotTracker completeSnapshots,
        MySqlBackupService mysql,
        DiskImageService diskImage,
        DiskUsageProbe diskUsage,
        KopiaRepoLocator repoLocator,
        CommandExecutor executor,
        AgentStateStore stateStore,
        HubConnectionSettings hubConnection,
        HubEnrollmentService enrollment,
        KopiaConnectionSettings kopiaConnection,
        ConnectionStatusService connections,
        HubApiClient hubApi,
        IOptions<AgentOptions> agentOptions,
        SourceScheduleStore schedules,
        SnapshotTriggerStore triggers,
        Microsoft.Extensions.Logging.ILogger<LocalDashboardService> logger)
    {
        _kopia = kopia;
        _completeSnapshots = completeSnapshots;
        _mysql = mysql;
        _diskImage = diskImage;
        _diskUsage = diskUsage;
        _repoLocator = repoLocator;
        _executor = executor;
        _stateStore = stateStore;
        _hubConnection = hubConnection;
        _enrollment = enrollment;
        _kopiaConnection = kopiaConnection;
        _connections = connections;
        _hubApi = hubApi;
        _agentOptions = agentOptions;
        _schedules = schedules;
        _triggers = triggers;
        _logger = logger;
    }

    /// <summary>
    /// Sections run in a fixed order because later ones read earlier results: sources feed disk
    /// usage, MySQL and disk-image status supply the repo root, and history is enriched last.
    /// Values already assigned before a failure are kept, so a Kopia error after the status call
    /// still reports the endpoint and connected flag it reached.
    /// </summary>
    public async Task<object> GetOverviewAsync(CancellationToken ct)
    {
        var errors = new List<string>();
        var connected = false;
        string? repo = null;
        string? kopiaVersion = null;
        string? kopiaConfig = null;
        var sources = new List<SourceStatusDto>();
        var snapshots = new List<SnapshotInfoDto>();
        var history = new List<DailyBackupStatusDto>();
        var kopiaEndpoint = _kopia.EffectiveBaseUrl;
        // The discovery hint describes the endpoint as configured before any call, while
        // kopiaEndpoint is re-read below after the client has talked to the API.
        var kopiaDiscoveryHint = KopiaLocalDiscovery.DescribeDiscovery(kopiaEndpoint);

        try
        {
            var status = await _kopia.GetStatusAsync(ct);
            connected = status?.Connected ?? false;
            // Repository label falls back from Description to Storage to ConfigFile, taking the
            // first non-null value.
            repo = status?.Description ?? status?.Storage ?? status?.ConfigFile;
            kopiaConfig = status?.ConfigFile;
            kopiaEndpoint = _kopia.EffectiveBaseUrl;
            kopiaVersion = await _kopia.TryGetVersionAsync(ct);
            if (connected)
            {
                var kopiaSources = await _kopia.GetSourcesAsync(ct);
                // All sources are enriched concurrently; Task.WhenAll returns results in the same
                // order as kopiaSources.
                var statusTasks = kopiaSources.Select(s =>
                    SourcePolicyEnricher.BuildAsync(
                        s,
                        _kopia,
                        _schedules,
                        _triggers,
                        _logger,
                        ct));
                sources.AddRange(await Task.WhenAll(statusTasks));
                // Snapshots must be collected before ApplyTo, since CollectSnapshotsAsync feeds
                // the tracker through Observe and ApplyTo then copies that data onto the sources.
                snapshots = await CollectSnapshotsAsync(kopiaSources, ct);
                _completeSnapshots.ApplyTo(sources);
                // The DTOs are mapped back into KopiaSnapshotInfo carrying only id, times,
                // incomplete flag, size and failure count, which is all the history builder
                // receives from them.
                history = BackupHistoryBuilder.Build(
                    snapshots.Select(d => new KopiaSnapshotInfo
                    {
                        Id = d.Id,
                        StartTime = d.StartTimeUtc,
                        EndTime = d.EndTimeUtc,
                        Incomplete = d.Incomplete,
                        Summary = new KopiaEntrySummary { Size = d.SizeBytes, NumFailed = d.ErrorCount }
                    }).ToList(),
                    kopiaSources,
                    DateTimeOffset.UtcNow);
            }
            else
            {
                // The API answered but no repository is open, so sources, snapshots and history
                // stay empty.
                errors.Add("Kopia repository non connesso (API raggiungibile)");
            }
        }
        catch (Exception ex)
        {
            errors.Add(FormatError("Kopia", ex));
            _logger.LogWarning(ex, "Overview Kopia fallita");
            _connections.RecordKopiaFailure(kopiaEndpoint, ex.Message, ex.GetType().Name);
        }

        MySqlStatusDto? mysqlStatus = null;
        try
        {
            mysqlStatus = await _mysql.GetStatusAsync(ct);
        }
        catch (Exception ex)
        {
            errors.Add(FormatError("MySQL", ex));
        }

        DiskImageStatusDto? diskStatus = null;
        try
        {
            diskStatus = _diskImage.GetStatus();
        }
        catch (Exception ex)
        {
            errors.Add(FormatError("DiskImage", ex));
        }

        StorageUsageDto? storage = null;
        try
        {
            // Repo root comes from MySQL status first, then disk-image status, then the locator,
            // taking the first non-null value.
            var repoRoot = mysqlStatus?.KopiaRepoRoot
                           ?? diskStatus?.KopiaRepoRoot
                           ?? _repoLocator.ResolveRepoRoot();
            // If the Kopia section failed, sources is empty and only the MySQL, disk-image, config
            // and repo paths are measured.
            storage = _diskUsage.Measure(
                sources.Select(s => s.Path),
                mysqlStatus?.OutputDirectory,
                diskStatus?.OutputDirectory,
                kopiaConfig,
                repoRoot);
        }
        catch (Exception ex)
        {
            errors.Add(FormatError("Spazio disco", ex));
        }

        var identity = _stateStore.Load();
        // Name precedence: stored identity display name, then configured display name, then
        // machine name. With no stored identity and a blank configured name, the machine name is
        // shown.
        var agentName = !string.IsNullOrWhiteSpace(identity?.DisplayName)
            ? identity.DisplayName
            : string.IsNullOrWhiteSpace(_agentOptions.Value.DisplayName)
                ? Environment.MachineName
                : _agentOptions.Value.DisplayName;

        HubConnectionInfo? hubInfo = null;
        ConnectionsSnapshot? connSnapshot = null;
        try
        {
            hubInfo = _hubConnection.GetInfo();
            // The overview takes 50 connection entries; the dedicated connections call takes 300.
            connSnapshot = _connections.GetSnapshot(take: 50);
        }
        catch (Exception ex)
        {
            errors.Add(FormatError("Hub/connessioni", ex));
            _logger.LogWarning(ex, "Overview hub/connessioni fallita");
        }

        // Runs even when Kopia failed, so history may be empty here and is enriched only from
        // MySQL and disk-image status.
        DailyBackupHistoryEnricher.Apply(
            history,
            mysqlStatus,
            diskStatus,
            null,
            DateTimeOffset.UtcNow,
            null);

        // nextSnapshots holds one entry per source in source order; hubEnrolled is true only when
        // a stored identity exists with a non-empty AgentId.
        return new
        {
            agentName,
            machineName = Environment.MachineName,
            os = RuntimeInformation.OSDescription,
            agentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0",
            kopiaConnected = connected,
            kopiaVersion,
            kopiaEndpoint,
            kopiaDiscovery = kopiaDiscoveryHint,
            repository = repo,
            errors,
            sources,
            nextSnapshots = sources.Select(s => SourceScheduleHelpers.DescribeNextCell(s, DateTimeOffset.UtcNow)).ToList(),
            snapshots,
            backupHistory = history,
            mysql = mysqlStatus,
            diskImage = diskStatus,
            storage,
            hubEnrolled = identity is not null && identity.AgentId != Guid.Empty,
            hub = hubInfo,
            connections = connSnapshot
        };
    }

    /// <summary>
    /// Example: scope "MySQL", message "timeout", inner message "refused" gives "MySQL: timeout
    /// (refused)"; a blank message falls back to the exception type name, and a blank inner message
    /// is left out.
    /// </summary>
    private static string FormatError(string scope, Exception ex)
    {
        var detail = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
        if (ex.InnerException is not null && !string.IsNullOrWhiteSpace(ex.InnerException.Message))
        {
            detail = $"{detail} ({ex.InnerException.Message})";
        }

        return $"{scope}: {detail}";
    }

    /// <summary>
    /// Without probe this only reads what earlier calls recorded; with probe it first refreshes the
    /// hub and Kopia entries.
    /// </summary>
    public async Task<ConnectionsSnapshot> GetConnectionsAsync(bool probe, CancellationToken ct)
    {
        if (probe)
        {
            await ProbeConnectionsAsync(ct);
        }

        return _connections.GetSnapshot(take: 300);
    }

    /// <summary>
    /// The hub and Kopia checks are independent: a hub failure is recorded and the Kopia check
    /// still runs.
    /// </summary>
    private async Task ProbeConnectionsAsync(CancellationToken ct)
    {
        var hubUrl = _hubConnection.EffectiveHubUrl;

        var state = _stateStore.Load();
        // Authentication is attempted only with a non-empty AgentId and an API key; otherwise a
        // failure is recorded without contacting the hub.
        if (state is not null && state.AgentId != Guid.Empty && !string.IsNullOrWhiteSpace(state.ApiKey))
        {
            try
            {
                var ok = await _hubApi.TryAuthenticateAsync(state.AgentId, state.ApiKey, ct);
                if (ok)
                {
                    _connections.RecordHubSuccess(hubUrl, state.AgentId, "Verifica connessione Hub OK");
                }
                else
                {
                    _connections.RecordHubFailure(hubUrl, "Autenticazione Hub rifiutata");
                }
            }
            catch (Exception ex)
            {
                _connections.RecordHubFailure(hubUrl, ex.Message);
            }
        }
        else
        {
            _connections.RecordHubFailure(hubUrl, "Agent non registrato sulla console Hub");
        }

        try
        {
            var status = await _kopia.GetStatusAsync(ct);
            var version = await _kopia.TryGetVersionAsync(ct);
            // Recorded as a success whenever the API answers, against the endpoint the client
            // ended on. Whether the repository is open travels in the connected flag.
            _connections.RecordKopiaSuccess(
                _kopia.EffectiveBaseUrl,
                status?.Connected ?? false,
                status?.Description ?? status?.Storage ?? status?.ConfigFile,
                version);
        }
        catch (Exception ex)
        {
            _connections.RecordKopiaFailure(_kopia.EffectiveBaseUrl, ex.Message);
        }
    }

    public HubConnectionInfo GetHubConnection() => _hubConnection.GetInfo();

    public KopiaConnectionInfo GetKopiaConnection() => _kopiaConnection.GetInfo();

    /// <summary>
    /// Settings are saved before anything is checked, and Ok is true whenever no exception occurs,
    /// even when the repository is not connected. Any exception, including one from the status
    /// check after saving, returns Ok false with null Info.
    /// </summary>
    public async Task<(bool Ok, string Message, KopiaConnectionInfo? Info)> SaveKopiaConnectionAsync(
        string? baseUrl,
        string? uiUsername,
        string? uiPassword,
        string? controlPassword,
        bool autoDiscoverPort,
        bool updateUiPassword,
        bool updateControlPassword,
        CancellationToken ct)
    {
        try
        {
            var info = _kopiaConnection.Save(
                baseUrl,
                uiUsername,
                uiPassword,
                controlPassword,
                autoDiscoverPort,
                updateUiPassword,
                updateControlPassword);

            // Reloads the client from the saved settings so the following status call uses the new
            // URL and credentials.
            _kopia.ApplyRuntimeSettings();
            var status = await _kopia.GetStatusAsync(ct);
            var version = await _kopia.TryGetVersionAsync(ct);
            if (status?.Connected ?? false)
            {
                _connections.RecordKopiaSuccess(
                    _kopia.EffectiveBaseUrl,
                    true,
                    status.Description ?? status.Storage ?? status.ConfigFile,
                    version);
                return (true, $"Kopia connesso su {_kopia.EffectiveBaseUrl}. Repo: {status.Description ?? "OK"}", info);
            }

            // A null status means no status came back; a non-null status that is not connected
            // means the API answered without an open repository.
            var hint = status is null
                ? $"Impostazioni salvate ma stato Kopia non disponibile su {_kopia.EffectiveBaseUrl}."
                : $"Impostazioni salvate. API OK su {_kopia.EffectiveBaseUrl} ma repository non connesso (verifica che KopiaUI sia avviato).";
            // Logged as a Kopia success with connected false, since the API call itself completed.
            _connections.RecordKopiaSuccess(_kopia.EffectiveBaseUrl, false, status?.Description, version);
            return (true, hint, info);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Salvataggio connessione Kopia fallito");
            _connections.RecordKopiaFailure(_kopia.EffectiveBaseUrl, ex.Message);
            return (false, ex.Message, null);
        }
    }

    /// <summary>
    /// forceReenroll makes EnsureEnrolledAsync run enrollment again with the new URL and token. An
    /// empty AgentId afterwards still returns Ok true, only with the plain saved message.
    /// </summary>
    public async Task<(bool Ok, string Message)> SaveHubConnectionAsync(string? hubUrl, string? enrollmentToken, CancellationToken ct)
    {
        try
        {
            _hubConnection.SaveConnection(hubUrl, enrollmentToken, forceReenroll: true);
            var state = await _enrollment.EnsureEnrolledAsync(ct);
            if (state.AgentId != Guid.Empty)
            {
                return (true, $"Console Hub aggiornata. AgentId: {state.AgentId}");
            }

            return (true, "Impostazioni salvate.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Salvataggio connessione Hub fallito");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Each call gets a fresh command id. Long-running types are started without awaiting and with
    /// CancellationToken.None, so ending the request does not stop them; their failures are only
    /// logged and cancellation is ignored. Other types return the executor's task directly and use
    /// the caller's token.
    /// </summary>
    public Task<(bool Ok, string Message)> RunCommandAsync(string type, System.Text.Json.JsonElement? payload, CancellationToken ct)
    {
        var cmd = new AgentCommandDto
        {
            Id = Guid.NewGuid(),
            Type = type,
            Payload = payload
        };

        if (AgentCommandTypes.IsLongRunning(type))
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await _executor.ExecuteAsync(cmd, CancellationToken.None);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Comando locale lungo {Type} fallito", type);
                }
            });
            return Task.FromResult((true, "Operazione avviata in background."));
        }

        return _executor.ExecuteAsync(cmd, ct);
    }

    /// <summary>
    /// Sources are listed one after another; a source with a blank path is skipped and a listing
    /// error counts as no snapshots. When the list is empty, the source's last snapshot stands in,
    /// so the tracker and the list still see it.
    /// </summary>
    private async Task<List<SnapshotInfoDto>> CollectSnapshotsAsync(
        IReadOnlyList<KopiaSource> kopiaSources,
        CancellationToken ct)
    {
        var byId = new Dictionary<string, SnapshotInfoDto>(StringComparer.OrdinalIgnoreCase);
        foreach (var src in kopiaSources)
        {
            var path = src.Source?.Path;
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            IReadOnlyList<KopiaSnapshotInfo> list;
            try
            {
                list = await _kopia.ListSnapshotsAsync(
                    path,
                    src.Source?.UserName,
                    src.Source?.Host,
                    all: true,
                    ct);
            }
            catch
            {
                list = Array.Empty<KopiaSnapshotInfo>();
            }

            if (list.Count == 0 && src.LastSnapshot is not null)
            {
                list = new[] { src.LastSnapshot };
            }

            _completeSnapshots.Observe(path, list);

            foreach (var snap in list)
            {
                // Snapshots without an id are keyed by path and start time in round-trip "o" form.
                // Keys compare case-insensitively and the first one seen wins, so a snapshot
                // listed under two sources appears once, with the first source's path, host and
                // user.
                var key = snap.Id ?? $"{path}|{snap.StartTime:o}";
                if (byId.ContainsKey(key))
                {
                    continue;
                }

                byId[key] = new SnapshotInfoDto
                {
                    Id = snap.Id,
                    Path = path,
                    Host = src.Source?.Host ?? snap.Source?.Host,
                    UserName = src.Source?.UserName ?? snap.Source?.UserName,
                    StartTimeUtc = snap.StartTime,
                    EndTimeUtc = snap.EndTime,
                    SizeBytes = snap.SizeBytes,
                    ErrorCount = snap.ErrorCount,
                    Errors = snap.FileErrors.Select(e => new SnapshotFileErrorDto { Path = e.Path, Error = e.Error }).ToList(),
                    Incomplete = snap.Incomplete,
                    Description = snap.Description,
                    Retention = snap.Retention?.ToList() ?? new List<string>()
                };
            }
        }

        // Sorting by end time, then start time, then MinValue puts undated snapshots last; the 500
        // cap applies after merging all sources, so it keeps the newest 500 overall.
        return byId.Values
            .OrderByDescending(x => x.EndTimeUtc ?? x.StartTimeUtc ?? DateTimeOffset.MinValue)
            .Take(500)
            .ToList();
    }
}
