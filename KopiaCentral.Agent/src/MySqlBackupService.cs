/*
 * Runs MySQL backups by listing databases with the mysql client, streaming each chosen database's
 * mysqldump output straight into a zip entry, and moving the finished zip into the output folder.
 * One run slot (_runCts under _runGate) allows a single backup at a time, and the progress fields
 * kept under the same lock feed GetStatusAsync. Each finished zip is written to the active-run
 * store before the next database starts. A run stopped by cancelling the caller's token, or a
 * failed run with at least one zip, is therefore picked up again by TryRunScheduledAsync and
 * BackupAsync through TakeResumable. On success the state store, run history and cloud upload
 * queue are updated and the active run is cleared, while a user cancel or a failure is recorded in
 * the history instead.
 */
using System.Diagnostics;
using System.IO.Compression;
using KopiaCentral.Contracts;

namespace KopiaCentral.Agent;

/// <summary>
/// Backup MySQL integrato nel ciclo schedulato: per ogni database scelto
/// lancia <c>mysqldump</c> (stream diretto, nessun file .sql temporaneo
/// su disco) e ne infila il risultato in uno <c>.zip</c> nella cartella
/// MySQL dentro il repo Kopia — così Kopia lo archivia (dedup) come
/// snapshot separato dalla cartella file.
/// </summary>
public sealed class MySqlBackupService
{
    /// <summary>
    /// Database di sistema di MySQL: il backup di default li salta, perché
    /// reimportarli su un MySQL diverso distruggerebbe utenze e
    /// permessi del server di destinazione.
    /// </summary>
    private static readonly HashSet<string> SystemDatabases = new(StringComparer.OrdinalIgnoreCase)
    {
        "information_schema", "performance_schema", "mysql", "sys"
    };

    /// <summary>
    /// Read through GetEffective at the start of each public operation rather than cached, so a
    /// Configure call is seen by the next status, listing or run.
    /// </summary>
    private readonly MySqlBackupConfigStore _configStore;
    /// <summary>
    /// Holds last success, last attempt, last zip and size; BackupAsync reloads it before each save
    /// instead of keeping one copy for the whole run.
    /// </summary>
    private readonly AgentStateStore _stateStore;
    private readonly MySqlRunHistoryStore _runHistory;
    /// <summary>
    /// Persists the run in progress (databases, stamp, output folder, completed zips) so it
    /// survives a restart; cleared on success, on user cancel and when a resume is refused.
    /// </summary>
    private readonly MySqlActiveRunStore _activeRun;
    private readonly KopiaRepoLocator _repoLocator;
    private readonly DiskUsageProbe _diskUsage;
    private readonly CloudArchiveUploadService _cloudArchive;
    private readonly ILogger<MySqlBackupService> _logger;
    /// <summary>
    /// Guards _runCts, _cancelRequestedByUser and the progress fields, which are touched both by
    /// the running backup and by status and cancel callers.
    /// </summary>
    private readonly object _runGate = new();
    /// <summary>
    /// Non-null while BackupAsync holds the run slot; it is linked to the caller's token, so both
    /// TryCancel and the caller can stop the run.
    /// </summary>
    private CancellationTokenSource? _runCts;

    /// <summary>Stato di avanzamento della corsa in corso, esposto nello
    /// stato del backup mentre la corsa è attiva.</summary>
    private int? _progressPercent;
    private string? _progressText;
    private DateTimeOffset? _progressUpdatedUtc;
    /// <summary>
    /// For a resumed run this holds the original start time, not the time of the resume.
    /// </summary>
    private DateTimeOffset? _runStartedUtc;

    // mysqldump (MariaDB vecchi) rifiuta --set-gtid-purged=OFF e
    // --column-statistics=0: argomenti probed una sola volta.
    private (bool gtid, bool columnStats)? _dumpCaps;
    /// <summary>
    /// Set by TryCancel and reset at the start and end of every run; BackupAsync uses it to tell a
    /// user cancel (logged as cancelled, active run cleared) from a cancel of the caller's token
    /// (active run kept for resume).
    /// </summary>
    private bool _cancelRequestedByUser;

    public MySqlBackupService(MySqlBackupConfigStore configStore, AgentStateStore stateStore, MySqlRunHistoryStore runHistory, MySqlActiveRunStore activeRun, KopiaRepoLocator repoLocator, DiskUsageProbe diskUsage, CloudArchiveUploadService cloudArchive, ILogger<MySqlBackupService> logger)
    {
        _configStore = configStore;
        _stateStore = stateStore;
        _runHistory = runHistory;
        _activeRun = activeRun;
        _repoLocator = repoLocator;
        _diskUsage = diskUsage;
        _cloudArchive = cloudArchive;
        _logger = logger;
    }

    public MySqlBackupOptions Options => _configStore.GetEffective();

    public bool IsRunning
    {
        get
        {
            lock (_runGate)
            {
                // Reports false once cancellation has been requested, even though BackupAsync
                // still holds the slot until its finally runs and refuses new runs by checking
                // _runCts for null.
                return _runCts is { IsCancellationRequested: false };
            }
        }
    }

