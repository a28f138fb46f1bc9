/*
 * Runs the agent's main background work: it makes sure the Kopia server process is up, loads the
 * persisted hub enrollment or creates one, and then runs two loops side by side. A one-second poll
 * pulls pending hub commands and dispatches them; long-running ones are detached onto the thread
 * pool, and short ones run inline and report their result at once. When enabled, the heartbeat
 * loop pulls hub settings and may migrate to a new hub. It builds a status report from Kopia,
 * MySQL, disk-image, cloud-archive and folder-S3 data, overlays the Kopia watchdog result, sends
 * the report and starts the scheduled jobs. The sources gathered by one heartbeat are kept in a
 * field and reused by the full-hash status and the snapshot scheduler.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;
using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;

namespace KopiaCentral.Agent;

public sealed class AgentWorker : BackgroundService
{
    private readonly IOptions<AgentOptions> _agentOptions;
    private readonly IOptions<KopiaServerOptions> _kopiaOptions;
    private readonly AgentStateStore _stateStore;
    private readonly HubConnectionSettings _hubConnection;
    private readonly HubEnrollmentService _enrollment;
    private readonly HubApiClient _hub;
    private readonly ConnectionStatusService _connections;
    private readonly KopiaApiClient _kopia;
    private readonly MySqlBackupService _mysql;
    private readonly DiskImageService _diskImage;
    private readonly DiskUsageProbe _diskUsage;
    private readonly KopiaRepoLocator _repoLocator;
    private readonly KopiaServerSupervisor _supervisor;
    private readonly KopiaRepositoryConfigureService _repositoryConfigure;
    private readonly FolderS3UploadService _folderS3;
    private readonly CloudArchiveUploadService _cloudArchive;
    private readonly SnapshotScheduleService _snapshotSchedule;
    private readonly FullHashSnapshotService _fullHashSnapshot;
    private readonly SourceScheduleStore _schedules;
    private readonly SnapshotTriggerStore _triggers;
    private readonly CompleteSnapshotTracker _completeSnapshots;
    private readonly CommandExecutor _executor;
    private readonly AgentCommandProgressReporter _progressReporter;
    private readonly ILogger<AgentWorker> _logger;
    /// <summary>
    /// Remembers, per source path and ignoring case, whether the previous connected heartbeat saw
    /// that source uploading, so that a change from uploading to idle can be detected.
    /// </summary>
    private readonly Dictionary<string, bool> _sourceWasUploading = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced only when a heartbeat reaches a connected Kopia repository, and kept as is
    /// otherwise. It starts empty, so the snapshot scheduler and full-hash status see no sources
    /// until the first connected heartbeat.
    /// </summary>
    private List<SourceStatusDto> _lastSources = [];

    public AgentWorker(
        IOptions<AgentOptions> agentOptions,
        IOptions<KopiaServerOptions> kopiaOptions,
        AgentStateStore stateStore,
        HubConnectionSettings hubConnection,
        HubEnrollmentService enrollment,
        HubApiClient hub,
        ConnectionStatusService connections,
        KopiaApiClient kopia,
        MySqlBackupService mysql,
        DiskImageService diskImage,
        DiskUsageProbe diskUsage,
        KopiaRepoLocator repoLocator,
        KopiaServerSupervisor supervisor,
        KopiaRepositoryConfigureService repositoryConfigure,
        CloudArchiveUploadService cloudArchive,
        FolderS3UploadService folderS3,
        SnapshotScheduleService snapshotSchedule,
        FullHashSnapshotService fullHash,
        SourceScheduleStore schedules,
        SnapshotTriggerStore triggers,
        CompleteSnapshotTracker completeSnapshots,
        CommandExecutor executor,
        AgentCommandProgressReporter progressReporter,
        ILogger<AgentWorker> logger)
    {
        _agentOptions = agentOptions;
        _kopiaOptions = kopiaOptions;
        _stateStore = stateStore;
        _hubConnection = hubConnection;
        _enrollment = enrollment;
        _hub = hub;
        _connections = connections;
        _kopia = kopia;
        _mysql = mysql;
        _diskImage = diskImage;
        _diskUsage = diskUsage;
        _repoLocator = repoLocator;
        _supervisor = supervisor;
        _repositoryConfigure = repositoryConfigure;
        _cloudArchive = cloudArchive;
        _folderS3 = folderS3;
        _snapshotSchedule = snapshotSchedule;
        _fullHashSnapshot = fullHash;
        _schedules = schedules;
        _triggers = triggers;
        _completeSnapshots = completeSnapshots;
        _executor = executor;
        _progressReporter = progressReporter;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The Kopia process is brought up before enrollment and before either loop starts, so the
        // first heartbeat has a server to query.
        await _supervisor.EnsureRunningAsync(stoppingToken);

        var state = _stateStore.Load();
        // A null load means no persisted enrollment exists; EnrollAsync registers with the hub and
        // returns the state that the loop then uses.
        if (state == null)
        {
            _logger.LogInformation("Registrazione iniziale all'Hub Kopia Central...");
            state = await _enrollment.EnrollAsync(stoppingToken);
            _logger.LogInformation("Agent registrato: {Name} ({Id})", state.DisplayName, state.AgentId);
        }

        // The interval is clamped to at least 5 seconds, so a configured HeartbeatSeconds of 2
        // still ticks every 5 seconds. A disabled heartbeat leaves the timer null, which keeps the
        // loop below from running at all.
        using var heartbeatTimer = _agentOptions.Value.EnableHeartbeat
            ? new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(5, _agentOptions.Value.HeartbeatSeconds)))
            : null;

        // Heartbeat e comandi con cadenze indipendenti (hashing completo può durare ore e non deve bloccare il poll).
        var commandTask = PollPendingCommandsAsync(stoppingToken);

        if (heartbeatTimer == null)
        {
            _logger.LogInformation("Heartbeat disabilitato in configurazione; resta attivo solo il poll comandi.");
        }

        // When the timer is null the loop body never runs, and ExecuteAsync just waits for the
        // command poll to end.
        while (heartbeatTimer != null && !stoppingToken.IsCancellationRequested)
        {
            bool kopiaManagementEnabled = true;
            try
            {
                // The persisted state is reloaded each cycle because re-enrollment and
                // command-driven migration can replace it outside this loop; if the load returns
                // null, the in-memory copy is kept.
                state = _stateStore.Load() ?? state;
                var settings = await _hub.PullAgentSettingsAsync(state.AgentId, state.ApiKey, stoppingToken);
                state = _enrollment.ApplySettings(state, settings);
                kopiaManagementEnabled = settings.KopiaManagementEnabled;
                // Migration needs all three conditions: a target URL, a non-blank enrollment
                // token, and SetHubUrl accepting the URL. The continue then skips the heartbeat,
                // the scheduled jobs and the timer wait, so the next cycle starts at once against
                // the new hub.
                if (settings.MigrateToUrl is not null
                    && !string.IsNullOrWhiteSpace(settings.EnrollmentToken)
                    && _hubConnection.SetHubUrl(settings.MigrateToUrl))
                {
                    _logger.LogInformation("Migrazione Hub verso {Hub}", _hubConnection.EffectiveHubUrl);
                    state = await _enrollment.MigrateToHubAsync(settings.EnrollmentToken, stoppingToken);
                    continue;
                }

                // The Kopia management flag from the settings just pulled decides whether the
                // heartbeat queries Kopia at all. It keeps its default of true when the settings
                // pull throws.
                var heartbeat = await BuildHeartbeatAsync(kopiaManagementEnabled, stoppingToken);
                heartbeat.CloudArchiveTraffic = _cloudArchive.DrainTraffic();
                // Uses _lastSources, which BuildHeartbeatAsync has just refreshed when Kopia was
                // connected, and otherwise still holds the sources of an earlier heartbeat.
                heartbeat.FullHashJobs = _fullHashSnapshot.GetJobStatuses(_lastSources);
                // The watchdog is suspended while Kopia management is off.
                var watch = kopiaManagementEnabled ? await _supervisor.MonitorAndRecoverAsync(stoppingToken) : _supervisor.GetSnapshot();
                if (kopiaManagementEnabled)
                {
                    // The watchdog result can downgrade the health and the connection flag built
                    // from the Kopia API, but only while management is enabled.
                    ApplyKopiaWatchdogToHeartbeat(heartbeat, watch);
                    _supervisor.AppendLiveDiagnostics(heartbeat.Errors, watch);
                }
                var response = await _hub.SendHeartbeatAsync(state.AgentId, state.ApiKey, heartbeat, stoppingToken);
                // The hub response can change the agent state, so the returned state replaces the
                // local copy for the rest of the cycle.
                state = await _enrollment.ApplyHeartbeatResponseAsync(state, response, _hub, stoppingToken);
                _connections.RecordHubSuccess(_hubConnection.EffectiveHubUrl, _stateStore.GetSavedHubUrl());
                UpdateKopiaConnectionStatus(heartbeat);
                // The restart warning is logged only when Kopia is reported disconnected and the
                // watchdog has an incident summary to show.
                if (!heartbeat.KopiaConnected && !string.IsNullOrWhiteSpace(watch.LastIncidentSummary))
                    _logger.LogWarning("Kopia non raggiungibile: {Reason} (riavvio automatico in corso)", watch.LastIncidentSummary);
                _logger.LogDebug("Heartbeat inviato (Kopia: {Connected}, health {Health})", heartbeat.KopiaConnected, heartbeat.Health);
            }
            catch (HubAuthException ex)
            {
                // An auth failure is recorded with status code 0 and triggers a fresh enrollment.
                // The returned state is not kept here, so the loop relies on the reload at the top
                // of the next cycle.
                _connections.RecordHubFailure(_hubConnection.EffectiveHubUrl, ex.Message, 0, _stateStore.GetSavedHubUrl());
                _logger.LogWarning("Credenziali Hub non valide o agent rimosso. Ri-registrazione...");
                await _enrollment.EnrollAsync(stoppingToken);
            }
            catch (HubHttpException ex)
            {
                // Non-auth HTTP failures keep their numeric status code for the connection status,
                // and nothing else is retried in this cycle.
                _connections.RecordHubFailure(_hubConnection.EffectiveHubUrl, ex.Message, (int)ex.StatusCode, _stateStore.GetSavedHubUrl());
                _logger.LogWarning(ex, "Heartbeat Hub non riuscito");
            }
            catch (Exception ex)
            {
                var hub = _hubConnection.EffectiveHubUrl;
                var saved = _stateStore.GetSavedHubUrl();
                // Tells an empty hub URL apart from an unreachable one, so the recorded failure
                // and the debug log show which case happened.
                string detail = string.IsNullOrWhiteSpace(hub)
                    ? "URL Hub vuoto"
                    : "Impossibile raggiungere " + hub;
                _connections.RecordHubFailure(hub, detail + ": " + ex.Message, 0, saved);
                AgentDebugLog.Write("heartbeat-failed", ex.GetType().Name + ": " + ex.Message + " | hub=" + hub + " savedHub=" + (saved ?? "null"));
                _logger.LogWarning(ex, "Heartbeat non riuscito ({Url})", hub);
            }

            // Runs after every cycle whether or not the heartbeat succeeded; only the migration
            // path skips it through continue.
            RunScheduledJobs(kopiaManagementEnabled, stoppingToken);

            try
            {
                // Cancellation while waiting for the next tick ends the heartbeat loop rather than
                // propagating.
                await heartbeatTimer.WaitForNextTickAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // ExecuteAsync does not complete until the command poll has also observed cancellation and
        // stopped.
        await commandTask;
    }

    /// <summary>
    /// Scheduled jobs start in the background, whether or not the hub answered; each one skips the
    /// cycle while its own run is still going. Snapshots use the sources of the last heartbeat.
    /// </summary>
    private void RunScheduledJobs(bool kopiaManagementEnabled, CancellationToken ct)
    {
        // Only the snapshot schedule depends on Kopia management. The returned tasks are
        // discarded, so their outcome and exceptions are not observed here.
        if (kopiaManagementEnabled)
            _ = _snapshotSchedule.TryRunScheduledAsync(_lastSources, ct);
        _ = _mysql.TryRunScheduledAsync(ct);
        _ = _diskImage.TryRunScheduledAsync(ct);
        _ = _folderS3.TryRunScheduledAsync(ct);
    }

    /// <summary>
    /// Poll comandi pendenti (cadenza fissa di 1 s, indipendente dall'heartbeat Hub).
    /// </summary>
    private async Task PollPendingCommandsAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first poll happens one second after start and a
                // failing poll cannot spin without pausing.
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
                var state = _stateStore.Load();
                // Before enrollment there is no agent id or key, so polling is skipped until the
                // state exists.
                if (state == null)
                    continue;
                HeartbeatResponse pull;
                try
                {
                    pull = await _hub.PullPendingCommandsAsync(state.AgentId, state.ApiKey, stoppingToken);
                }
                catch (HubAuthException)
                {
                    // Auth failures are ignored here; re-enrollment is left to the heartbeat loop.
                    continue;
                }

                // Commands are dispatched one after another, so a short command delays the next
                // one and the next poll. The state returned by dispatch is dropped because each
                // iteration reloads it.
                foreach (var cmd in pull.Commands)
                    await DispatchCommandAsync(state, cmd, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged at debug level only, and polling continues on the
                // next tick.
                _logger.LogDebug(ex, "Poll comandi Hub non riuscito");
            }
        }
    }

    private async Task<AgentPersistedState> DispatchCommandAsync(AgentPersistedState state, AgentCommandDto cmd, CancellationToken stoppingToken)
    {
        _logger.LogInformation("Esecuzione comando {Type} ({Id})", cmd.Type, cmd.Id);
        // Long-running commands are detached, so the poll loop can keep taking commands while, for
        // example, a full hashing job runs.
        if (AgentCommandTypes.IsLongRunning(cmd.Type))
        {
            // The id and key are copied before Task.Run, so the detached work reports with the
            // credentials that were current at dispatch.
            var agentId = state.AgentId;
            var apiKey = state.ApiKey;
            _ = Task.Run(async () =>
            {
                // The progress reporter is shared: Begin binds it to this command, its collected
                // log is merged into the final message, and the finally block clears it whatever
                // the outcome.
                _progressReporter.Begin(agentId, apiKey, cmd.Id);
                try
                {
                    await _progressReporter.ReportAsync($"Comando {cmd.Type} accettato (Id={cmd.Id})", null, stoppingToken);
                    var (success, message) = await _executor.ExecuteAsync(cmd, stoppingToken);
                    var mergedMessage = MergeCommandLogMessage(_progressReporter.GetLog(), message);
                    await _hub.ReportCommandResultAsync(agentId, apiKey, cmd.Id, new CommandResultRequest
                    {
                        Success = success,
                        Message = mergedMessage
                    }, stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Comando lungo {Type} fallito", cmd.Type);
                    try
                    {
                        var mergedMessage = MergeCommandLogMessage(
                            _progressReporter.GetLog(),
                            AgentErrorFormatter.Format(ex, "Comando " + cmd.Type + " fallito"));
                        // The failure report is sent without a cancellation token, and any error
                        // while sending it is swallowed, so the failure is only in the log.
                        await _hub.ReportCommandResultAsync(agentId, apiKey, cmd.Id, new CommandResultRequest
                        {
                            Success = false,
                            Message = mergedMessage
                        }, CancellationToken.None);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    _progressReporter.Clear();
                }
            }, stoppingToken);
            // Returns at once with the state unchanged; the result of the detached command reaches
            // the hub later.
            return state;
        }

        // Short commands run inline and report through the same hub call, with no progress log
        // merged in.
        var (shortOk, shortMessage) = await _executor.ExecuteAsync(cmd, stoppingToken);
        await _hub.ReportCommandResultAsync(state.AgentId, state.ApiKey, cmd.Id, new CommandResultRequest
        {
            Success = shortOk,
            Message = shortMessage
        }, stoppingToken);

        // The success result has already been reported to the current hub before migration starts.
        // The enrollment token comes from the command payload and may be null when the payload
        // lacks one.
        if (cmd.Type == "agent-set-hub-url" && shortOk)
        {
            var token = ParseHubUrlEnrollmentToken(cmd.Payload);
            state = await _enrollment.MigrateToHubAsync(token, stoppingToken);
            _logger.LogInformation("Migrazione console completata: {Hub}, AgentId={Id}", _hubConnection.EffectiveHubUrl, state.AgentId);
        }

        return state;
    }

    private static void ApplyKopiaWatchdogToHeartbeat(HeartbeatRequest heartbeat, KopiaSupervisorSnapshot watch)
    {
        // The process-running flag is always copied; everything below applies only when the
        // watchdog reports Kopia as not authenticated.
        heartbeat.KopiaProcessRunning = watch.ProcessRunning;
        if (watch.KopiaAuthenticated)
            return;

        heartbeat.Health = AgentHealth.Error;
        heartbeat.KopiaConnected = false;
        // Message priority is the watchdog incident summary first. Failing that, a blank or "OK"
        // message is replaced with text based on the process state, and a more specific message
        // from BuildHeartbeatAsync is kept.
        if (!string.IsNullOrWhiteSpace(watch.LastIncidentSummary))
            heartbeat.StatusMessage = watch.LastIncidentSummary;
        else if (string.IsNullOrWhiteSpace(heartbeat.StatusMessage) || heartbeat.StatusMessage == "OK")
            heartbeat.StatusMessage = watch.ProcessRunning
                ? "Processo Kopia attivo, connessione fallita."
                : "Processo Kopia non attivo; riavvio automatico in corso.";
    }

    private void UpdateKopiaConnectionStatus(HeartbeatRequest heartbeat)
    {
        var baseUrl = _kopiaOptions.Value.BaseUrl;
        if (heartbeat.KopiaConnected)
        {
            _connections.RecordKopiaSuccess(baseUrl, true, heartbeat.RepositoryDescription, heartbeat.KopiaVersion);
        }
        else
        {
            // The first error mentioning Kopia, ignoring case, is recorded as the failure reason.
            // Both the unreachable message and the "repository non connesso" message contain
            // "Kopia" and so match.
            var detail = heartbeat.Errors?.FirstOrDefault(e =>
                e.Contains("Kopia", StringComparison.OrdinalIgnoreCase));
            if (detail != null)
                _connections.RecordKopiaFailure(baseUrl, detail);
            else
                _connections.RecordKopiaSuccess(baseUrl, false, heartbeat.RepositoryDescription, heartbeat.KopiaVersion);
        }
    }

    private static string? ParseHubUrlEnrollmentToken(System.Text.Json.JsonElement? payload)
    {
        // Returns null when the payload is absent, when it has no enrollmentToken property, or
        // when the token is blank.
        if (payload is not { } p)
            return null;
        if (p.TryGetProperty("enrollmentToken", out var t))
        {
            var s = t.GetString();
            if (!string.IsNullOrWhiteSpace(s))
                return s;
        }

        return null;
    }

    /// <summary>
    /// Three exits: the management-disabled report, the full connected report, and a fall-through
    /// report used when the repository is not connected or any step throws.
    /// </summary>
    private async Task<HeartbeatRequest> BuildHeartbeatAsync(bool kopiaManagementEnabled, CancellationToken ct)
    {
        var errors = new List<string>();
        var sources = new List<SourceStatusDto>();
        var connected = false;
        string? repo = null;
        string? kopiaConfigFile = null;
        KopiaRepoStatus? kopiaStatus = null;
        string? kopiaVersion = null;
        var health = AgentHealth.Online;
        // Defaults to an offline placeholder history; only the connected branch replaces it with
        // one built from real snapshots.
        var history = BackupHistoryBuilder.BuildOfflinePlaceholder(AgentHealth.Offline, DateTimeOffset.UtcNow);
        IReadOnlyList<KopiaSource> kopiaSources = [];
        string? statusMessage;

        // With management disabled no Kopia API call is made. Health stays Online, the repository
        // status is null, and history and snapshots are empty.
        if (!kopiaManagementEnabled)
        {
            statusMessage = "Gestione Kopia disabilitata dall'Hub.";
            var mysqlStatus = await SafeMySqlAsync(ct, errors);
            var diskImageDisabled = SafeDiskImage(errors);
            var heartbeatDisabled = FinalizeHeartbeat(
                false,
                null,
                null,
                statusMessage,
                AgentHealth.Online,
                sources,
                errors,
                [],
                [],
                mysqlStatus,
                diskImageDisabled,
                MeasureStorage(sources, mysqlStatus, diskImageDisabled, null),
                null,
                CloudArchiveStatus(),
                _folderS3.GetStatus(),
                kopiaManagementEnabled: false);
            heartbeatDisabled.KopiaManagementEnabled = false;
            return heartbeatDisabled;
        }

        try
        {
            var status = await _kopia.GetStatusAsync(ct);
            kopiaStatus = status;
            connected = status?.Connected ?? false;
            // The repository label prefers Description, then Storage, then ConfigFile, taking the
            // first non-null value.
            repo = status?.Description ?? status?.Storage ?? status?.ConfigFile;
            kopiaConfigFile = status?.ConfigFile;
            kopiaVersion = await _kopia.TryGetVersionAsync(ct);
            // The API answered but no repository is connected, so health becomes Error and
            // execution falls through to the shared report with empty sources and snapshots.
            if (!connected)
            {
                health = AgentHealth.Error;
                statusMessage = $"Kopia API su {_kopia.EffectiveBaseUrl} OK ma repository non connesso " +
                                $"(agent punta al server sbagliato: verifica porta/credenziali KopiaUI in appsettings)";
                errors.Add(statusMessage);
                history = BackupHistoryBuilder.BuildOfflinePlaceholder(health, DateTimeOffset.UtcNow);
            }
            else
            {
                statusMessage = "OK";
                kopiaSources = await _kopia.GetSourcesAsync(ct);
                // Sources are enriched concurrently; Task.WhenAll returns the results in the order
                // of kopiaSources, so the order of sources matches Kopia's list.
                var enrichTasks = kopiaSources.Select(s => SourcePolicyEnricher.BuildAsync(
                    s, _kopia, _schedules, _triggers, _logger, ct));
                sources.AddRange(await Task.WhenAll(enrichTasks));
                foreach (var src in sources)
                    _fullHashSnapshot.ApplyTo(src);
                _lastSources = sources;
                // Uploading flags are compared with the previous heartbeat before cloud archive
                // processing sees this heartbeat's sources.
                DetectCompletedSourceSnapshots(sources);
                _cloudArchive.ProcessHeartbeat(sources);
                var snapDtos = await CollectSnapshotsAsync(kopiaSources, ct);
                // CollectSnapshotsAsync feeds the complete-snapshot tracker through Observe, so
                // ApplyTo must come after it to use this cycle's snapshot lists.
                _completeSnapshots.ApplyTo(sources);
                // Snapshot DTOs are mapped back to the Kopia shape for the history builder,
                // keeping only size and failed-file count in the summary.
                var snapshotsForHistory = snapDtos.Select(d => new KopiaSnapshotInfo
                {
                    Id = d.Id,
                    StartTime = d.StartTimeUtc,
                    EndTime = d.EndTimeUtc,
                    Incomplete = d.Incomplete,
                    Description = d.Description,
                    Retention = d.Retention,
                    Summary = new KopiaEntrySummary { Size = d.SizeBytes, NumFailed = d.ErrorCount }
                }).ToList();
                history = BackupHistoryBuilder.Build(snapshotsForHistory, kopiaSources, DateTimeOffset.UtcNow);
                var mysqlStatus = await SafeMySqlAsync(ct, errors);
                var diskImg = SafeDiskImage(errors);
                var storage = MeasureStorage(sources, mysqlStatus, diskImg, kopiaConfigFile);
                return FinalizeHeartbeat(connected, repo, kopiaVersion, statusMessage, health, sources, errors, history, snapDtos, mysqlStatus, diskImg, storage,
                    _repositoryConfigure.GetStatus(connected, kopiaStatus), CloudArchiveStatus(), _folderS3.GetStatus(), kopiaManagementEnabled);
            }
        }
        catch (Exception ex)
        {
            // Also reached when a step inside the connected branch throws. Sources already added
            // stay in the report, but the snapshot list sent is empty.
            health = AgentHealth.Error;
            statusMessage = string.IsNullOrWhiteSpace(ex.Message)
                ? "Impossibile contattare Kopia locale"
                : $"Impossibile contattare Kopia locale: {ex.Message}";
            errors.Add(statusMessage);
            // The inner exception message is added as a second error line, because a wrapped
            // failure often carries the useful cause there.
            if (ex.InnerException is { } inner && !string.IsNullOrWhiteSpace(inner.Message))
                errors.Add($"Dettaglio: {inner.Message}");
            _logger.LogWarning(ex, "Kopia API non raggiungibile");
            history = BackupHistoryBuilder.BuildOfflinePlaceholder(health, DateTimeOffset.UtcNow);
        }

        // Shared tail for the not-connected and exception paths; MySQL and disk-image status are
        // still collected, so these sections report even when Kopia is down.
        var mysql = await SafeMySqlAsync(ct, errors);
        var diskImage = SafeDiskImage(errors);
        return FinalizeHeartbeat(
            connected,
            repo,
            kopiaVersion,
            statusMessage,
            health,
            sources,
            errors,
            history,
            [],
            mysql,
            diskImage,
            MeasureStorage(sources, mysql, diskImage, kopiaConfigFile),
            _repositoryConfigure.GetStatus(connected, kopiaStatus),
            CloudArchiveStatus(),
            _folderS3.GetStatus(),
            kopiaManagementEnabled);
    }

    private DiskImageStatusDto? SafeDiskImage(List<string> errors)
    {
        try
        {
            var status = _diskImage.GetStatus();
            // A disk-image error becomes a heartbeat error only when the feature is enabled, an
            // error is set, and no Kopia repository root was found.
            if (status.Enabled && !string.IsNullOrWhiteSpace(status.Error) && status.KopiaRepoRoot == null)
                errors.Add("DiskImage: " + status.Error);
            return status;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Stato disk-image non disponibile");
            return null;
        }
    }

    private StorageUsageDto MeasureStorage(
        List<SourceStatusDto> sources,
        MySqlStatusDto? mysql,
        DiskImageStatusDto? diskImg,
        string? kopiaConfigFile)
    {
        try
        {
            // The repository root comes from MySQL status first, then disk-image status, and only
            // then from the locator.
            var repoRoot = mysql?.KopiaRepoRoot
                ?? diskImg?.KopiaRepoRoot
                ?? _repoLocator.ResolveRepoRoot();
            return _diskUsage.Measure(
                sources.Select(s => s.Path),
                mysql?.OutputDirectory,
                diskImg?.OutputDirectory,
                kopiaConfigFile,
                repoRoot);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Misura spazio disco fallita");
            // On failure the storage section carries only a measurement time, so the heartbeat is
            // still sent.
            return new StorageUsageDto { MeasuredUtc = DateTimeOffset.UtcNow };
        }
    }

    private async Task<List<SnapshotInfoDto>> CollectSnapshotsAsync(
        IReadOnlyList<KopiaSource> kopiaSources,
        CancellationToken ct)
    {
        // Snapshots are deduplicated across sources by key, ignoring case; the first occurrence of
        // a key wins.
        var byId = new Dictionary<string, SnapshotInfoDto>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in kopiaSources)
        {
            var path = source.Source?.Path;
            // Sources without a path are skipped, so they contribute no snapshots and are not
            // passed to the complete-snapshot tracker.
            if (string.IsNullOrWhiteSpace(path))
                continue;
            IReadOnlyList<KopiaSnapshotInfo> list;
            try
            {
                list = await _kopia.ListSnapshotsAsync(
                    path,
                    source.Source?.UserName,
                    source.Source?.Host,
                    all: true,
                    ct);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Lista snapshot fallita per {Path}", path);
                list = [];
            }

            // When listing fails or returns nothing, the source's last known snapshot stands in,
            // so the source still shows at least one entry.
            if (list.Count == 0 && source.LastSnapshot is not null)
                list = [source.LastSnapshot];

            _completeSnapshots.Observe(path, list);

            foreach (var kopiaSnap in list)
            {
                // A snapshot without an id gets a key made of its path and round-trip start and
                // end times, such as "/srv|<start>|<end>", so id-less snapshots of one source stay
                // distinct.
                var key = kopiaSnap.Id ?? $"{path}|{kopiaSnap.StartTime:o}|{kopiaSnap.EndTime:o}";
                if (byId.ContainsKey(key))
                    continue;
                byId[key] = new SnapshotInfoDto
                {
                    Id = kopiaSnap.Id,
                    Path = path,
                    Host = source.Source?.Host ?? kopiaSnap.Source?.Host,
                    UserName = source.Source?.UserName ?? kopiaSnap.Source?.UserName,
                    StartTimeUtc = kopiaSnap.StartTime,
                    EndTimeUtc = kopiaSnap.EndTime,
                    SizeBytes = kopiaSnap.SizeBytes,
                    ErrorCount = kopiaSnap.ErrorCount,
                    Errors = kopiaSnap.FileErrors.Select(e => new SnapshotFileErrorDto
                    {
                        Path = e.Path,
                        Error = e.Error
                    }).ToList(),
                    Incomplete = kopiaSnap.Incomplete,
                    Description = kopiaSnap.Description,
                    Retention = kopiaSnap.Retention?.ToList() ?? []
                };
            }
        }

        // Newest first by end time, falling back to start time, with undated entries last; the
        // list is capped at 500 entries.
        return byId.Values
            .OrderByDescending(x => x.EndTimeUtc ?? x.StartTimeUtc ?? DateTimeOffset.MinValue)
            .Take(500)
            .ToList();
    }

    private async Task<MySqlStatusDto?> SafeMySqlAsync(CancellationToken ct, List<string> errors)
    {
        try
        {
            var dto = await _mysql.GetStatusAsync(ct);
            // A MySQL error is added only when MySQL is enabled, unreachable and has an error
            // text. A throwing status call yields null with no heartbeat error.
            if (dto.Enabled && !dto.Reachable && !string.IsNullOrWhiteSpace(dto.Error))
                errors.Add("MySQL: " + dto.Error);
            return dto;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Stato MySQL non disponibile");
            return null;
        }
    }

    private HeartbeatRequest FinalizeHeartbeat(
        bool connected,
        string? repo,
        string? kopiaVersion,
        string? statusMessage,
        AgentHealth health,
        List<SourceStatusDto> sources,
        List<string> errors,
        List<DailyBackupStatusDto> history,
        List<SnapshotInfoDto> snapshots,
        MySqlStatusDto? mysqlStatus,
        DiskImageStatusDto? diskImageStatus,
        StorageUsageDto? storage,
        KopiaRepositoryStatusDto? kopiaRepository,
        CloudArchiveStatusDto? cloudArchiveStatus,
        FolderS3StatusDto? folderS3Status,
        bool kopiaManagementEnabled = true)
    {
        return new HeartbeatRequest
        {
            Hostname = Environment.MachineName,
            OsDescription = RuntimeInformation.OSDescription,
            AgentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0",
            KopiaVersion = kopiaVersion,
            KopiaConnected = connected,
            KopiaManagementEnabled = kopiaManagementEnabled,
            RepositoryDescription = repo,
            StatusMessage = statusMessage,
            Health = health,
            HeartbeatSeconds = Math.Max(5, _agentOptions.Value.HeartbeatSeconds),
            Sources = sources,
            Errors = errors,
            BackupHistory = history,
            Snapshots = snapshots,
            MySql = mysqlStatus,
            DiskImage = diskImageStatus,
            Storage = storage,
            KopiaRepository = kopiaRepository,
            CloudArchive = cloudArchiveStatus,
            FolderS3 = folderS3Status,
            HubUrlConfigured = _hubConnection.EffectiveHubUrl,
            SupportedCommands = AgentSupportedCommands.All.ToList()
        };
    }

    private void DetectCompletedSourceSnapshots(IReadOnlyList<SourceStatusDto> sources)
    {
        foreach (var source in sources)
        {
            // Queues a cloud archive run only on a change from uploading to not uploading. For
            // example, true then false queues once, and a following false queues nothing. A source
            // seen for the first time never queues.
            if (_sourceWasUploading.TryGetValue(source.Path, out var wasUploading)
                && wasUploading
                && !source.Uploading)
                _cloudArchive.QueueAfterSnapshotCompleted(source.Path);

            // Only the connected heartbeat calls this, so the map keeps the last connected
            // observation through disconnected cycles.
            _sourceWasUploading[source.Path] = source.Uploading;
        }
    }

    private CloudArchiveStatusDto? CloudArchiveStatus()
    {
        // Every heartbeat that reports cloud archive status also schedules a due connection test
        // and resumes the queue, before the status is read.
        _cloudArchive.ScheduleConnectionTestIfDue();
        _cloudArchive.ResumeQueue();
        return _cloudArchive.GetStatus();
    }

    /// <summary>Unisce log di avanzamento con il messaggio finale su Hub.</summary>
    private static string? MergeCommandLogMessage(string? log, string? message)
    {
        // Both inputs are trimmed, and null is treated as empty. Two empty inputs return an empty
        // string, not null.
        log = log?.Trim() ?? "";
        message = message?.Trim() ?? "";
        if (string.IsNullOrEmpty(log))
            return message;
        if (string.IsNullOrEmpty(message))
            return log;
        // A message that already contains the whole log is returned alone. For example, log "a"
        // and message "a done" give "a done", while log "x" and message "y" give "x", a "---"
        // line, then "y".
        if (message.Contains(log, StringComparison.Ordinal))
            return message;
        return log + Environment.NewLine + "---" + Environment.NewLine + message;
    }
}
