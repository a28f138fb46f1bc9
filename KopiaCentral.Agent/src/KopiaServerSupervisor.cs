/*
 * Keeps a Kopia server listening at the configured endpoint and accepting the agent's credentials.
 * It restarts the server when the managed process crashes, when the endpoint is unreachable, or
 * when the endpoint rejects those credentials. A periodic caller drives MonitorAndRecoverAsync,
 * which probes TCP first and then HTTP authentication, records an incident, and calls
 * TryRestartAsync. TryRestartAsync allows at most five restarts per 15-minute window and starts
 * `kopia server start` through EnsureRunningAsync. Incident fields and the managed process are
 * shared state, surfaced through snapshots and diagnostic lines. PauseWatchdog lets other code
 * suspend recovery until its handle is disposed.
 */
namespace KopiaCentral.Agent;

using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using KopiaCentral.KopiaClient;
using Microsoft.Extensions.Options;
using KopiaCentral.Contracts;

/// <summary>
/// Garantisce che Kopia resti raggiungibile (porta fissa) e autenticato con le credenziali dell'agent.
/// </summary>
public sealed class KopiaServerSupervisor : IDisposable
{
    private readonly IOptions<KopiaServerOptions> _options;
    private readonly KopiaApiClient _kopiaApi;
    private readonly KopiaUiFixedPortConfigurator _fixedPortConfigurator;
    private readonly ILogger<KopiaServerSupervisor> _logger;
    /// <summary>
    /// The server started by EnsureRunningAsync. It is null until then, and reset to null after a
    /// handled crash or a successful StopManagedProcess.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// Time of the last kill of a server that answered with other credentials. MinValue lets the
    /// first such kill happen immediately.
    /// </summary>
    private DateTimeOffset _lastExternalRestartUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// The three incident fields are always set together by RecordIncident and cleared together by
    /// ClearIncident.
    /// </summary>
    private string? _lastIncidentSummary;
    private string? _lastIncidentDetail;
    private DateTimeOffset? _lastIncidentUtc;
    private DateTimeOffset? _lastRestartUtc;
    /// <summary>
    /// Counts restarts since _restartWindowStart. CanRestart resets both once the window is older
    /// than 15 minutes.
    /// </summary>
    private int _recentRestartCount;
    private DateTimeOffset _restartWindowStart;
    /// <summary>
    /// Consecutive authenticated checks. The incident is cleared only when this reaches 3.
    /// </summary>
    private int _healthyStreak;
    /// <summary>
    /// Combined stdout/stderr of the last managed process that exited. It is written by the Exited
    /// handler on another thread, so reads and writes go through _processLock.
    /// </summary>
    private string? _lastProcessOutput;
    private readonly object _processLock = new();
    /// <summary>
    /// A counter rather than a flag, so overlapping pauses nest. Monitoring resumes only when every
    /// returned handle has been disposed.
    /// </summary>
    private int _watchdogPauseCount;

    /// <summary>True mentre il watchdog è sospeso (es. riavvio server dopo cambio registry).</summary>
    public bool IsWatchdogPaused => Volatile.Read(ref _watchdogPauseCount) > 0;