    /// <summary>
    /// Builds a status snapshot from options, persisted state and history; repo path errors are
    /// caught and carried in Error so a bad path still yields a status, and the live connection
    /// test runs only when enabled and idle.
    /// </summary>
    public async Task<MySqlStatusDto> GetStatusAsync(CancellationToken ct = default)
    {
        var opt = _configStore.GetEffective();
        var persisted = _stateStore.Load();

        string? root = null;
        string? outDir = null;
        string? resolveError = null;
        try
        {
            root = _repoLocator.ResolveRepoRoot();
            outDir = _repoLocator.ResolveOutputDirectory(opt);
        }
        catch (Exception ex)
        {
            resolveError = ex.Message;
        }

        var running = IsRunning;
        var status = new MySqlStatusDto
        {
            Enabled = opt.Enabled,
            Host = opt.Host,
            Port = opt.Port,
            User = opt.User,
            PasswordConfigured = !string.IsNullOrEmpty(opt.Password),
            Running = running,
            KopiaRepoRoot = root,
            OutputDirectory = outDir,
            RelativeSubfolder = opt.RelativeSubfolder,
            OutputDirectoryOverride = opt.OutputDirectoryOverride,
            KeepZipDays = opt.KeepZipDays,
            ExcludeSystemDatabases = opt.ExcludeSystemDatabases,
            ScheduleTime = opt.ScheduleTime,
            NextBackupUtc = ScheduledRun.NextUtc(opt.ScheduleTime, 1, persisted?.LastMySqlBackupUtc, LastAttemptUtc(persisted), DateTimeOffset.UtcNow),
            DefaultSelectedDatabases = opt.Databases.ToList(),
            LastBackupUtc = persisted?.LastMySqlBackupUtc,
            LastAttemptUtc = LastAttemptUtc(persisted),
            ResumeMaxAgeDays = opt.ResumeMaxAgeDays,
            LastBackupZip = persisted?.LastMySqlBackupZip,
            LastBackupSizeBytes = persisted?.LastMySqlBackupSizeBytes,
            RecentRuns = _runHistory.List(),
            ConfigurableFromHub = true,
            Error = resolveError,
        };
        // Progress fields are copied only when the snapshot says a run is active.
        ApplyProgress(status);
        if (!string.IsNullOrWhiteSpace(outDir))
        {
            // Disk usage is measured only when the output folder could be resolved.
            status.TotalBackupBytes = _diskUsage.MeasureFolderBytes(outDir);
        }

        if (!opt.Enabled)
        {
            // ??= keeps a path resolution error already in Error instead of replacing it with the
            // disabled message.
            status.Error ??= "MySQL backup disabilitato. Abilitalo e salva la configurazione dall'Hub.";
            return status;
        }

        // Mentre è in corso un dump non serve provare la connessione:
        // bloccherebbe lo stato e rischierebbe di colpire il MySQL del
        // server di produzione con altre connessioni inutili.
        if (running)
        {
            status.Reachable = true;
            // Both branches yield the configured default list, so during a run the status shows
            // the configured selection without querying the server.
            status.Databases = opt.Databases.Count > 0 ? opt.Databases.ToList() : status.DefaultSelectedDatabases;
            return status;
        }

        try
        {
            // SHOW DATABASES doubles as the reachability and credential check.
            status.Databases = await ListDatabasesAsync(ct);
            status.Reachable = true;
            if (resolveError is null)
            {
                status.Error = null;
            }
        }
        catch (Exception ex)
        {
            status.Reachable = false;
            // When the path also failed, both messages are joined, e.g. "path error; connection
            // error".
            status.Error = resolveError is null ? ex.Message : $"{resolveError}; {ex.Message}";
            _logger.LogWarning(ex, "MySQL non raggiungibile");
        }
        return status;
    }

    /// <summary>Aggiorna lo stato di avanzamento visibile nello stato del backup (percentuale per-database).</summary>
    private void SetProgress(int? percent, string text)
    {
        lock (_runGate)
        {
            // A null percent stays null; any other value is clamped, so 120 becomes 100 and -5
            // becomes 0.
            _progressPercent = percent is null ? null : Math.Clamp(percent.Value, 0, 100);
            _progressText = text;
            _progressUpdatedUtc = DateTimeOffset.UtcNow;
        }
    }

    private void ClearProgress()
    {
        lock (_runGate)
        {
            // Called from BackupAsync's finally, so a finished or failed run leaves no stale
            // progress behind.
            _progressText = null;
            _progressPercent = null;
            _progressUpdatedUtc = null;
            _runStartedUtc = null;
        }
    }

    private void ApplyProgress(MySqlStatusDto status)
    {
        lock (_runGate)
        {
            if (!status.Running)
            {
                return;
            }
            status.ProgressText = _progressText;
            status.ProgressPercent = _progressPercent;
            status.ProgressUpdatedUtc = _progressUpdatedUtc;
            status.RunStartedUtc = _runStartedUtc;
        }
    }

    public MySqlBackupOptions Configure(MySqlConfigurePayload payload)
    {
        // The stored password is replaced only when the payload carries a non-blank one, so saving
        // other settings with an empty password field keeps the existing password.
        var saved = _configStore.Save(payload, updatePassword: !string.IsNullOrWhiteSpace(payload.Password));
        _logger.LogInformation(
            "Config MySQL aggiornata da Hub: Enabled={Enabled} Host={Host}:{Port} User={User} Schedule={Schedule} Out={Out}",
            saved.Enabled, saved.Host, saved.Port, saved.User, saved.ScheduleTime ?? "(manuale)", saved.OutputDirectoryOverride ?? saved.RelativeSubfolder);
        return saved;
    }

