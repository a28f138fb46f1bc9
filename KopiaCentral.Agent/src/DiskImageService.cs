/*
 * Creates one VHDX disk image per volume, on a schedule or on request, and allows one run at a
 * time. A shared cancellation source and a set of progress fields, all guarded by one lock,
 * enforce this. A run loads or starts a persisted active-run record and skips volumes that are
 * missing or do not fit the free space left. It then runs the imaging tool for each volume into a
 * .partial file, which is moved into place or copied to a network share with robocopy. The record
 * is saved after each volume, so a run stopped by a shutdown resumes with the same timestamped
 * names and skips files already finished. A finished run prunes old generations, updates the
 * persisted state and run history, and queues its images for cloud upload.
 */
using System.Diagnostics;
using System.Globalization;
using KopiaCentral.Contracts;
using Microsoft.Extensions.Options;

namespace KopiaCentral.Agent;

/// <summary>
/// Immagini disco: one VHDX per volume written by the imaging tool (ImageToolPath, or
/// volume-image on PATH) into the output folder, named disk_{letter}_{yyyyMMdd}_{HHmmss}.vhdx.
/// Volumes that do not fit in the free space are skipped; KeepCount generations are kept per
/// volume; a run stopped by a shutdown resumes at the next start from its checkpoint. A UNC
/// destination is reached with the stored SMB credentials, and images are staged locally and
/// copied with robocopy at the configured speed limit.
/// </summary>
public sealed class DiskImageService(
    DiskImageConfigStore configStore,
    DiskImageSmbCredentialStore smbCredentials,
    DiskImageRunHistoryStore runHistory,
    DiskImageActiveRunStore activeRun,
    KopiaRepoLocator repoLocator,
    AgentStateStore stateStore,
    DiskUsageProbe diskUsage,
    CloudArchiveUploadService cloudArchive,
    IOptions<DiskImageOptions> appSettings,
    ILogger<DiskImageService> logger)
{
    private const string PanelLabel = "Immagine disco";
    /// <summary>
    /// Binary gigabyte (1,073,741,824 bytes). Every GB figure here, for free space, needed space
    /// and image sizes, is divided by it.
    /// </summary>
    private const long Gb = 1024L * 1024 * 1024;

    /// <summary>
    /// Guards every mutable field below. GetStatus, TryCancel and SetProgress read or write these
    /// fields from other threads while CreateAsync runs.
    /// </summary>
    private readonly object _runGate = new();
    /// <summary>
    /// Set from the moment a run claims the slot until its finally block, and it stays set even
    /// after cancellation. CreateAsync refuses a new run while it is set.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Tells a user cancellation apart from a shutdown. The active-run record is kept for a resume
    /// only when this flag is false at cancellation.
    /// </summary>
    private bool _cancelRequestedByUser;
    private string? _progressText;
    private int? _progressPercent;
    private DateTimeOffset? _progressUpdatedUtc;
    private DateTimeOffset? _runStartedUtc;

    public bool IsRunning
    {
        get
        {
            // A run whose cancellation was requested already reads as not running. _runCts stays
            // set until CreateAsync unwinds, so a new run is still refused during that window.
            lock (_runGate) return _runCts is { IsCancellationRequested: false };
        }
    }

    /// <summary>Volume letter of an image file ("disk_c_..." gives "C"); other names give the file name.</summary>
    public static string ImageVolumeKey(string imageFile)
    {
        var name = Path.GetFileName(imageFile);
        var match = FullHashDetectionRegexes.DiskImagePathDriveUnit().Match(name);
        // Group 1 of the pattern gives the letter, so images named disk_d_ and disk_D_ share the
        // key "D" in PruneOldImages. A name the pattern rejects is its own key and forms a group
        // of one.
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : name;
    }

    public DiskImageStatusDto GetStatus()
    {
        var opt = configStore.GetEffective();
        var state = stateStore.Load();
        string? outDir = null;
        string? error = null;
        try
        {
            outDir = repoLocator.ResolveOutputDirectory(opt);
        }
        catch (Exception ex)
        {
            // A destination that cannot be resolved does not fail the status call. Its message
            // goes to Error and OutputDirectory stays null.
            error = ex.Message;
        }

        var runs = runHistory.List();
        var lastAttempt = LastAttemptUtc(state, runs);
        // ExistingImages stays null when no destination was resolved or it is a UNC path, so files
        // are listed only from a local folder. NextImageUtc is computed only while imaging is
        // enabled.
        var status = new DiskImageStatusDto
        {
            Enabled = opt.Enabled,
            Running = IsRunning,
            Error = error,
            KopiaRepoRoot = repoLocator.ResolveRepoRoot(),
            OutputDirectory = outDir,
            RelativeSubfolder = opt.RelativeSubfolder,
            OutputDirectoryOverride = opt.OutputDirectoryOverride,
            SmbUserName = opt.SmbUserName,
            SmbCredentialConfigured = smbCredentials.IsConfigured(opt.SmbUserName),
            Volumes = opt.Volumes.ToList(),
            ScheduleTime = opt.ScheduleTime,
            ScheduleEveryDays = opt.ScheduleEveryDays,
            KeepCount = opt.KeepCount,
            RobocopyLimitMbps = opt.RobocopyLimitMbps,
            LastImageUtc = state?.LastDiskImageUtc,
            LastAttemptUtc = lastAttempt,
            NextImageUtc = opt.Enabled
                ? ScheduledRun.NextUtc(opt.ScheduleTime, opt.ScheduleEveryDays, state?.LastDiskImageUtc, lastAttempt, DateTimeOffset.UtcNow)
                : null,
            LastImagePath = state?.LastDiskImagePath,
            LastImageSizeBytes = state?.LastDiskImageSizeBytes,
            ExistingImages = outDir is null || outDir.StartsWith(@"\\", StringComparison.Ordinal) ? null : ListImages(outDir, runs),
            RecentRuns = runs,
            ConfigurableFromHub = true,
        };
        // Progress fields are copied under the same lock SetProgress uses, and only when the
        // status says running. An idle or cancelling run therefore shows no stale progress.
        lock (_runGate)
        {
            if (status.Running)
            {
                status.ProgressText = _progressText;
                status.ProgressPercent = _progressPercent;
                status.ProgressUpdatedUtc = _progressUpdatedUtc;
                status.RunStartedUtc = _runStartedUtc;
            }
        }
        return status;
    }

    public DiskImageOptions Configure(DiskImageConfigurePayload payload)
    {
        var saved = configStore.Save(payload);
        // The credential is stored only when both user and password are given. Saving the form
        // with an empty password keeps the stored credential unchanged.
        if (!string.IsNullOrWhiteSpace(payload.SmbUserName) && !string.IsNullOrEmpty(payload.SmbPassword))
            smbCredentials.Save(payload.SmbUserName, payload.SmbPassword);
        logger.LogInformation(
            "Config immagini disco aggiornata da Hub: Enabled={Enabled} Volumi={Volumes} Schedule={Schedule} ogni {Days}g Keep={Keep} Out={Out}",
            saved.Enabled, string.Join(',', saved.Volumes), saved.ScheduleTime, saved.ScheduleEveryDays, saved.KeepCount,
            saved.OutputDirectoryOverride ?? saved.RelativeSubfolder);
        return saved;
    }

    public string TestSmbCredentials(string? userName, string? password)
    {
        var opt = configStore.GetEffective();
        var dest = repoLocator.ResolveOutputDirectory(opt);
        if (!dest.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidOperationException($"La destinazione {dest} non è una cartella di rete: nessuna credenziale da verificare.");
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
            throw new InvalidOperationException("Inserisci utente e password NAS/SMB.");

        // forceCredentials makes the connection use the typed credentials rather than stored ones.
        // The connection is disposed when the method returns or throws.
        using var connection = DiskImageSmbConnection.ConnectIfNeeded(
            dest, new DiskImageSmbCredential(userName.Trim(), password), PanelLabel, forceCredentials: true);
        Directory.CreateDirectory(dest);
        // Reading a single entry shows whether the share can be listed with these credentials. Any
        // access error propagates to the caller as the test failure.
        _ = Directory.EnumerateFileSystemEntries(dest).Take(1).ToList();
        return "Accesso NAS/SMB riuscito: " + dest;
    }

    public DiskImageEstimateDto Estimate()
    {
        var opt = configStore.GetEffective();
        var dest = repoLocator.ResolveOutputDirectory(opt);
        return new DiskImageEstimateDto
        {
            Destination = dest,
            FreeGb = FreeBytes(dest) / Gb,
            MeasuredUtc = DateTimeOffset.UtcNow,
            Volumes = opt.Volumes.Select(v =>
            {
                var used = VolumeUsedBytes(v);
                // A missing volume reports 0 GB with Missing set. Otherwise the used bytes round
                // up, so 150.2 GB in use gives NeededGb 151.
                return new DiskImageVolumeEstimateDto { Volume = v, NeededGb = used is null ? 0 : CeilGb(used.Value), Missing = used is null };
            }).ToList(),
        };
    }

    public bool TryCancel(out string message)
    {
        lock (_runGate)
        {
            if (_runCts is null)
            {
                message = "Nessuna immagine disco in corso.";
                return false;
            }
            // The flag is set before Cancel so that the run's catch filter sees it. The run then
            // records a user cancellation instead of a shutdown suspension.
            _cancelRequestedByUser = true;
            _runCts.Cancel();
            message = "Cancellazione immagine disco richiesta.";
            return true;
        }
    }

    /// <summary>Deletes an image of the output folder; returns its full path.</summary>
    public string DeleteImage(string path)
    {
        var opt = configStore.GetEffective();
        // Both sides are turned into full paths, and the file's parent folder must equal the
        // output folder exactly. A name that climbs out with .. or points into a subfolder is
        // refused, and so is any file name the image pattern rejects.
        var dest = Path.GetFullPath(repoLocator.ResolveOutputDirectory(opt));
        var full = Path.GetFullPath(Path.IsPathFullyQualified(path) ? path : Path.Combine(dest, path));
        if (!string.Equals(Path.GetDirectoryName(full), dest.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            || !FullHashDetectionRegexes.DiskImageBackupNamePayload().IsMatch(Path.GetFileName(full)))
            throw new InvalidOperationException($"«{path}» non è un'immagine disco della cartella {dest}.");
        // Deletion is refused while IsRunning is true. A run whose cancellation was already
        // requested no longer counts as running here.
        if (IsRunning)
            throw new InvalidOperationException("Immagine disco in corso: riprova al termine.");
        if (!File.Exists(full))
            throw new FileNotFoundException($"Immagine non trovata: {full}", full);
        File.Delete(full);
        logger.LogInformation("Immagine disco eliminata: {Path}", full);
        return full;
    }

    /// <summary>
    /// Called by the agent's loop: runs when enabled and the schedule is due, or at once to resume
    /// a run that a shutdown interrupted.
    /// </summary>
    public async Task TryRunScheduledAsync(CancellationToken ct = default)
    {
        var opt = configStore.GetEffective();
        // The IsRunning check is only a fast exit. CreateAsync still claims the slot under the
        // lock and throws if another run holds it, and the generic catch below logs that.
        if (!opt.Enabled || IsRunning)
            return;
        var pending = activeRun.Load();
        var state = stateStore.Load();
        // A saved active run bypasses the schedule check, so an interrupted image resumes at the
        // first call while imaging is enabled, whatever the time.
        if (pending is null &&
            !ScheduledRun.IsDue(opt.ScheduleTime, opt.ScheduleEveryDays, state?.LastDiskImageUtc, LastAttemptUtc(state, runHistory.List()), DateTimeOffset.UtcNow))
            return;

        try
        {
            // A resumed run keeps the trigger it started with. Passing null volumes lets
            // CreateAsync use the resumed or configured list.
            await CreateAsync(null, pending?.Trigger ?? "scheduled", ct);
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("Immagine disco schedulata cancellata o sospesa");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Immagine disco schedulata fallita");
        }
    }

    public async Task<DiskImageCreateResult> CreateAsync(IReadOnlyList<string>? volumes, string trigger, CancellationToken ct)
    {
        CancellationTokenSource linked;
        lock (_runGate)
        {
            // The slot is claimed and the linked source created inside one lock, so two concurrent
            // callers cannot both start. The linked source lets both the caller's token and
            // TryCancel stop the run.
            if (_runCts is not null)
                throw new InvalidOperationException("Immagine disco già in corso.");
            linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _runCts = linked;
            _cancelRequestedByUser = false;
        }

        DiskImageOptions opt;
        DiskImageActiveRun active;
        DiskImageRunLogDto run;
        AgentPersistedState state;
        try
        {
            opt = configStore.GetEffective();
            var pending = activeRun.Load();
            // When a pending record exists, its volumes, trigger and start time are used and the
            // volumes argument is ignored. Otherwise the requested list is used, or the configured
            // one when it is null or empty. The list is then normalized, volumes that normalize to
            // null are dropped, and duplicates are removed ignoring case.
            active = pending ?? new DiskImageActiveRun
            {
                Trigger = trigger,
                StartedUtc = DateTimeOffset.UtcNow,
                Volumes = (volumes is { Count: > 0 } ? volumes : opt.Volumes).Select(DiskImageConfigStore.NormalizeVolume).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            };
            // ResumeCount counts how many times an interrupted run was picked up again; the record
            // is saved with it before imaging.
            if (pending is not null)
                active.ResumeCount++;
            run = new DiskImageRunLogDto { StartedUtc = active.StartedUtc, Trigger = active.Trigger, ResumeCount = active.ResumeCount, Volumes = active.Volumes.ToList() };
            lock (_runGate)
                _runStartedUtc = run.StartedUtc;
            // The attempt time is persisted before any imaging, so a run that fails still moves
            // the next scheduled attempt later through LastAttemptUtc.
            state = stateStore.Load() ?? new AgentPersistedState();
            state.LastDiskImageAttemptUtc = DateTimeOffset.UtcNow;
            stateStore.Save(state);
        }
        catch
        {
            // Nothing has run yet: the run slot is freed, so a later image is not refused.
            lock (_runGate)
            {
                _runCts = null;
                _runStartedUtc = null;
            }
            linked.Dispose();
            throw;
        }

        try
        {
            // Removes any .partial file an interrupted run left named in the cleanup file, before
            // new work starts.
            DeleteLeftovers();
            var dest = repoLocator.ResolveOutputDirectory(opt);
            var unc = dest.StartsWith(@"\\", StringComparison.Ordinal);
            // The SMB connection stays open through the copies and the pruning below, until the
            // method exits.
            using var smb = DiskImageSmbConnection.ConnectIfNeeded(dest, smbCredentials.TryLoad(opt.SmbUserName), PanelLabel);
            Directory.CreateDirectory(dest);
            // For a UNC destination the tool writes to a local temp folder and robocopy transfers
            // the result. For a local destination it writes beside the final file.
            var staging = unc ? Path.Combine(Path.GetTempPath(), "KopiaCentralDiskImages") : dest;
            Directory.CreateDirectory(staging);
            var tool = ResolveTool();
            // The stamp comes from the run's start time, not the current time. A resumed run
            // therefore computes the same file names and can recognize volumes it already
            // finished.
            var stamp = KcTime.ToLocal(active.StartedUtc).ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            activeRun.Save(active);

            // Volumes that are missing or do not fit in the free space are skipped.
            var free = FreeBytes(dest);
            var todo = new List<string>();
            // The skipped list is rebuilt on each attempt, because free space may differ after a
            // resume.
            active.SkippedVolumes.Clear();
            foreach (var volume in active.Volumes)
            {
                var file = Path.Combine(dest, $"disk_{volume[0]}_{stamp}.vhdx");
                // A volume counts as done only if its target was recorded as complete and still
                // exists. A recorded file that has since disappeared is imaged again.
                if (active.CompletedFiles.Contains(file, StringComparer.OrdinalIgnoreCase) && File.Exists(file))
                    continue;
                var used = VolumeUsedBytes(volume);
                // The volume's used bytes are taken as the space its image needs. A volume that
                // cannot be measured counts as missing.
                if (used is null || used.Value > free)
                {
                    active.SkippedVolumes.Add(new DiskImageSkippedVolume { Volume = volume, NeededGb = used is null ? 0 : CeilGb(used.Value), Missing = used is null });
                    continue;
                }
                // Free space is spent volume by volume in list order. For example, with 500 GB
                // free, C using 200 GB is kept and leaves 300 GB, so D using 350 GB is skipped.
                free -= used.Value;
                todo.Add(volume);
            }
            activeRun.Save(active);
            // The run fails only when nothing was imaged in this attempt or an earlier one. A
            // resume whose volumes are all finished goes straight to pruning and completion.
            if (todo.Count == 0 && active.CompletedFiles.Count == 0)
                throw new InvalidOperationException("Nessun volume da immagazzinare. " + DescribeSkipped(active.SkippedVolumes));

            for (var i = 0; i < todo.Count; i++)
            {
                // Cancellation is checked between volumes. Within a volume, the token stops the
                // tool or the copy.
                linked.Token.ThrowIfCancellationRequested();
                var volume = todo[i];
                var name = $"disk_{volume[0]}_{stamp}.vhdx";
                var target = Path.Combine(dest, name);
                var work = Path.Combine(staging, name + ".partial");
                // The percentage spreads over the volumes of this attempt. With three to do it
                // reports 0, 33 and 66 before each volume, then 98 for pruning.
                SetProgress(100 * i / todo.Count, $"Immagine volume {volume} ({i + 1}/{todo.Count}) → {target}");
                // The work path is written before the tool starts. If the agent stops mid-image,
                // DeleteLeftovers removes the .partial file at the next run or on a failure.
                File.WriteAllText(activeRun.CleanupFilePath, work);
                await RunToolAsync(tool, volume, work, linked.Token);
                if (unc)
                {
                    // robocopy copies the .partial file into the destination and renames it there
                    // to the final name. The local staging copy is then deleted.
                    await CopyWithRobocopyAsync(work, dest, name, opt.RobocopyLimitMbps, linked.Token);
                    File.Delete(work);
                }
                else
                {
                    // A local image is renamed in place, replacing any file of the same name.
                    File.Move(work, target, overwrite: true);
                }
                // The cleanup marker is removed only once the image is in place. The record is
                // then saved, so a later resume skips this volume.
                File.Delete(activeRun.CleanupFilePath);
                active.CompletedFiles.Add(target);
                active.ImageFiles.Add(target);
                activeRun.Save(active);
                logger.LogInformation("Immagine volume {Volume} → {File}", volume, target);
            }

            SetProgress(98, "Pulizia immagini vecchie…");
            // Pruning covers every disk image in the destination, grouped by volume, not only the
            // files of this run.
            PruneOldImages(dest, opt.KeepCount);
            // Only recorded files that still exist are reported and summed.
            var images = active.CompletedFiles.Where(File.Exists).ToList();
            var totalSize = images.Sum(f => new FileInfo(f).Length);

            // State is loaded again so the save starts from what is stored now, not from the copy
            // read at the start of the run.
            state = stateStore.Load() ?? new AgentPersistedState();
            state.LastDiskImageUtc = DateTimeOffset.UtcNow;
            // The last completed file in record order becomes LastDiskImagePath, or null when none
            // exists.
            state.LastDiskImagePath = images.LastOrDefault();
            state.LastDiskImageSizeBytes = totalSize;
            stateStore.Save(state);

            var skipped = active.SkippedVolumes.Select(s => s.Volume).ToList();
            run.Success = true;
            // A run with skipped volumes still counts as a success, but it is marked Partial and
            // lists the skipped volumes in ErrorDetail.
            run.Partial = skipped.Count > 0;
            run.FinishedUtc = DateTimeOffset.UtcNow;
            run.ImageFiles = images;
            run.TotalSizeBytes = totalSize;
            run.Message = $"{images.Count} VHDX ({totalSize / (double)Gb:0.##} GB)" + (run.Partial ? " — parziale" : "");
            run.ErrorDetail = skipped.Count > 0 ? DescribeSkipped(active.SkippedVolumes) : null;
            runHistory.Add(run);
            // The active record is cleared only after the history entry is written, and the images
            // are queued for cloud upload last.
            activeRun.Clear();
            cloudArchive.QueueDiskImageUpload(images);

            return new DiskImageCreateResult
            {
                OutputDirectory = dest,
                TotalSizeBytes = totalSize,
                ImageFiles = images,
                Volumes = active.Volumes.Except(skipped, StringComparer.OrdinalIgnoreCase).ToList(),
                SkippedVolumes = skipped,
                Detail = run.ErrorDetail,
            };
        }
        catch (OperationCanceledException) when (!_cancelRequestedByUser)
        {
            // A cancellation the user did not request means the agent is stopping. The active-run
            // record and the cleanup file are kept, so a later TryRunScheduledAsync call picks the
            // run up again.
            logger.LogWarning("Immagine disco sospesa dall'arresto dell'Agent: riprenderà al prossimo avvio");
            throw;
        }
        catch (Exception ex)
        {
            // A user cancellation or a failure ends the run for good. History records the outcome
            // with the files finished so far, the record is cleared and the partial image is
            // deleted.
            var cancelled = ex is OperationCanceledException;
            run.Cancelled = cancelled;
            run.FinishedUtc = DateTimeOffset.UtcNow;
            run.Message = cancelled ? "Immagine disco cancellata" : "Immagine disco fallita";
            run.ErrorDetail = cancelled ? "Annullato con «Cancella»." : ex.Message;
            run.ImageFiles = active.CompletedFiles.ToList();
            runHistory.Add(run);
            activeRun.Clear();
            DeleteLeftovers();
            throw;
        }
        finally
        {
            // The slot and the progress fields are released whatever the outcome, so the next call
            // can start a run.
            lock (_runGate)
            {
                _runCts = null;
                _cancelRequestedByUser = false;
                _progressText = null;
                _progressPercent = null;
                _progressUpdatedUtc = null;
                _runStartedUtc = null;
            }
            linked.Dispose();
        }
    }

    private void SetProgress(int percent, string text)
    {
        lock (_runGate)
        {
            _progressPercent = Math.Clamp(percent, 0, 100);
            _progressText = text;
            _progressUpdatedUtc = DateTimeOffset.UtcNow;
        }
    }

    private string ResolveTool()
    {
        // A configured path is used only when the file exists. Otherwise PATH is searched with and
        // without the .exe suffix, and finding neither throws an error naming the setting to set.
        var configured = appSettings.Value.ImageToolPath;
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
            return configured;
        return MySqlBackupService.FindOnPath("volume-image.exe") ?? MySqlBackupService.FindOnPath("volume-image")
            ?? throw new InvalidOperationException("Strumento immagine disco non trovato (volume-image). Imposta DiskImage:ImageToolPath.");
    }

    private static async Task RunToolAsync(string tool, string volume, string target, CancellationToken ct)
    {
        // Both outputs are redirected and read concurrently so the tool cannot block on a full
        // pipe. Only stderr is kept, for the error message.
        var psi = new ProcessStartInfo(tool) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        // The tool receives two arguments, the volume and the output path, each passed through
        // ArgumentList.
        psi.ArgumentList.Add(volume);
        psi.ArgumentList.Add(target);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Avvio strumento immagine disco fallito.");
        var stderr = process.StandardError.ReadToEndAsync(ct);
        _ = process.StandardOutput.ReadToEndAsync(ct);
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the tool process is asked to stop before the exception propagates.
            ProcessStop.TryStop(process);
            throw;
        }
        // A non-zero exit code fails the volume, with the tool's trimmed stderr in the message.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Immagine del volume {volume} fallita ({process.ExitCode}): {(await stderr).Trim()}");
    }

    /// <summary>robocopy /IPG spaces 64 KB blocks so the copy stays under the MB/s limit (0 = none).</summary>
    private static async Task CopyWithRobocopyAsync(string source, string destDir, string name, int limitMbps, CancellationToken ct)
    {
        var psi = new ProcessStartInfo("robocopy") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        // The source folder, destination folder and file name are separate robocopy arguments. /J
        // copies with unbuffered I/O, /R:2 and /W:5 retry twice five seconds apart, and /NP omits
        // progress output.
        foreach (var a in new[] { Path.GetDirectoryName(source)!, destDir, Path.GetFileName(source), "/J", "/R:2", "/W:5", "/NP" })
            psi.ArgumentList.Add(a);
        // /IPG is a gap in milliseconds between blocks. At 10 MB/s, 64000 / 10240 = 6.25 truncates
        // to 6; at 100 MB/s, 0.625 truncates to 0 and is raised to the minimum of 1.
        if (limitMbps > 0)
            psi.ArgumentList.Add("/IPG:" + Math.Max(1, (int)(64_000.0 / (limitMbps * 1024))));
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Avvio robocopy fallito.");
        // stdout is drained so robocopy cannot block writing its log; the text is discarded.
        _ = process.StandardOutput.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        // robocopy exit codes of 8 and above are failures.
        if (process.ExitCode >= 8)
            throw new InvalidOperationException($"robocopy verso {destDir} fallito ({process.ExitCode}).");
        // robocopy keeps the source file name, so the copied .partial file is renamed to the final
        // name in the destination.
        File.Move(Path.Combine(destDir, Path.GetFileName(source)), Path.Combine(destDir, name), overwrite: true);
    }

    /// <summary>Keeps the newest <paramref name="keepCount"/> images of each volume.</summary>
    private void PruneOldImages(string dest, int keepCount)
    {
        // Besides the disk_*.vhdx filter, a file must also match the image name pattern to be
        // considered.
        var images = Directory.EnumerateFiles(dest, "disk_*.vhdx")
            .Where(f => FullHashDetectionRegexes.DiskImageBackupNamePayload().IsMatch(Path.GetFileName(f)));
        foreach (var group in images.GroupBy(ImageVolumeKey, StringComparer.OrdinalIgnoreCase))
        {
            // The timestamp in the name sorts lexically in time order, so descending name order
            // puts the newest first. Math.Max keeps at least one image per volume even when
            // KeepCount is 0. For example, KeepCount 2 with three C images deletes the oldest one.
            foreach (var old in group.OrderByDescending(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).Skip(Math.Max(1, keepCount)))
            {
                try
                {
                    File.Delete(old);
                    logger.LogInformation("Immagine disco vecchia eliminata: {File}", old);
                }
                catch (Exception ex)
                {
                    // A file that cannot be deleted is logged and skipped, so the rest of the
                    // pruning continues.
                    logger.LogWarning(ex, "Impossibile eliminare immagine vecchia {File}", old);
                }
            }
        }
    }

    private void DeleteLeftovers()
    {
        try
        {
            // The cleanup file holds the path of the .partial image being written. An empty path
            // or a file already gone just removes the marker, and any error is logged without
            // failing the caller.
            if (!File.Exists(activeRun.CleanupFilePath))
                return;
            var leftover = File.ReadAllText(activeRun.CleanupFilePath).Trim();
            if (leftover.Length > 0 && File.Exists(leftover))
                File.Delete(leftover);
            File.Delete(activeRun.CleanupFilePath);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Pulizia immagine parziale fallita");
        }
    }

    private static List<DiskImageFileDto> ListImages(string dest, List<DiskImageRunLogDto> runs)
    {
        // A missing folder gives an empty list instead of throwing.
        if (!Directory.Exists(dest))
            return [];
        return Directory.EnumerateFiles(dest, "disk_*.vhdx")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Select(f =>
            {
                // Each file is linked to the first history run that lists its full path. A file
                // from no recorded run shows no outcome and RunCancelled false.
                var run = runs.FirstOrDefault(r => r.ImageFiles.Contains(f.FullName, StringComparer.OrdinalIgnoreCase));
                return new DiskImageFileDto
                {
                    Path = f.FullName,
                    SizeBytes = f.Length,
                    CreatedUtc = f.CreationTimeUtc,
                    RunSuccess = run?.Success,
                    RunCancelled = run?.Cancelled ?? false,
                    RunMessage = run?.Message,
                    RunErrorDetail = run?.ErrorDetail,
                };
            })
            .ToList();
    }

    /// <summary>Bytes in use on the volume; null when it does not exist.</summary>
    private long? VolumeUsedBytes(string volume)
    {
        var root = Path.GetFullPath(DiskImageConfigStore.NormalizeVolume(volume) + Path.DirectorySeparatorChar);
        // A volume whose root folder does not exist gives null, which callers treat as missing.
        if (!Directory.Exists(root))
            return null;
        if (OperatingSystem.IsWindows())
        {
            var drive = new DriveInfo(root);
            // On Windows the used space is the drive's total size minus its free space, and a
            // drive that is not ready counts as missing. On other systems the files under the root
            // are measured.
            return drive.IsReady ? drive.TotalSize - drive.TotalFreeSpace : null;
        }
        return diskUsage.MeasureFolderBytes(root);
    }

    private static long FreeBytes(string dest)
    {
        try
        {
            // Returns the free space on the drive root of the destination. An empty root or any
            // error gives 0, and then every volume with data is skipped for lack of space.
            var root = Path.GetPathRoot(Path.GetFullPath(dest));
            return string.IsNullOrEmpty(root) ? 0 : new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Rounds up to whole GB: 1 byte gives 1, exactly 2 GB gives 2, and 2 GB plus 1 byte gives 3.
    /// </summary>
    private static long CeilGb(long bytes) => (bytes + Gb - 1) / Gb;

    private static string DescribeSkipped(IEnumerable<DiskImageSkippedVolume> skipped) =>
        "Volumi saltati: " + string.Join(", ", skipped.Select(s => s.Missing
            ? $"{s.Volume} (non trovato)"
            : $"{s.Volume} (servono {s.NeededGb} GB, spazio insufficiente)"));

    /// <summary>
    /// The later of the persisted attempt time and the newest run start in history. With no runs,
    /// only the persisted time counts.
    /// </summary>
    private static DateTimeOffset? LastAttemptUtc(AgentPersistedState? state, List<DiskImageRunLogDto> runs) =>
        ScheduledRun.Latest(state?.LastDiskImageAttemptUtc, runs.Count > 0 ? runs.Max(r => r.StartedUtc) : null);
}
