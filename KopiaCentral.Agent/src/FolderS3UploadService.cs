/*
 * Uploads whole folders to S3 as zip bundles, under a key derived from each path. Folders on a
 * share are reached with stored SMB credentials. A single-slot semaphore allows one run at a time,
 * whether it is started by a caller or by TryRunScheduledAsync, and its count doubles as the
 * running flag. During a run, progress text, the last error and per-folder results are kept for
 * GetStatus. RunAsync records the attempt time first. Its finally block records the success time
 * when the run qualifies, adds the history entry and releases the semaphore.
 */
using System.Collections.Generic;
using System.Linq;
using KopiaCentral.Contracts;
using Amazon.S3;
using Microsoft.Extensions.Logging;

namespace KopiaCentral.Agent;

/// <summary>Carica cartelle intere su S3 in zip da questo PC (mirror di folder backup).</summary>
public sealed class FolderS3UploadService
{
    private const string PanelLabel = "Cartelle S3";

    private readonly FolderS3ConfigStore _configStore;
    private readonly FolderS3RunHistoryStore _history;
    private readonly CloudArchiveConfigStore _cloudConfig;
    private readonly CloudArchiveUploadService _cloudArchive;
    private readonly DiskImageSmbCredentialStore _smbCredentialStore;
    private readonly ILogger<FolderS3UploadService> _logger;
    /// <summary>
    /// A count of 0 means a run is in progress. GetStatus and TryRunScheduledAsync read the count
    /// instead of a separate flag.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);
    /// <summary>
    /// Linked token source of the current run, null between runs. TryCancel cancels through it.
    /// </summary>
    private CancellationTokenSource? _cancel;
    private string? _progressText;
    private int? _progressPercent;
    private DateTimeOffset? _progressUtc;
    private DateTimeOffset? _runStartedUtc;
    /// <summary>
    /// Set by TryCancel before it cancels, so the cancellation handler can tell a user abort from
    /// the caller's own token being cancelled.
    /// </summary>
    private volatile bool _cancelRequestedByUser;
    /// <summary>
    /// Last failure text shown in status. Configure clears it, and so do a run without errors and a
    /// cancellation.
    /// </summary>
    private string? _error;

    public FolderS3UploadService(
        FolderS3ConfigStore configStore,
        FolderS3RunHistoryStore history,
        CloudArchiveConfigStore cloudConfig,
        CloudArchiveUploadService cloudArchive,
        DiskImageSmbCredentialStore smbCredentialStore,
        ILogger<FolderS3UploadService> logger)
    {
        _configStore = configStore;
        _history = history;
        _cloudConfig = cloudConfig;
        _cloudArchive = cloudArchive;
        _smbCredentialStore = smbCredentialStore;
        _logger = logger;
    }

    public FolderS3StatusDto GetStatus()
    {
        var opt = _configStore.GetEffective();
        var stats = opt.FolderStats;
        // One row per configured folder, in configured order. A folder with no stored result gets
        // null dates and zero counts.
        var folders = opt.Folders.Select(path =>
        {
            stats.TryGetValue(path, out var fs);
            return new FolderS3FolderDto
            {
                Path = path,
                LastUploadUtc = fs?.LastUploadUtc,
                LastError = fs?.LastError,
                LastFileCount = fs?.LastFileCount ?? 0,
                LastSizeBytes = fs?.LastSizeBytes ?? 0,
            };
        }).ToList();
        var totalBytes = folders.Sum(f => f.LastSizeBytes);

        // Running and RunStartedUtc come from the semaphore count, so the start time appears only
        // during a run. LastUploadSizeBytes is null when the folder sizes sum to 0.
        return new FolderS3StatusDto
        {
            Enabled = opt.Enabled,
            Running = _runGate.CurrentCount == 0,
            S3Ready = _cloudConfig.IsConfigured(),
            ProgressText = _progressText,
            ProgressPercent = _progressPercent,
            ProgressUpdatedUtc = _progressUtc,
            RunStartedUtc = _runGate.CurrentCount == 0 ? _runStartedUtc : null,
            Error = _error,
            ScheduleTime = opt.ScheduleTime,
            ScheduleEveryDays = opt.ScheduleEveryDays,
            LastUploadUtc = opt.EffectiveLastSuccessUtc,
            LastAttemptUtc = opt.EffectiveLastAttemptUtc,
            NextUploadUtc = NextUtc(opt),
            LastUploadSizeBytes = totalBytes > 0 ? totalBytes : null,
            Folders = folders,
            RecentRuns = _history.List(),
            SmbUserName = opt.SmbUserName,
            SmbCredentialConfigured = _smbCredentialStore.IsConfigured(opt.SmbUserName),
        };
    }