    public bool TryCancel(out string message)
    {
        lock (_runGate)
        {
            if (_runCts is null)
            {
                message = "Nessun backup MySQL in corso.";
                return false;
            }
            // The flag is set before Cancel so that, when the cancellation surfaces in
            // BackupAsync, its catch filter already sees a user cancel.
            _cancelRequestedByUser = true;
            // Cancelling fires the registrations in RunProcessAsync and RunProcessToStreamAsync,
            // which kill the running mysql or mysqldump process tree.
            _runCts.Cancel();
            message = "Cancellazione backup MySQL richiesta.";
            return true;
        }
    }

    /// <summary>
    /// Chiamato in background dall'Agent: esegue il dump solo se
    /// configurato E il giorno schedulato è passato e l'ultima riuscita
    /// viene prima. Su backup interrotto dall'arresto dell'Agent, al
    /// riavvio successivo lo riprende da dove si è fermato, senza
    /// aspettare lo schedule del giorno dopo.
    /// </summary>
    public async Task TryRunScheduledAsync(CancellationToken ct = default)
    {
        var opt = _configStore.GetEffective();
        if (!opt.Enabled || IsRunning)
        {
            return;
        }

        var state = _stateStore.Load();
        // Whether the daily schedule is due is decided from schedule time, last success and last
        // attempt, the latter including history starts.
        var scheduleDue = ScheduledRun.IsDue(opt.ScheduleTime, 1, state?.LastMySqlBackupUtc, LastAttemptUtc(state), DateTimeOffset.UtcNow);
        string trigger;
        var pending = _activeRun.Load();
        // A pending run takes priority over the schedule; one left by shutdown (no LastFailureUtc)
        // resumes right away, while a failed one waits for the schedule.
        if (pending is not null)
        {
            // Non martellare un database finitamente giù ad ogni ciclo:
            // con un fallimento non più vecchio dello schedule si
            // riprova solo allo scadere dello schedule.
            if (pending.LastFailureUtc is not null && !scheduleDue)
            {
                return;
            }
            // The original trigger is kept so the resumed run is logged like the run it continues.
            trigger = pending.Trigger;
            _logger.LogInformation("Ripresa backup MySQL del {Started}", KcTime.Show(pending.StartedUtc));
        }
        else if (scheduleDue)
        {
            trigger = "schedule";
            _logger.LogInformation("Avvio backup MySQL schedulato ({Schedule}, ultimo riuscito {Last})", opt.ScheduleTime, KcTime.Show(state?.LastMySqlBackupUtc));
        }
        else
        {
            return;
        }

        try
        {
            // Passing null databases lets BackupAsync reuse the pending run's list or fall back to
            // the configured default.
            await BackupAsync(null, trigger, ct);
        }
        catch (OperationCanceledException)
        {
            // Reached on both user cancel and shutdown; in the shutdown case the active run stays
            // stored for the next start.
            _logger.LogInformation("Backup MySQL schedulato cancellato o sospeso");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Backup MySQL schedulato fallito");
        }
    }

    /// <summary>
    /// Ultimo tentativo: il più recente tra quello persistito nello stato
    /// e l'avvio delle corse registrate nello storico.
    /// </summary>
    private DateTimeOffset? LastAttemptUtc(AgentPersistedState? state)
    {
        var runs = _runHistory.List();
        // With an empty history null is passed, so only the persisted attempt counts; otherwise
        // the latest StartedUtc among all recorded runs competes with it.
        return ScheduledRun.Latest(state?.LastMySqlAttemptUtc, runs.Count > 0 ? runs.Max(r => r.StartedUtc) : null);
    }