    public KopiaServerSupervisor(
        IOptions<KopiaServerOptions> options,
        KopiaApiClient kopiaApi,
        KopiaUiFixedPortConfigurator fixedPortConfigurator,
        ILogger<KopiaServerSupervisor> logger)
    {
        _options = options;
        _kopiaApi = kopiaApi;
        _fixedPortConfigurator = fixedPortConfigurator;
        _logger = logger;
        // The first restart window is counted from construction.
        _restartWindowStart = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Each call returns its own handle. For example, two pauses give a count of 2, and disposing
    /// one leaves the watchdog paused at 1.
    /// </summary>
    public IDisposable PauseWatchdog()
    {
        Interlocked.Increment(ref _watchdogPauseCount);
        return new WatchdogPause(this);
    }

    private sealed class WatchdogPause : IDisposable
    {
        private KopiaServerSupervisor? _owner;

        public WatchdogPause(KopiaServerSupervisor owner) => _owner = owner;

        public void Dispose()
        {
            // The exchange makes repeated Dispose calls decrement only once.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is not null)
                Interlocked.Decrement(ref owner._watchdogPauseCount);
        }
    }

    /// <summary>
    /// While paused, no probes run and the returned snapshot reports not authenticated and not
    /// reachable.
    /// </summary>
    public async Task<KopiaSupervisorSnapshot> MonitorAndRecoverAsync(CancellationToken ct)
    {
        if (IsWatchdogPaused)
            return GetSnapshot();

        var opt = _options.Value;
        // Port configuration runs before probing because both probes below read opt.BaseUrl.
        _fixedPortConfigurator.ApplyIfNeeded(false);
        if (opt.FixedPortMode)
            KopiaFixedPortHelper.SyncFixedEndpoint(opt);
        // Captured before the probes and reused in the early returns.
        var managedRunning = _process is { HasExited: false };
        var reachable = await IsConfiguredEndpointReachableAsync(opt, ct);
        // Authentication is probed only after a TCP connection succeeded.
        var authenticated = reachable && await IsAuthenticatedAsync(opt, ct);

        // A crashed managed process is handled first, even if something still answers on the
        // endpoint. It is disposed and nulled before the restart so EnsureRunningAsync does not
        // treat it as running. The returned reachable value is the one from before the restart.
        if (_process is { HasExited: true })
        {
            var exitCode = _process.ExitCode;
            string? captured;
            lock (_processLock) captured = _lastProcessOutput;
            var crash = KopiaCrashDiagnostics.Collect(_options, exitCode, captured);
            RecordIncident("Kopia server crash: " + crash.Summary, crash.Detail);
            _process.Dispose();
            _process = null;
            await TryRestartAsync("crash processo gestito", ct);
            var afterCrash = await IsAuthenticatedAsync(opt, ct);
            return BuildSnapshot(afterCrash, _process is { HasExited: false }, reachable);
        }

        // For example, after a failure the streak goes 1, 2, 3 over three good checks, and only
        // the third clears the incident.
        if (authenticated)
        {
            _healthyStreak++;
            if (_healthyStreak >= 3)
                ClearIncident();
            return BuildSnapshot(true, managedRunning, reachable);
        }

        // Any failed check restarts the streak count.
        _healthyStreak = 0;

        if (!reachable)
        {
            // In fixed-port mode a server found on a dynamic port is handled by killing every
            // kopia/KopiaUI process, waiting 3 seconds and starting a new one. Success clears the
            // incident at once and counts as the first healthy check.
            if (opt.FixedPortMode && KopiaFixedPortHelper.HasDynamicPortConflict(opt))
            {
                _logger.LogWarning(
                    "Kopia su porta dinamica rilevata; enforcement porta fissa {Url}.",
                    KopiaFixedPortHelper.NormalizeBaseUrl(opt));
                StopExternalKopiaProcesses();
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
                await EnsureRunningAsync(ct);
                reachable = await IsConfiguredEndpointReachableAsync(opt, ct);
                authenticated = reachable && await IsAuthenticatedAsync(opt, ct);
                if (authenticated)
                {
                    _healthyStreak = 1;
                    ClearIncident();
                    return BuildSnapshot(true, _process is { HasExited: false }, reachable);
                }
            }
            else if (!opt.FixedPortMode && opt.AutoDiscoverPort && await _kopiaApi.DiscoverEndpointAsync(ct))
            {
                // Auto-discovery may have changed the endpoint, so both probes are repeated. If it
                // is reachable but not authenticated, the method returns without an incident or a
                // restart.
                reachable = await IsConfiguredEndpointReachableAsync(opt, ct);
                authenticated = reachable && await IsAuthenticatedAsync(opt, ct);
                if (authenticated)
                {
                    _healthyStreak = 1;
                    ClearIncident();
                    return BuildSnapshot(true, managedRunning, reachable);
                }

                if (reachable)
                {
                    _logger.LogInformation(
                        "Kopia raggiungibile su {BaseUrl} dopo auto-discovery.",
                        opt.BaseUrl);
                    return BuildSnapshot(false, managedRunning, true);
                }
            }

            // Reached when neither recovery path authenticated. The summary wording depends on
            // whether any kopia/KopiaUI process exists.
            var crash = KopiaCrashDiagnostics.Collect(_options, null, null);
            RecordIncident(
                DescribeConnectionFailure(opt.BaseUrl, IsAnyKopiaProcessRunning(), endpointReachable: false),
                crash.Detail);
            await TryRestartAsync("endpoint non raggiungibile", ct);
        }
        else if (!authenticated)
        {
            // The endpoint accepts connections but rejects the configured credentials.
            var crash = KopiaCrashDiagnostics.Collect(_options, null, null);
            RecordIncident(
                DescribeConnectionFailure(opt.BaseUrl, IsAnyKopiaProcessRunning(), endpointReachable: true),
                crash.Detail);
            await TryRestartAsync("autenticazione fallita", ct);
        }

        // Re-probes after the restart attempt. The "restart attempted" suffix is appended whenever
        // this probe fails, including when TryRestartAsync returned without restarting.
        authenticated = await IsAuthenticatedAsync(opt, ct);
        reachable = await IsConfiguredEndpointReachableAsync(opt, ct);
        managedRunning = _process is { HasExited: false };

        // The streak is set to 1 rather than incremented, so a recovered incident stays visible
        // for two more healthy checks.
        if (authenticated)
            _healthyStreak = 1;
        else
        {
            var crash = KopiaCrashDiagnostics.Collect(_options, null, null);
            RecordIncident(
                DescribeConnectionFailure(opt.BaseUrl, IsAnyKopiaProcessRunning(), reachable)
                    + " Riavvio automatico tentato senza successo.",
                crash.Detail);
        }

        return BuildSnapshot(authenticated, managedRunning, reachable);
    }

    /// <summary>
    /// Incident lines are always added. Windows events and the latest log summary are added only
    /// when the snapshot is not authenticated. Contains/StartsWith checks keep repeated calls on
    /// the same list from duplicating lines.
    /// </summary>
    public void AppendLiveDiagnostics(List<string> errors, KopiaSupervisorSnapshot watch, int maxDetailChars = 2400)
    {
        AppendIncidentErrors(errors, maxDetailChars);
        if (watch.KopiaAuthenticated) return;

        if (OperatingSystem.IsWindows())
        {
            var events = KopiaCrashDiagnostics.ReadRecentWindowsEvents(48, 15);
            if (events.Count > 0)
            {
                errors.Add($"Eventi Windows Kopia ({events.Count} negli ultimi 48h):");
                foreach (var e in events)
                    if (!errors.Contains(e)) errors.Add(e);
            }
            else if (!errors.Any(e => e.Contains("eventi", StringComparison.OrdinalIgnoreCase)))
            {
                errors.Add("Eventi Windows Kopia: nessun evento trovato (Application/System) negli ultimi 48h — verificare permessi servizio o sorgenti diverse.");
            }
        }

        var logSummary = KopiaCrashDiagnostics.ReadLatestLogSummary(_options.Value, 16);
        // Skipped when a line starting with "Log Kopia:" is already present.
        if (!string.IsNullOrWhiteSpace(logSummary) && !errors.Any(e => e.StartsWith("Log Kopia:", StringComparison.OrdinalIgnoreCase)))
            errors.Add(logSummary);
    }

    /// <summary>
    /// Adds nothing when there is no incident summary or the incident is older than 48 hours. The
    /// summary line is deduplicated, but the detail and restart lines are not.
    /// </summary>
    public void AppendIncidentErrors(List<string> errors, int maxDetailChars = 2400)
    {
        if (string.IsNullOrWhiteSpace(_lastIncidentSummary))
            return;

        if (_lastIncidentUtc is { } since && DateTimeOffset.UtcNow - since > TimeSpan.FromHours(48))
            return;

        var line = "Kopia watchdog: " + _lastIncidentSummary;
        if (!errors.Contains(line)) errors.Add(line);

        if (!string.IsNullOrWhiteSpace(_lastIncidentDetail))
        {
            // For example, a 3000-character detail with the default limit becomes its first 2400
            // characters plus "…".
            var detail = _lastIncidentDetail.Length > maxDetailChars
                ? _lastIncidentDetail[..maxDetailChars] + "…"
                : _lastIncidentDetail;
            errors.Add(detail);
        }

        // Present only after at least one automatic restart.
        if (_lastRestartUtc is { } r)
            errors.Add($"Ultimo riavvio Kopia automatico: {KcTime.Show(r)} (totale recente: {_recentRestartCount})");
    }

    /// <summary>
    /// Used without probing, so authenticated and reachable are always false here.
    /// </summary>
    public KopiaSupervisorSnapshot GetSnapshot()
    {
        var managed = _process is { HasExited: false };
        return BuildSnapshot(authenticated: false, managedRunning: managed, reachable: false);
    }

    /// <summary>
    /// Incident fields are copied at build time. ProcessRunning enumerates system processes on
    /// every call.
    /// </summary>
    private KopiaSupervisorSnapshot BuildSnapshot(bool authenticated, bool managedRunning, bool reachable) =>
        new()
        {
            KopiaAuthenticated = authenticated,
            ManagedProcessRunning = managedRunning,
            EndpointReachable = reachable,
            LastIncidentSummary = _lastIncidentSummary,
            LastIncidentDetail = _lastIncidentDetail,
            LastIncidentUtc = _lastIncidentUtc,
            LastRestartUtc = _lastRestartUtc,
            RecentRestartCount = _recentRestartCount,
            ProcessRunning = IsAnyKopiaProcessRunning()
        };

    /// <summary>
    /// Process presence is checked first, so a missing process hides the reachability distinction.
    /// </summary>
    private static string DescribeConnectionFailure(string baseUrl, bool processRunning, bool endpointReachable)
    {
        if (!processRunning)
            return $"Processo Kopia non attivo; connessione a {baseUrl} fallita.";
        if (!endpointReachable)
            return $"Processo Kopia attivo, connessione a {baseUrl} fallita.";
        return $"Processo Kopia attivo, connessione/autenticazione a {baseUrl} fallita.";
    }

    /// <summary>
    /// Overwrites any previous incident. It is also appended to kopia-watchdog.log under the common
    /// application data folder, and any file error is swallowed.
    /// </summary>
    private void RecordIncident(string summary, string? detail)
    {
        _lastIncidentSummary = summary;
        _lastIncidentDetail = detail;
        _lastIncidentUtc = DateTimeOffset.UtcNow;
        _logger.LogError("{Summary}", summary);
        if (!string.IsNullOrWhiteSpace(detail))
            _logger.LogError("Diagnostica Kopia:\n{Detail}", detail);

        try
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "KopiaCentral", "logs");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(
                Path.Combine(logDir, "kopia-watchdog.log"),
                $"{KcTime.LogStamp(DateTimeOffset.UtcNow)} {summary}\n{detail}\n---\n");
        }
        catch
        {
            // best-effort logging only
        }
    }

    private void ClearIncident()
    {
        _lastIncidentSummary = null;
        _lastIncidentDetail = null;
        _lastIncidentUtc = null;
    }

    /// <summary>
    /// Does nothing when AutoStartServer is off or the budget is spent. The count is incremented
    /// before starting, so a restart that fails to start still uses budget.
    /// </summary>
    private async Task TryRestartAsync(string reason, CancellationToken ct)
    {
        if (!_options.Value.AutoStartServer)
        {
            _logger.LogWarning("Riavvio Kopia non eseguito ({Reason}): AutoStartServer=false", reason);
            return;
        }

        if (!CanRestart())
        {
            _logger.LogError("Troppi riavvii Kopia recenti; sospendo watchdog per 15 min ({Reason})", reason);
            RecordIncident("Troppi riavvii Kopia automatici; intervento manuale consigliato", null);
            return;
        }

        _recentRestartCount++;
        _lastRestartUtc = DateTimeOffset.UtcNow;
        _logger.LogWarning("Riavvio Kopia ({Reason})…", reason);
        // Kills every kopia/KopiaUI process, not only the managed one, then waits 2 seconds before
        // starting.
        StopExternalKopiaProcesses();
        await Task.Delay(TimeSpan.FromSeconds(2), ct);
        await EnsureRunningAsync(ct);
    }

    /// <summary>
    /// The window resets only when this runs. For example, with a window starting at 10:00 and five
    /// restarts by 10:05, it returns false until a call after 10:15 resets both window and count.
    /// </summary>
    private bool CanRestart()
    {
        var now = DateTimeOffset.UtcNow;
        if (now - _restartWindowStart > TimeSpan.FromMinutes(15))
        {
            _restartWindowStart = now;
            _recentRestartCount = 0;
        }

        return _recentRestartCount < 5;
    }

    /// <summary>
    /// Returns early when auto-start is off, or when a server already accepts the credentials. A
    /// managed process that is running but unauthenticated is stopped before anything else is
    /// checked.
    /// </summary>
    public async Task EnsureRunningAsync(CancellationToken ct)
    {
        var opt = _options.Value;
        if (!opt.AutoStartServer) return;

        if (_process is { HasExited: false })
        {
            if (await IsAuthenticatedAsync(opt, ct))
                return;
            _logger.LogWarning("Processo Kopia gestito attivo ma API non autenticata: riavvio.");
            StopManagedProcess();
        }

        if (await IsConfiguredEndpointReachableAsync(opt, ct))
        {
            if (await IsAuthenticatedAsync(opt, ct))
            {
                _logger.LogDebug("Kopia già raggiungibile e autenticato su {BaseUrl}.", opt.BaseUrl);
                return;
            }

            // A reachable server with other credentials is killed at most once every 2 minutes.
            // Between kills, this method just returns.
            if (DateTimeOffset.UtcNow - _lastExternalRestartUtc < TimeSpan.FromMinutes(2))
            {
                _logger.LogWarning(
                    "Kopia in ascolto su {BaseUrl} ma credenziali agent non valide (atteso {User}/valvivan). Retry riavvio tra 2 min.",
                    opt.BaseUrl,
                    opt.UiUsername);
                return;
            }

            _logger.LogWarning(
                "Kopia in ascolto su {BaseUrl} con credenziali diverse da quelle agent: riavvio server con utente {User}.",
                opt.BaseUrl,
                opt.UiUsername);
            _lastExternalRestartUtc = DateTimeOffset.UtcNow;
            StopExternalKopiaProcesses();
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }

        // Starting needs both an executable and ControlPassword. Either one missing logs a warning
        // and leaves nothing started.
        var exe = KopiaInstallPaths.EnsureMachineWideRuntime(
            KopiaInstallPaths.FindKopiaExecutable(opt.KopiaExecutablePath));
        if (exe is null)
        {
            _logger.LogWarning(
                "kopia.exe non trovato (servizio Windows: cercare anche in C:\\Users\\*\\AppData\\Local\\Programs\\KopiaUI\\...). Imposta Kopia:KopiaExecutablePath in appsettings.json.");
            return;
        }

        if (string.IsNullOrWhiteSpace(opt.ControlPassword))
        {
            _logger.LogWarning("Kopia:ControlPassword non impostata: non avvio kopia server automaticamente.");
            return;
        }

        // The UI user defaults to "kopia", and the UI password falls back to ControlPassword.
        var uiUser = string.IsNullOrWhiteSpace(opt.UiUsername) ? "kopia" : opt.UiUsername;
        var uiPass = string.IsNullOrWhiteSpace(opt.UiPassword) ? opt.ControlPassword : opt.UiPassword;
        var bindAddress = KopiaFixedPortHelper.NormalizeBaseUrl(opt);
        var configFile = KopiaInstallPaths.FindRepositoryConfig(opt.ConfigFile);

        var args = new List<string>
        {
            "server", "start",
            "--address", bindAddress,
            "--server-control-username", opt.ControlUsername,
            "--server-control-password", opt.ControlPassword,
            "--server-username", uiUser,
            "--server-password", uiPass,
            "--ui",
            "--insecure"
        };

        // Inserted at index 0 so the global flag comes before the "server start" subcommand.
        if (!string.IsNullOrWhiteSpace(configFile))
            args.Insert(0, $"--config-file={configFile}");

        _logger.LogInformation(
            "Avvio Kopia server: {Exe} (address={Address}, user={User}, config={Config})",
            exe, bindAddress, uiUser, configFile ?? "(default)");

        // Output is redirected so AttachProcessHandlers can capture it for crash diagnostics.
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);

        // The repository password goes through the KOPIA_PASSWORD environment variable instead of
        // the argument list.
        var repoPassword = KopiaRepositoryPasswordStore.Resolve(opt.RepositoryPassword);
        if (!string.IsNullOrWhiteSpace(repoPassword))
            psi.Environment["KOPIA_PASSWORD"] = repoPassword;
        else
            _logger.LogWarning(
                "Kopia:RepositoryPassword non impostata e file assente ({Path}). Il server potrebbe restare in attesa della password repository.",
                KopiaRepositoryPasswordStore.PasswordFileHint);

        _process = Process.Start(psi);
        if (_process is null)
        {
            _logger.LogError("Impossibile avviare kopia server");
            return;
        }

        AttachProcessHandlers(_process);

        // Polls up to 30 times every 500 ms, about 15 seconds. It stops on authentication or on
        // early exit. On timeout it only logs, and the process keeps running. Cancellation makes
        // Task.Delay throw.
        for (var i = 0; i < 30 && !ct.IsCancellationRequested; i++)
        {
            await Task.Delay(500, ct);
            if (await IsAuthenticatedAsync(opt, ct))
            {
                _logger.LogInformation("Kopia server pronto e autenticato su {Base}", opt.BaseUrl);
                return;
            }

            if (_process.HasExited)
            {
                string? captured;
                lock (_processLock) captured = _lastProcessOutput;
                var crash = KopiaCrashDiagnostics.Collect(_options, _process.ExitCode, captured);
                RecordIncident("Kopia server terminato subito: " + crash.Summary, crash.Detail);
                _logger.LogError(
                    "Kopia server terminato subito (exit {Code}). Verifica repository.config e che nessun altro processo tenga il lock.",
                    _process.ExitCode);
                return;
            }
        }

        _logger.LogWarning("Kopia server avviato ma API non ancora autenticata su {Base}", opt.BaseUrl);
    }

    private void AttachProcessHandlers(Process proc)
    {
        // Redirected output is drained while the server runs, so it never blocks on a full pipe,
        // and kept for crash diagnostics once it has ended.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        var stderrTask = proc.StandardError.ReadToEndAsync();
        proc.EnableRaisingEvents = true;
        // The handler waits for both reads to finish and joins only the non-blank streams with a
        // newline.
        proc.Exited += (_, _) =>
        {
            try
            {
                var stdout = stdoutTask.GetAwaiter().GetResult();
                var stderr = stderrTask.GetAwaiter().GetResult();
                var combined = string.Join("\n", new[] { stdout, stderr }.Where(s => !string.IsNullOrWhiteSpace(s)));
                lock (_processLock)
                    _lastProcessOutput = combined;
                if (!string.IsNullOrWhiteSpace(combined))
                    _logger.LogWarning("Kopia stdout/stderr al termine:\n{Out}", combined);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Lettura output processo Kopia al termine fallita");
            }
        };
    }

    /// <summary>
    /// Returns true when the control status endpoint accepts the control credentials. Otherwise, if
    /// a UI password is set, it tries the repository status endpoint with the UI credentials. An
    /// empty ControlPassword returns false before any request. Every error or timeout, 4 seconds
    /// per request, also yields false.
    /// </summary>
    private async Task<bool> IsAuthenticatedAsync(KopiaServerOptions opt, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(opt.ControlPassword)) return false;
        try
        {
            var baseUrl = string.IsNullOrWhiteSpace(opt.BaseUrl) ? "http://127.0.0.1:51515" : opt.BaseUrl.TrimEnd('/');
            if (!Uri.TryCreate(baseUrl + "/", UriKind.Absolute, out var baseUri)) return false;
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };

            // Server control API with control credentials.
            using var ctrlReq = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "api/v1/control/status"));
            ctrlReq.Headers.Authorization = new AuthenticationHeaderValue("Basic", EncodeBasic(opt.ControlUsername, opt.ControlPassword));
            using var ctrlResp = await client.SendAsync(ctrlReq, ct);
            if (ctrlResp.IsSuccessStatusCode) return true;
            if (string.IsNullOrWhiteSpace(opt.UiPassword)) return false;

            // Fallback: verify UI credentials on the repository endpoint.
            using var uiReq = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "api/v1/repo/status"));
            uiReq.Headers.Authorization = new AuthenticationHeaderValue("Basic", EncodeBasic(opt.UiUsername, opt.UiPassword));
            using var uiResp = await client.SendAsync(uiReq, ct);
            return uiResp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Probe autenticazione Kopia fallito");
            return false;
        }
    }

    /// <summary>
    /// Stops the managed process, then every KopiaUI and kopia process by name, whoever started it.
    /// Failures are logged at debug level per process and per name, and then skipped.
    /// </summary>
    private void StopExternalKopiaProcesses()
    {
        StopManagedProcess();
        foreach (var name in new[] { "KopiaUI", "kopia" })
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    using (p)
                    {
                        try
                        {
                            _logger.LogInformation("Termino processo {Name} (pid {Pid})", name, p.Id);
                            ProcessStop.TryStop(p, 5000);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogDebug(ex, "Stop processo {Name} (pid {Pid}) fallito", name, p.Id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Enumerazione processi {Name} fallita", name);
            }
        }
    }

    /// <summary>
    /// Returns true if any process of either name has not exited. Every probed Process is disposed,
    /// and enumeration errors count as none found.
    /// </summary>
    private static bool IsAnyKopiaProcessRunning()
    {
        foreach (var name in new[] { "KopiaUI", "kopia" })
        {
            try
            {
                var probes = Process.GetProcessesByName(name);
                try
                {
                    if (probes.Any(p => !p.HasExited)) return true;
                }
                finally
                {
                    foreach (var p in probes)
                        p.Dispose();
                }
            }
            catch { /* ignore */ }
        }

        return false;
    }

    /// <summary>
    /// Encoding.ASCII turns non-ASCII characters into '?', so such credentials are sent altered.
    /// </summary>
    private static string EncodeBasic(string user, string pass) =>
        Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + pass));

    /// <summary>
    /// Only a TCP connect is tried, with no HTTP request. Unlike IsAuthenticatedAsync there is no
    /// default URL, so an empty or invalid BaseUrl returns false.
    /// </summary>
    private static async Task<bool> IsConfiguredEndpointReachableAsync(
        KopiaServerOptions opt,
        CancellationToken ct)
    {
        try
        {
            if (!Uri.TryCreate(opt.BaseUrl, UriKind.Absolute, out var uri))
                return false;
            using var tcp = new System.Net.Sockets.TcpClient();
            // Cancellation disposes the socket, which makes ConnectAsync throw, and the catch
            // turns that into false.
            using var reg = ct.Register(() => tcp.Dispose());
            await tcp.ConnectAsync(uri.Host, uri.Port);
            return tcp.Connected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the same lookup as EnsureRunningAsync, without starting anything.
    /// </summary>
    public string? FindKopiaExecutable()
        => KopiaInstallPaths.EnsureMachineWideRuntime(KopiaInstallPaths.FindKopiaExecutable(_options.Value.KopiaExecutablePath));

    /// <summary>
    /// Riavvia il server Kopia IPC (es. dopo cambio TCP).
    /// </summary>
    public async Task RestartForConfigurationAsync(CancellationToken ct)
    {
        // Kills every Kopia process and resets the restart budget so this forced restart is
        // neither blocked nor counted. It then waits up to 40 × 500 ms, about 20 seconds, for
        // authentication and returns either way.
        StopManagedProcess();
        StopExternalKopiaProcesses();
        await Task.Delay(TimeSpan.FromSeconds(2), ct);
        ResetWatchdogBudget();
        await EnsureRunningAsync(ct);

        for (var i = 0; i < 40 && !ct.IsCancellationRequested; i++)
        {
            if (await IsAuthenticatedAsync(_options.Value, ct))
                return;
            await Task.Delay(500, ct);
        }
    }

    /// <summary>
    /// Clears the count, the window start and the incident. The healthy streak is left unchanged.
    /// </summary>
    public void ResetWatchdogBudget()
    {
        _recentRestartCount = 0;
        _restartWindowStart = DateTimeOffset.UtcNow;
        ClearIncident();
    }

    /// <summary>
    /// Only a running managed process is stopped and cleared. An exited one stays in _process so
    /// MonitorAndRecoverAsync can still report its crash.
    /// </summary>
    public void StopManagedProcess()
    {
        try
        {
            if (_process is { HasExited: false })
            {
                ProcessStop.TryStop(_process, 8000);
                _process.Dispose();
                _process = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Stop processo Kopia gestito fallito");
        }
    }

    /// <summary>
    /// Stops the managed process, then every process named kopia or KopiaUI.
    /// </summary>
    public void StopAllKopiaProcesses()
    {
        StopManagedProcess();
        StopExternalKopiaProcesses();
    }

    /// <summary>
    /// Gives a running managed process up to 5 seconds to stop. Errors are ignored.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_process is { HasExited: false })
            {
                ProcessStop.TryStop(_process, 5000);
                _process.Dispose();
            }
        }
        catch { }
    }
}

/// <summary>
/// Result of one watchdog check plus the incident state at that moment. ProcessRunning covers any
/// kopia/KopiaUI process, while ManagedProcessRunning covers only the one started by the
/// supervisor.
/// </summary>
public sealed class KopiaSupervisorSnapshot
{
    /// <summary>API Kopia risponde con le credenziali dell'agent (riavvio config).</summary>
    public bool KopiaAuthenticated { get; init; }

    /// <summary>Almeno un processo kopia/KopiaUI attivo (anche avviato da KopiaCentral nella sessione utente).</summary>
    public bool ProcessRunning { get; init; }

    public bool ManagedProcessRunning { get; init; }
    /// <summary>
    /// True when a TCP connection to BaseUrl succeeded. It says nothing about credentials.
    /// </summary>
    public bool EndpointReachable { get; init; }
    public string? LastIncidentSummary { get; init; }
    public string? LastIncidentDetail { get; init; }
    public DateTimeOffset? LastIncidentUtc { get; init; }
    public DateTimeOffset? LastRestartUtc { get; init; }
    public int RecentRestartCount { get; init; }
}