    public FolderS3Persisted Configure(FolderS3ConfigurePayload payload)
    {
        // Credentials are settled before the settings are saved, so a missing password throws and
        // leaves the stored settings unchanged.
        var userName = string.IsNullOrWhiteSpace(payload.SmbUserName) ? null : payload.SmbUserName.Trim();
        if (userName is null)
        {
            // A blank user name clears the credential store.
            _smbCredentialStore.Clear();
        }
        else if (!string.IsNullOrWhiteSpace(payload.SmbPassword))
        {
            // A new password is saved for this user. With no password, a user who already has
            // stored credentials keeps them.
            _smbCredentialStore.Save(userName, payload.SmbPassword);
        }
        else if (!_smbCredentialStore.IsConfigured(userName))
        {
            throw new InvalidOperationException("Inserisci la password NAS/SMB.");
        }

        var saved = _configStore.Save(payload);
        _error = null;
        _logger.LogInformation("Cartelle S3: Enabled={Enabled}, {Count} cartelle, schedule={Schedule} ogni {Days}g",
            saved.Enabled, saved.Folders.Count, saved.ScheduleTime ?? "manuale", saved.ScheduleEveryDays);
        return saved;
    }

    /// <summary>Verifica utente/password NAS senza caricare file. Serve una cartella UNC gia' configurata.</summary>
    public string TestSmbCredentials(string? userName, string? password)
    {
        var opt = _configStore.GetEffective();
        // Takes the first saved folder that starts with two backslashes. Without one, nothing can
        // be tested.
        var uncFolder = opt.Folders.FirstOrDefault(path => path.StartsWith(@"\\", StringComparison.Ordinal));
        if (string.IsNullOrWhiteSpace(uncFolder))
        {
            throw new InvalidOperationException("Nessuna cartella di rete salvata. Credenziali NON verificate.");
        }
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("Inserisci utente e password NAS/SMB.");
        }