    public async Task<List<string>> ListDatabasesAsync(CancellationToken ct = default)
    {
        var opt = _configStore.GetEffective();
        EnsureEnabled(opt);
        // The configured client path wins if the file exists, then PATH, then a fixed list of
        // folders.
        var mysqlExe = ResolveTool(opt.MysqlClientPath, "mysql.exe", "mysql");
        // The password is kept off the command line and passed through MYSQL_PWD by
        // RunProcessAsync; --batch with --skip-column-names prints one bare database name per
        // line.
        var args = $"--host={Quote(opt.Host)} --port={opt.Port} --user={Quote(opt.User)} --batch --skip-column-names -e \"SHOW DATABASES\"";
        var (code, stdout, stderr) = await RunProcessAsync(mysqlExe, args, opt.Password, ct);
        if (code != 0)
        {
            // A non-zero exit throws with stderr, which GetStatusAsync turns into Reachable =
            // false.
            throw new InvalidOperationException($"SHOW DATABASES fallito ({code}): {stderr}".Trim());
        }
        // Output is split on CR/LF, trimmed, stripped of empty lines and, when excluded, of system
        // schemas, then sorted case-insensitively; e.g. "mysql\r\nshop\r\nApp" with exclusion
        // gives ["App", "shop"].
        return stdout
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Where(n => !opt.ExcludeSystemDatabases || !SystemDatabases.Contains(n))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <param name="databases">Database da includere: null/vuoto usa quelli di default dell'Hub.</param>
    public async Task<MySqlBackupResult> BackupAsync(IReadOnlyList<string>? databases, string trigger = "manual", CancellationToken ct = default)
    {
        CancellationTokenSource linked;
        // Claiming the slot under the lock makes a concurrent second call throw before it touches
        // any store.
        lock (_runGate)
        {
            if (_runCts is not null)
            {
                throw new InvalidOperationException("Backup MySQL già in corso.");
            }
            linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _runCts = linked;
            _cancelRequestedByUser = false;
        }

        MySqlBackupOptions opt;
        MySqlActiveRun? pending;
        MySqlRunLogDto run;
        AgentPersistedState state;
        try
        {
            opt = _configStore.GetEffective();
            // Una corsa interrotta dall'arresto dell'Agent riparte con i
            // database e la cartella dell'originale: gli zip già fatti
            // restano validi e non si rifanno i dump.
            pending = TakeResumable(opt, databases);
            // StartedUtc and Trigger come from the pending run so history shows one logical run;
            // ResumeCount grows, e.g. a pending count of 1 makes this run 2.
            run = new MySqlRunLogDto
            {
                StartedUtc = pending?.StartedUtc ?? DateTimeOffset.UtcNow,
                Trigger = pending?.Trigger ?? trigger,
                ResumeCount = pending is null ? 0 : pending.ResumeCount + 1,
            };
            lock (_runGate)
            {
                _runStartedUtc = run.StartedUtc;
            }
            state = _stateStore.Load() ?? new AgentPersistedState();
            // The attempt time is saved before anything can fail, so scheduling sees the attempt
            // even when the run then errors out.
            state.LastMySqlAttemptUtc = DateTimeOffset.UtcNow;
            _stateStore.Save(state);
        }
        catch
        {
            // Nothing has run yet: the run slot is freed, so a later backup is not refused.
            lock (_runGate)
            {
                // Without this, a failure while loading config or state would leave _runCts set
                // and every later run would be refused as already running.
                _runCts = null;
            }
            linked.Dispose();
            throw;
        }

        // Set once the output folder is known so finally can remove .tmp_ folders; it stays null
        // if the run fails before that point.
        string? cleanupOutputDir = null;

        try
        {
            // Checked inside the main try, so a disabled or incomplete configuration goes through
            // the failure path and is logged in history.
            EnsureEnabled(opt);

            // Fetches the current database list, which also confirms the server is reachable
            // before any dump starts.
            var available = await ListDatabasesAsync(linked.Token);
            // Filtra anche una selezione ereditata: i database spariti
            // dal server non devono mandare in errore la ripresa.
            var selected = pending is not null
                ? pending.Databases.Where(d => available.Contains(d, StringComparer.OrdinalIgnoreCase)).ToList()
                : ResolveSelection(databases, opt.Databases, available);
            if (selected.Count == 0)
            {
                // An empty selection throws into the failure catch, which logs it and, if zips
                // exist, keeps the run for resume.
                throw new InvalidOperationException("Nessun database selezionato per il backup.");
            }
            run.Databases = selected.ToList();

            // A resumed run keeps its original folder even if the configured output folder has
            // changed since.
            var outputDir = pending?.OutputDirectory ?? _repoLocator.ResolveOutputDirectory(opt);
            cleanupOutputDir = outputDir;
            Directory.CreateDirectory(outputDir);
            // Removes .tmp_ folders left by an earlier crash before new ones are created.
            CleanupTemporaryDumpDirectories(outputDir);

            // The local-time stamp is reused on resume, so every zip of one logical run shares the
            // same name suffix.
            var stamp = pending?.Stamp ?? KcTime.ToLocal(DateTimeOffset.UtcNow).ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var active = pending ?? new MySqlActiveRun
            {
                StartedUtc = run.StartedUtc,
                Trigger = run.Trigger,
                Stamp = stamp,
                OutputDirectory = outputDir,
            };
            // The active run is saved before the first dump, with LastFailureUtc cleared so only a
            // new failure marks it again.
            active.Databases = selected.ToList();
            active.ResumeCount = run.ResumeCount;
            active.LastFailureUtc = null;
            _activeRun.Save(active);

            var dumpExe = ResolveTool(opt.MysqlDumpPath, "mysqldump.exe", "mysqldump");
            var zipFiles = new List<string>();
            long totalSize = 0;
            var total = selected.Count;
            SetProgress(0, pending is null
                ? $"Avvio backup MySQL ({total} database)…"
                : $"Ripresa backup MySQL del {KcTime.Show(pending.StartedUtc)} ({active.CompletedZips.Count}/{total} già fatti)…");
            for (var i = 0; i < selected.Count; i++)
            {
                var db = selected[i];
                // Cancellation is also checked between databases, not only inside the dump
                // process.
                linked.Token.ThrowIfCancellationRequested();

                // Zips already finished and still on disk are skipped but counted, so totals and
                // ZipFiles include resumed work.
                if (active.CompletedZips.TryGetValue(db, out var doneZip) && File.Exists(doneZip))
                {
                    zipFiles.Add(doneZip);
                    totalSize += new FileInfo(doneZip).Length;
                    continue;
                }
                // Uno zip sparito a mano viene rifatto.
                active.CompletedZips.Remove(db);

                // La percentuale cresce a scatti per database: ogni
                // per-database completato porta il totale nella fetta che gli
                // compete (es. 3 db → 0-33-66-100%).
                var beginPct = (int)(100.0 * i / total);
                // Integer truncation sets the slice bounds; with 4 databases, i = 1 gives 25 to
                // 50, and with 3, i = 0 ends at 33.
                var endPct = (int)(100.0 * (i + 1) / total);

                // Scrittura diretta nello zip: niente file .sql grezzo su
                // disco. Lo zip si scrive in una sottocartella temporanea
                // e solo a successo pieno diventa l'archivio finale.
                var workDir = Path.Combine(outputDir, ".tmp_" + SanitizeFileName(db) + "_" + stamp);
                Directory.CreateDirectory(workDir);
                try
                {
                    var safeDb = SanitizeFileName(db);
                    // The partial file lives in the work folder and only its final name is in the
                    // output folder, so a half-written zip never matches the mysql_*.zip pattern.
                    var temporaryZipPath = Path.Combine(workDir, $"mysql_{safeDb}_{stamp}.zip.partial");
                    var zipPath = Path.Combine(outputDir, $"mysql_{safeDb}_{stamp}.zip");

                    SetProgress(beginPct, $"mysqldump + compressione {i + 1}/{total}: {db}");
                    _logger.LogInformation("mysqldump {Db} → ZIP temporaneo {File}", db, temporaryZipPath);

                    // Capability flags are probed once per instance and reused for every database.
                    var dumpArgs = await BuildDumpArgsAsync(dumpExe, opt, db, linked.Token);

                    // CreateNew throws if the file already exists instead of overwriting it.
                    await using (var zipStream = new FileStream(temporaryZipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
                    using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: false))
                    {
                        // mysqldump riempie .sql via stdout→stdin:
                        // nessun passaggio per il disco.
                        var entry = archive.CreateEntry($"{safeDb}.sql", CompressionLevel.Optimal);
                        // Declared inside the archive's scope, the entry stream is disposed first,
                        // and only then does disposing the archive write the central directory,
                        // leaving a complete zip.
                        await using var entryStream = entry.Open();
                        // If mysqldump exits non-zero, the exception leaves the using blocks, so
                        // the partial file stays in the work folder and is deleted by the finally
                        // below.
                        var (code, stderr) = await RunProcessToStreamAsync(dumpExe, dumpArgs, opt.Password, entryStream, linked.Token);
                        if (code != 0)
                        {
                            throw new InvalidOperationException($"mysqldump '{db}' fallito ({code}): {stderr}".Trim());
                        }
                    }

                    // A missing or zero-length archive counts as failure even when mysqldump
                    // exited with code 0.
                    if (!File.Exists(temporaryZipPath) || new FileInfo(temporaryZipPath).Length == 0)
                    {
                        throw new InvalidOperationException($"mysqldump '{db}' non ha prodotto dati.");
                    }
                    if (File.Exists(zipPath))
                    {
                        // File.Move without overwrite throws if the target exists, e.g. a zip
                        // written before a crash but never recorded as completed.
                        File.Delete(zipPath);
                    }
                    File.Move(temporaryZipPath, zipPath);
                    var fi = new FileInfo(zipPath);
                    zipFiles.Add(zipPath);
                    totalSize += fi.Length;
                    // Subito sul disco: se l'Agent si ferma nel database
                    // successivo la ripresa non rifà questo.
                    active.CompletedZips[db] = zipPath;
                    // Saving right after each zip means a stop during the next database redoes
                    // only that database.
                    _activeRun.Save(active);
                    SetProgress(endPct, $"Completato {i + 1}/{total}: {db}");
                    _logger.LogInformation("ZIP MySQL {Db} → {Zip} ({Size} bytes)", db, zipPath, fi.Length);
                }
                finally
                {
                    try
                    {
                        if (Directory.Exists(workDir))
                        {
                            // Runs on success and failure alike; a cleanup error is only logged so
                            // it neither hides the dump's exception nor fails a finished database.
                            Directory.Delete(workDir, recursive: true);
                        }
                    }
                    catch (Exception exCleanup)
                    {
                        _logger.LogWarning(exCleanup, "Cleanup temp MySQL dump fallito: {Dir}", workDir);
                    }
                }
            }

            CleanupTemporaryDumpDirectories(outputDir);
            // Progress jumps to 98 for old-zip cleanup and to 100 once that is done.
            SetProgress(98, "Pulizia zip vecchi…");
            CleanupOldZips(opt, outputDir);
            SetProgress(100, "Backup MySQL completato");

            // State is reloaded rather than reusing the copy loaded at the start of the run before
            // the success fields are written.
            state = _stateStore.Load() ?? new AgentPersistedState();
            state.LastMySqlBackupUtc = DateTimeOffset.UtcNow;
            // LastMySqlBackupZip is the zip of the last database in selection order, not the
            // largest or newest file.
            state.LastMySqlBackupZip = zipFiles.LastOrDefault();
            state.LastMySqlBackupSizeBytes = totalSize;
            _stateStore.Save(state);

            run.Success = true;
            run.FinishedUtc = DateTimeOffset.UtcNow;
            run.ZipFiles = zipFiles;
            run.TotalSizeBytes = totalSize;
            // Size is shown in MB with up to two decimals, e.g. 5,242,880 bytes gives "5 MB".
            run.Message = $"{selected.Count} DB → {zipFiles.Count} zip ({totalSize / 1024.0 / 1024.0:0.##} MB)";
            if (run.ResumeCount > 0)
            {
                run.Message += $" — ripreso {run.ResumeCount} volta/e dopo un arresto dell'Agent";
            }
            _runHistory.Add(run);
            // The active run is cleared before the upload is queued, so a later failure of the
            // upload cannot trigger a resume.
            _activeRun.Clear();
            _cloudArchive.QueueMySqlUpload(zipFiles);

            return new MySqlBackupResult { ZipFiles = zipFiles, ZipPath = zipFiles.LastOrDefault() ?? "", SizeBytes = totalSize, Databases = selected, OutputDirectory = outputDir };
        }
        catch (OperationCanceledException) when (!_cancelRequestedByUser)
        {
            // Arresto o riavvio dell'Agent: pending resta sul disco e la
            // ripresa avviene al prossimo avvio senza aspettare
            // scheduleTime; gli zip fatti non vanno persi.
            _logger.LogWarning("Backup MySQL sospeso dall'arresto dell'Agent: riprenderà al prossimo avvio");
            throw;
        }
        catch (OperationCanceledException)
        {
            // A user cancel is final: it is logged as cancelled and the stored run is dropped, so
            // nothing resumes.
            run.Cancelled = true;
            run.Success = false;
            run.FinishedUtc = DateTimeOffset.UtcNow;
            run.Message = "Backup cancellato";
            run.ErrorDetail = "Annullato con «Cancella».";
            _runHistory.Add(run);
            _activeRun.Clear();
            throw;
        }
        catch (Exception ex)
        {
            run.Success = false;
            run.FinishedUtc = DateTimeOffset.UtcNow;
            run.Message = "Backup fallito";
            run.ErrorDetail = ex.ToString();
            _runHistory.Add(run);
            // Keeps the stored run only if at least one zip was finished, marked with the failure
            // time.
            KeepForResume(run.FinishedUtc.Value);
            throw;
        }
        finally
        {
            if (cleanupOutputDir is not null)
            {
                // Removes any work folder left behind when the run stopped inside a database.
                CleanupTemporaryDumpDirectories(cleanupOutputDir);
            }
            ClearProgress();
            lock (_runGate)
            {
                // _runCts and linked are the same source; clearing the slot and the flag under the
                // lock lets the next BackupAsync call proceed.
                _runCts?.Dispose();
                _runCts = null;
                _cancelRequestedByUser = false;
            }
            linked.Dispose();
        }
    }

    /// <summary>
    /// Dopo un fallimento la corsa resta in sospeso solo se ha già
    /// completato almeno uno zip, marcata con l'ora del fallimento: senza
    /// zip completati non c'è nulla da riprendere e viene scartata.
    /// </summary>
    private void KeepForResume(DateTimeOffset failedUtc)
    {
        // Reloaded from the store, which already holds every zip recorded during the failed run.
        var pending = _activeRun.Load();
        if (pending is null)
        {
            return;
        }
        if (pending.CompletedZips.Count == 0)
        {
            _activeRun.Clear();
            return;
        }
        // A set LastFailureUtc makes TryRunScheduledAsync wait until the schedule is due again
        // instead of retrying every cycle.
        pending.LastFailureUtc = failedUtc;
        _activeRun.Save(pending);
    }

    /// <summary>
    /// Restituisce la corsa interrotta solo se riprenderla è ancora
    /// sensato: una corsa più vecchia di N giorni o sostituita da una
    /// richiesta manuale di altri database non si riprende più, ma finisce
    /// nello storico come non-ripresa e la selezione torna all'Hub.
    /// </summary>
    private MySqlActiveRun? TakeResumable(MySqlBackupOptions opt, IReadOnlyList<string>? requested)
    {
        var pending = _activeRun.Load();
        if (pending is null)
        {
            return null;
        }
        // Null means the stored run can be resumed as is.
        var blocked = ResumeBlockedReason(pending, requested, opt.ResumeMaxAgeDays, DateTimeOffset.UtcNow);
        if (blocked is null)
        {
            return pending;
        }

        _logger.LogWarning("Backup MySQL del {Started} non ripreso: {Cause}", KcTime.Show(pending.StartedUtc), blocked);
        // The refused run is logged in history as cancelled and not resumed; its finished zips
        // stay in the folder and the new run starts from zero.
        _runHistory.Add(new MySqlRunLogDto
        {
            StartedUtc = pending.StartedUtc,
            FinishedUtc = DateTimeOffset.UtcNow,
            Cancelled = true,
            NotResumed = true,
            Trigger = pending.Trigger,
            Databases = pending.Databases,
            ResumeCount = pending.ResumeCount,
            Message = "Backup interrotto non ripreso",
            ErrorDetail = $"{blocked}: gli ZIP dei {pending.CompletedZips.Count} database già fatti restano nella cartella, il backup riparte da zero.",
        });
        _activeRun.Clear();
        return null;
    }

    /// <summary>
    /// Motivo per cui una corsa interrotta non va ripresa, o null se
    /// sensato. Esposto per i test.
    /// </summary>
    internal static string? ResumeBlockedReason(MySqlActiveRun pending, IReadOnlyList<string>? requested, int resumeMaxAgeDays, DateTimeOffset nowUtc)
    {
        // Values below 1 are raised to 1 day; e.g. with 3 days, a run started 4 days ago is
        // refused. The age test comes first, so an old run gets the age reason even if the request
        // differs too.
        var maxAgeDays = Math.Max(1, resumeMaxAgeDays);
        if (nowUtc - pending.StartedUtc > TimeSpan.FromDays(maxAgeDays))
        {
            return pending.LastFailureUtc is null
                ? $"Interrotto da un arresto dell'Agent e più vecchio di {maxAgeDays} giorni"
                : $"Fallito il {KcTime.Show(pending.LastFailureUtc.Value)} e più vecchio di {maxAgeDays} giorni";
        }
        // A null or empty request, as from the schedule, never blocks here; a manual request
        // blocks only if its set of names differs.
        if (requested is { Count: > 0 } && !SameDatabases(requested, pending.Databases))
        {
            return "Sostituito da un backup manuale di altri database (" + string.Join(", ", requested.Select(d => d.Trim())) + ")";
        }
        return null;
    }

    private static bool SameDatabases(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        // Comparison is trimmed, case-insensitive and ignores order, duplicates and blanks, so
        // ["Shop ", "shop"] matches ["shop"].
        var setA = a.Select(d => d.Trim()).Where(d => d.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return setA.SetEquals(b.Select(d => d.Trim()).Where(d => d.Length > 0));
    }

    /// <summary>
    /// Source priority is explicit request, then configured default, then every available database;
    /// names are trimmed, deduplicated case-insensitively and kept only if on the server, e.g.
    /// ["a", "A", " b", "x"] with [a, b] available gives ["a", "b"].
    /// </summary>
    private static List<string> ResolveSelection(IReadOnlyList<string>? requested, IReadOnlyList<string> configuredDefault, IReadOnlyList<string> available)
    {
        IEnumerable<string> source;
        if (requested is { Count: > 0 }) source = requested;
        else if (configuredDefault.Count > 0) source = configuredDefault;
        else source = available;

        return source
            .Select(d => d.Trim())
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(d => available.Contains(d, StringComparer.OrdinalIgnoreCase))
            .ToList();
    }

    private void CleanupOldZips(MySqlBackupOptions opt, string outputDirectory)
    {
        // A value of 0 or less turns old-zip pruning off.
        if (opt.KeepZipDays <= 0 || !Directory.Exists(outputDirectory)) return;
        // Age is judged by file creation time against a UTC cutoff, and only files matching
        // mysql_*.zip are considered.
        var cutoff = DateTime.UtcNow.AddDays(-opt.KeepZipDays);
        foreach (var file in Directory.EnumerateFiles(outputDirectory, "mysql_*.zip"))
        {
            try
            {
                if (File.GetCreationTimeUtc(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                // A file that cannot be deleted is logged at debug level and skipped, so pruning
                // never fails the backup.
                _logger.LogDebug(ex, "Impossibile eliminare zip vecchio {File}", file);
            }
        }
    }

    private static void EnsureEnabled(MySqlBackupOptions opt)
    {
        if (!opt.Enabled)
        {
            throw new InvalidOperationException("MySQL backup non abilitato. Configuralo dall'Hub e attiva Enabled.");
        }
        // Host and user must be non-blank; the password may be empty, in which case MYSQL_PWD is
        // not set.
        if (string.IsNullOrWhiteSpace(opt.Host)) throw new InvalidOperationException("Host MySQL non configurato.");
        if (string.IsNullOrWhiteSpace(opt.User)) throw new InvalidOperationException("User MySQL non configurato.");
    }

    private static string ResolveTool(string configured, params string[] names)
    {
        // A configured path pointing to a missing file is ignored without error and the search
        // moves on.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
        {
            return configured;
        }
        foreach (var name in names)
        {
            var path = FindOnPath(name);
            if (path is not null) return path;
        }
        var common = new[]
        {
            @"C:\Program Files\MySQL\MySQL Server 8.4\bin",
            @"C:\Program Files\MySQL\MySQL Server 8.0\bin",
            @"C:\Program Files\MySQL\MySQL Server 5.7\bin",
            @"C:\xampp\mysql\bin",
            @"C:\laragon\bin\mysql\mysql-8.0.30-winx64\bin",
        };
        foreach (var dir in common)
        {
            foreach (var name in names)
            {
                var candidate = Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
        }
        // Reached only when none of the configured path, PATH or the fixed folders yields a file.
        throw new InvalidOperationException($"Tool MySQL non trovato ({string.Join(", ", names)}). Imposta MysqlDumpPath / MysqlClientPath dall'Hub.");
    }

    /// <summary>
    /// Builds the mysqldump arguments for one database: --single-transaction for a consistent
    /// snapshot, routines, triggers and events included, binary columns as hex, with the database
    /// name last.
    /// </summary>
    private async Task<string> BuildDumpArgsAsync(string dumpExe, MySqlBackupOptions opt, string db, CancellationToken ct)
    {
        var (gtid, columnStats) = await ProbeDumpCapabilitiesAsync(dumpExe, ct);
        var args = $"--host={Quote(opt.Host)} --port={opt.Port} --user={Quote(opt.User)} " +
                   "--single-transaction --routines --triggers --events --hex-blob ";
        if (gtid) args += "--set-gtid-purged=OFF ";
        if (columnStats) args += "--column-statistics=0 ";
        args += Quote(db);
        return args;
    }

    /// <summary>
    /// MariaDB's mysqldump and older MySQL versions do not know the options
    /// --set-gtid-purged=OFF (added 5.6) and --column-statistics=0
    /// (added 8.0). Probe once and only send what the local binary understands.
    /// </summary>
    private async Task<(bool Gtid, bool ColumnStats)> ProbeDumpCapabilitiesAsync(string dumpExe, CancellationToken ct)
    {
        // The cache is filled even when probing fails, so the version is read at most once per
        // service instance.
        if (_dumpCaps is { } cached) return cached;
        // Both options default to on, which is what is sent if the version cannot be read or
        // parsed.
        var gtid = true;
        var columnStats = true;
        try
        {
            // Only stdout is examined; the exit code and stderr are ignored.
            var (_, stdout, _) = await RunProcessAsync(dumpExe, "--version", "", ct);
            var ver = (stdout ?? "").Trim();
            if (ver.Contains("MariaDB", StringComparison.OrdinalIgnoreCase))
            {
                gtid = false;
                columnStats = false;
            }
            else
            {
                // "mysqldump  Ver 10.14 Distrib 5.5.43-37.2" (MariaDB) or
                // "mysqldump  Ver 8.0.33-0ubuntu0.22.04.2 for Linux on x86_64 ((MySQL Community Server - GPL))"
                var m = System.Text.RegularExpressions.Regex.Match(ver, @"Distrib\s+(\d+)\.(\d+)");
                if (!m.Success) m = System.Text.RegularExpressions.Regex.Match(ver, @"Ver\s+(\d+)\.(\d+)");
                if (m.Success)
                {
                    var major = int.Parse(m.Groups[1].Value);
                    var minor = int.Parse(m.Groups[2].Value);
                    // GTID is sent from 5.6 upward, e.g. 5.6 yes and 5.5 no; column statistics
                    // only from major 8.
                    gtid = major > 5 || (major == 5 && minor >= 6);
                    columnStats = major >= 8;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Rilevamento versione mysqldump fallito, uso opzioni predefinite");
        }
        _dumpCaps = (gtid, columnStats);
        return (gtid, columnStats);
    }

    internal static string? FindOnPath(string name)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The first directory in PATH order that contains the file wins.
        foreach (var dir in path.Split(Path.PathSeparator))
        {
            try
            {
                var candidate = Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
            catch
            {
                // PATH con voci malformate: saltale.
            }
        }
        return null;
    }

    /// <summary>
    /// Runs a tool and collects exit code, stdout and stderr; both streams are read concurrently
    /// while waiting so a full pipe cannot block the child process.
    /// </summary>
    private static async Task<(int Exit, string Stdout, string Stderr)> RunProcessAsync(string fileName, string arguments, string password, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        if (!string.IsNullOrEmpty(password))
        {
            // MySQL client tools read the password from MYSQL_PWD, which keeps it off the visible
            // command line.
            psi.Environment["MYSQL_PWD"] = password;
        }

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Impossibile avviare " + fileName);
        // Cancelling the token kills the whole process tree, so a hung client does not keep
        // running.
        await using var reg = ct.Register(() =>
        {
            try
            {
                if (!proc.HasExited) proc.Kill(entireProcessTree: true);
            }
            catch
            {
                // Il processo è già morto.
            }
        });

        var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        // On cancellation this throws OperationCanceledException and the partial output is
        // discarded.
        await proc.WaitForExitAsync(ct);
        var exitCode = proc.ExitCode;
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        return (exitCode, stdout, stderr);
    }

    /// <summary>
    /// Avvia il processo, copia il suo stdout in <paramref name="destination"/>
    /// a blocchi e restituisce il codice d'uscita con stderr. È il cuore del
    /// zero-temp-file: mysqldump in → zip out, senza passaggi su disco.
    /// </summary>
    private static async Task<(int Exit, string Stderr)> RunProcessToStreamAsync(string fileName, string arguments, string password, Stream destination, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        if (!string.IsNullOrEmpty(password))
        {
            psi.Environment["MYSQL_PWD"] = password;
        }

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Impossibile avviare " + fileName);
        using var reg = ct.Register(() =>
        {
            try
            {
                if (!proc.HasExited) proc.Kill(entireProcessTree: true);
            }
            catch
            {
                // Il processo è già morto.
            }
        });

        // stderr is drained from the start, so a chatty process cannot stall on a full stderr pipe
        // while stdout is being copied.
        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        try
        {
            await proc.StandardOutput.BaseStream.CopyToAsync(destination, 1024 * 1024, ct);
            await proc.WaitForExitAsync(ct);
            var exitCode = proc.ExitCode;
            var stderr = await stderrTask;
            return (exitCode, stderr);
        }
        catch
        {
            // On any failure, including a write error in the destination, the process is killed
            // and awaited before rethrowing so no dump keeps running in the background.
            try
            {
                if (!proc.HasExited) proc.Kill(entireProcessTree: true);
            }
            catch
            {
                // Il processo è già morto.
            }
            try { await proc.WaitForExitAsync(CancellationToken.None); } catch { }
            throw;
        }
    }

    private static string Quote(string value)
    {
        // Values with no space or double quote pass unchanged; otherwise they are wrapped in
        // quotes with inner quotes backslash-escaped, e.g. my db becomes "my db".
        if (!value.Contains(' ') && !value.Contains('"'))
        {
            return value;
        }
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    private static string SanitizeFileName(string name)
    {
        // Each character invalid in a file name on this platform becomes '_', e.g. "a/b" becomes
        // "a_b".
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }
        return name;
    }

    /// <summary>
    /// Remove abandoned work directories from an interrupted run. They
    /// contain only the partial ZIP being prepared, and leaving them
    /// around can accumulate over repeated crashes/restarts.
    /// </summary>
    private void CleanupTemporaryDumpDirectories(string outputDir)
    {
        if (!Directory.Exists(outputDir)) return;
        IEnumerable<string> stale;
        try
        {
            // Only top-level folders starting with .tmp_ are matched, which is the prefix
            // BackupAsync gives its work folders; a listing error is logged and cleanup is
            // skipped.
            stale = Directory.EnumerateDirectories(outputDir, ".tmp_*", SearchOption.TopDirectoryOnly).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Impossibile elencare i dump temporanei MySQL: {Dir}", outputDir);
            return;
        }
        foreach (var dir in stale)
        {
            try
            {
                // Each folder is deleted separately, so one locked folder does not stop the others
                // from being removed.
                Directory.Delete(dir, recursive: true);
                _logger.LogInformation("Dump temporaneo MySQL eliminato: {Dir}", dir);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Impossibile eliminare il dump temporaneo MySQL: {Dir}", dir);
            }
        }
    }
}