        // The connection is disposed when the method returns.
        using var connection = DiskImageSmbConnection.ConnectIfNeeded(
            uncFolder,
            new DiskImageSmbCredential(userName.Trim(), password),
            PanelLabel,
            forceCredentials: true);
        if (!Directory.Exists(uncFolder))
        {
            throw new InvalidOperationException("Cartella NAS non trovata o non accessibile: " + uncFolder);
        }
        // Reads at most one entry, so a share that exists but refuses listing throws before
        // success is reported.
        _ = Directory.EnumerateFileSystemEntries(uncFolder).Take(1).ToList();
        return "Accesso NAS/SMB riuscito: " + uncFolder;
    }

    public bool TryCancel(out string message)
    {
        // Reads the field once, so a run that ends concurrently cannot null it between the check
        // and Cancel.
        var cts = _cancel;
        if (cts is null)
        {
            message = "Nessun upload cartelle S3 in corso.";
            return false;
        }

        // The flag is set first, so RunAsync's cancellation handler sees it when the token fires.
        _cancelRequestedByUser = true;
        try
        {
            cts.Cancel();
        }
        catch
        {
            /* race con dispose */
        }
        message = "Annullamento upload cartelle S3 richiesto.";
        return true;
    }

    public async Task TryRunScheduledAsync(CancellationToken ct = default)
    {
        var opt = _configStore.GetEffective();
        // Skips quietly when uploads are disabled, no folders are set or S3 is not configured.
        if (!opt.Enabled || opt.Folders.Count == 0 || !_cloudConfig.IsConfigured())
        {
            return;
        }

        var due = NextUtc(opt);
        // Nothing is due when the schedule yields no time or a time in the future.
        if (due is null || due > DateTimeOffset.UtcNow)
        {
            return;
        }
        // Skips while a run holds the semaphore, instead of letting RunAsync throw.
        if (_runGate.CurrentCount == 0)
        {
            return;
        }

        try
        {
            _logger.LogInformation("Avvio upload cartelle S3 schedulato ({Schedule}, ogni {Days}g, ultimo riuscito {Last})",
                opt.ScheduleTime, opt.ScheduleEveryDays, KcTime.Show(opt.EffectiveLastSuccessUtc));
            // An empty list makes RunAsync use the configured folders. Any exception here is only
            // logged.
            await RunAsync(Array.Empty<string>(), "schedule", ct);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Upload cartelle S3 schedulato annullato");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Upload cartelle S3 schedulato fallito");
        }
    }

    /// <summary>
    /// Passes the effective success and attempt times, with the current clock, to the shared
    /// schedule calculation.
    /// </summary>
    private static DateTimeOffset? NextUtc(FolderS3Persisted opt) =>
        ScheduledRun.NextUtc(
            opt.ScheduleTime,
            opt.ScheduleEveryDays,
            opt.EffectiveLastSuccessUtc,
            opt.EffectiveLastAttemptUtc,
            DateTimeOffset.UtcNow);

    public async Task<FolderS3RunLogDto> RunAsync(IReadOnlyList<string> folders, string trigger, CancellationToken ct)
    {
        // A zero timeout makes a second caller fail at once instead of waiting. This throw sits
        // outside the try, so finally never releases a slot that was not taken.
        if (!await _runGate.WaitAsync(0, ct))
        {
            throw new InvalidOperationException("Upload cartelle S3 già in corso.");
        }

        // Cancelled either by the caller's token or by TryCancel.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _cancel = linked;
        _cancelRequestedByUser = false;
        var runStarted = DateTimeOffset.UtcNow;
        var run = new FolderS3RunLogDto { StartedUtc = runStarted, Trigger = string.IsNullOrWhiteSpace(trigger) ? "manual" : trigger };
        // Recorded before any check, so failed runs, including one without S3 configured, still
        // update the last attempt time.
        _configStore.RememberAttempt(runStarted);
        _runStartedUtc = runStarted;
        var completed = false;
        try
        {
            if (!_cloudConfig.IsConfigured())
            {
                throw new InvalidOperationException("S3 non è configurato. Imposta bucket e chiavi nel menu S3 del pannello.");
            }

            var opt = _configStore.GetEffective();
            // Explicit folders replace the configured list only when non-empty. Either list is
            // normalized again.
            var targets = FolderS3ConfigStore.NormalizeFolders(folders is { Count: > 0 } ? folders : opt.Folders);
            if (targets.Count == 0)
            {
                throw new InvalidOperationException("Nessuna cartella da caricare. Aggiungile e salva la configurazione.");
            }

            run.Folders = targets;
            var uploaded = 0;
            var skipped = 0;
            var failedFiles = 0;
            long bytes = 0;
            var folderErrors = new List<string>();
            var okFolders = 0;

            SetProgress($"Preparazione {targets.Count} cartelle…", 0);

            for (var i = 0; i < targets.Count; i++)
            {
                linked.Token.ThrowIfCancellationRequested();
                var folder = targets[i];
                // Every character that is not a letter or digit becomes an underscore, e.g.
                // \\nas\share\docs gives folder-backup/__nas_share_docs.
                var baseKey = "folder-backup/" + Sanitize(folder);
                var label = $"{i + 1}/{targets.Count} {folder}";
                SetProgress("Upload " + label, Percent(i, targets.Count));
                try
                {
                    // Credentials are loaded again for each folder, and forced only when stored
                    // credentials exist.
                    var smb = _smbCredentialStore.TryLoad(opt.SmbUserName);
                    using var conn = DiskImageSmbConnection.ConnectIfNeeded(
                        folder,
                        smb,
                        PanelLabel,
                        forceCredentials: smb != null);
                    if (!Directory.Exists(folder))
                    {
                        throw new InvalidOperationException("Cartella non trovata: " + folder);
                    }
                    // The code treats the values as new files, already present files, failed files
                    // and bytes, then lists of failed and unread items. The fifth value is
                    // ignored.
                    var (u, s, f, b, _, failedItems, unreadItems) = await _cloudArchive.UploadDirectoryAsZipBundlesAsync(
                        folder,
                        baseKey,
                        (current, total, relative) =>
                        {
                            // Adds the folder's progress to the start of its slot. With 4 folders,
                            // the third starts at 50. At file 30 of 60 it adds Math.Round(30 * 25
                            // / 60) = 12, since 12.5 rounds to even, giving 62. The value stays
                            // capped at 99 until the run ends.
                            var before = Percent(i, targets.Count);
                            var within = total <= 0
                                ? 0
                                : (int)Math.Round(current * (100.0 / targets.Count) / Math.Max(1, total));
                            SetProgress(
                                $"Upload {label}: {current}/{total} · {relative}",
                                Math.Min(99, before + within));
                        },
                        linked.Token);
                    uploaded += u;
                    skipped += s;
                    failedFiles += f;
                    // Updated after each folder, so an exception or cancellation later on still
                    // leaves the count so far in the run record.
                    run.FailedFileCount = failedFiles;
                    bytes += b;
                    run.FailedFiles.AddRange(failedItems);
                    run.UnreadFiles.AddRange(unreadItems);
                    string? detail = null;
                    // A folder that finished with failed or unread files gets a detail. Because
                    // the detail is non-blank, RememberUpload also clears that folder's last
                    // upload time.
                    if (f > 0 || failedItems.Count > 0)
                    {
                        detail = failedItems.Count > 0 ? string.Join("; ", failedItems) : $"{f} file non caricati";
                    }
                    else if (unreadItems.Count > 0)
                    {
                        detail = $"{unreadItems.Count} file non letti dal PC: {unreadItems[0]}";
                    }
                    // New plus already present files make up the folder's file count.
                    _configStore.RememberUpload(folder, DateTimeOffset.UtcNow, u + s, b, detail);
                    okFolders++;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation aborts the whole run instead of counting as one folder's error.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other error is recorded against this folder, and the loop goes on to the
                    // next one.
                    var detail = AgentErrorFormatter.Format(ex, "Errore su " + folder);
                    folderErrors.Add(detail);
                    _logger.LogWarning(ex, "Upload cartella S3 fallito: {Folder}", folder);
                    _configStore.RememberUpload(folder, DateTimeOffset.UtcNow, 0, 0, detail);
                }
            }

            run.FileCount = uploaded + skipped;
            run.TotalSizeBytes = bytes;
            // If every folder failed, the run is a failure and returns here, so no success time is
            // recorded.
            if (okFolders == 0 && folderErrors.Count > 0)
            {
                run.Success = false;
                run.ErrorDetail = string.Join("; ", folderErrors);
                run.Message = run.ErrorDetail;
                _error = run.ErrorDetail;
                SetProgress(run.ErrorDetail, null);
                return run;
            }
            var parts = new List<string>
            {
                $"{okFolders}/{targets.Count} cartelle caricate",
            };
            if (uploaded > 0 || skipped > 0)
            {
                parts.Add($"{uploaded} nuovi, {skipped} già presenti");
            }
            if (failedFiles > 0)
            {
                parts.Add($"{failedFiles} file saltati per errore");
            }
            if (run.FailedFiles.Count > 0 && failedFiles == 0)
            {
                parts.Add($"{run.FailedFiles.Count} errori di lettura/accesso");
            }
            if (run.UnreadFiles.Count > 0)
            {
                parts.Add($"{run.UnreadFiles.Count} file non letti dal PC");
            }
            if (folderErrors.Count > 0)
            {
                parts.Add($"{folderErrors.Count} cartelle con errore");
            }
            // Unread files with nothing uploaded or skipped count as an error, not only as unread.
            var nothingRead = run.UnreadFiles.Count > 0 && uploaded + skipped == 0;
            var hasErrors = folderErrors.Count > 0 || failedFiles > 0 || run.FailedFiles.Count > 0 || nothingRead;
            // Unread files alone make the run unsuccessful without setting ErrorDetail or _error.
            run.Success = !hasErrors && run.UnreadFiles.Count == 0;
            run.Message = string.Join(" · ", parts);
            if (hasErrors)
            {
                // Picks the first case that applies: folder errors, the failed file count, the
                // failed item list, then the first unread item.
                run.ErrorDetail = folderErrors.Count > 0
                    ? string.Join("; ", folderErrors)
                    : failedFiles > 0
                        ? $"{failedFiles} file non caricati"
                        : run.FailedFiles.Count > 0
                            ? string.Join("; ", run.FailedFiles)
                            : "Nessun file caricato: il PC non ha letto niente. " + run.UnreadFiles[0];
                _error = run.Message;
            }
            else
            {
                _error = null;
            }
            SetProgress(run.Message, 100);
            // Separate from Success. A run with only file-level failures, or some unread files,
            // still records its finish as the last success.
            completed = folderErrors.Count == 0 && !nothingRead;
            return run;
        }
        catch (OperationCanceledException)
        {
            run.Cancelled = true;
            // The flag tells a user abort apart from the caller's token being cancelled. The run
            // still reaches history through finally.
            run.Message = _cancelRequestedByUser
                ? "Upload cartelle S3 annullato."
                : "Upload cartelle S3 interrotto (arresto dell'Agent o comunicazione persa).";
            _error = null;
            SetProgress(run.Message, null);
            throw;
        }
        catch (Exception ex)
        {
            // Other errors, such as S3 not configured or no folders, end in a failed record
            // returned to the caller, not an exception.
            run.Success = false;
            run.ErrorDetail = AgentErrorFormatter.Format(ex, "Upload cartelle S3 fallito");
            run.Message = run.ErrorDetail;
            _error = run.ErrorDetail;
            SetProgress(run.ErrorDetail, null);
            return run;
        }
        finally
        {
            // Runs for every outcome once the semaphore was taken, so each run reaches history.
            // The semaphore is released last, and status shows the run as running until cleanup
            // ends.
            run.FinishedUtc = DateTimeOffset.UtcNow;
            if (completed)
            {
                _configStore.RememberSuccess(run.FinishedUtc!.Value);
            }
            _history.Add(run);
            _cancel = null;
            _runStartedUtc = null;
            _runGate.Release();
        }
    }

    /// <summary>
    /// A null percent marks an end state without a figure, used for failures and cancellation.
    /// </summary>
    private void SetProgress(string? text, int? percent)
    {
        _progressText = text;
        _progressPercent = percent;
        _progressUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Start of a folder's slot, e.g. index 1 of 3 gives 33. Zero folders give 0.
    /// </summary>
    private static int Percent(int index, int total) => total <= 0 ? 0 : (int)Math.Round(index * 100.0 / total);

    /// <summary>
    /// Keeps the length, mapping each character that is not a letter or digit to an underscore.
    /// </summary>
    private static string Sanitize(string path) =>
        new(path.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
}
