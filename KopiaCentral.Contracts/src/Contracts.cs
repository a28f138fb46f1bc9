/*
 * Builds one day-by-day backup timeline and folds it back into a 28-day summary, alongside the
 * data shapes carried by enrollment and heartbeat payloads. DailyBackupEvents.Build merges three
 * inputs: Kopia's per-day history, each module's finished run logs, and each module's live running
 * flag. It turns them into BackupDayEventDto rows, splitting runs that cross local midnight.
 * DailyBackupHistoryEnricher.Apply calls Build, then clears the caller's history list and refills
 * it in place with one entry per day, each carrying the most severe outcome and the joined event
 * texts. Local days come from KcTime.LocalDay throughout, so the same UTC instant can land on
 * different days depending on that conversion.
 */
using System.Linq;

namespace KopiaCentral.Contracts;

// ---------------------------------------------------------------------------
// Attività giornaliera unificata: un'unica timeline per Kopia e per i moduli
// (MySQL, immagini disco, cartelle S3, copia S3), alimentata dallo storico
// giornaliero del modulo Kopia e dai log di esecuzione dei moduli.
// ---------------------------------------------------------------------------
public static class DailyBackupEvents
{
    /// <summary>
    /// Category labels for the timeline; the MySQL label is also reused by CloudArchiveLabel for
    /// uploads of the "mysql" category.
    /// </summary>
    public const string Kopia = "Kopia";
    public const string MySql = "MySQL";
    public const string DiskImage = "Immagini disco";
    public const string FolderS3 = "Cartelle S3";
    public const string CloudArchive = "Copia S3";
    /// <summary>
    /// States that override the plain OK/ERRORE text: interrupted open runs, MySQL runs flagged
    /// NotResumed, and folder S3 runs where only unread files failed.
    /// </summary>
    public const string NotFinishedState = "NON CONCLUSO";
    public const string NotResumedState = "NON RIPRESO";
    public const string UnreadFilesState = "PARZIALE";

    /// <summary>
    /// Adds Kopia days first, then each module's past runs followed by its open run. Nothing is
    /// sorted here; Apply orders a day's texts itself. A null module status adds nothing for that
    /// module.
    /// </summary>
    public static List<BackupDayEventDto> Build(
        IEnumerable<DailyBackupStatusDto> kopiaHistory,
        MySqlStatusDto? mysql,
        DiskImageStatusDto? disk,
        FolderS3StatusDto? folderS3,
        CloudArchiveStatusDto? cloudArchive,
        DateTimeOffset nowUtc,
        DateTimeOffset? offlineSinceUtc = null,
        bool kopiaEnabled = true)
    {
        var events = new List<BackupDayEventDto>();
        var today = KcTime.LocalDay(nowUtc);

        foreach (var day in kopiaHistory)
        {
            // With Kopia management disabled, today's Kopia entry is dropped but earlier days
            // still appear.
            if (kopiaEnabled || day.Date < today)
                AddKopiaDay(events, day, today, offlineSinceUtc);
        }

        if (mysql is not null)
        {
            // MySQL runs pass zero failed files, so a MySQL event never carries a failed-file
            // count; only MySQL passes the NotResumed flag.
            foreach (var run in mysql.RecentRuns)
                AddRun(events, MySql, "backup MySQL", run.StartedUtc, run.FinishedUtc,
                    run.Success, run.Cancelled, run.Message, run.ErrorDetail, 0, run.NotResumed, false);
            AddOpen(events, MySql, "backup MySQL", mysql.Running, mysql.RunStartedUtc,
                mysql.ProgressText, mysql.ProgressPercent, today, nowUtc, offlineSinceUtc);
        }

        if (disk is not null)
        {
            // RecentRuns may be null for disk images; it is read as an empty list.
            foreach (var run in disk.RecentRuns ?? [])
                AddRun(events, DiskImage, "immagine disco", run.StartedUtc, run.FinishedUtc,
                    run.Success, run.Cancelled, run.Message, run.ErrorDetail, 0, false, false);
            AddOpen(events, DiskImage, "immagine disco", disk.Running, disk.RunStartedUtc,
                disk.ProgressText, disk.ProgressPercent, today, nowUtc, offlineSinceUtc);
        }

        if (folderS3 is not null)
        {
            // Folder S3 is the only module that passes a failed-file count and the unread-only
            // flag, which turns the state into PARZIALE.
            foreach (var run in folderS3.RecentRuns)
                AddRun(events, FolderS3, "copia cartelle S3", run.StartedUtc, run.FinishedUtc,
                    run.Success, run.Cancelled, run.Message, run.ErrorDetail, run.FailedFileCount,
                    false, run.OnlyUnreadFiles());
            AddOpen(events, FolderS3, "copia cartelle S3", folderS3.Running, folderS3.RunStartedUtc,
                folderS3.ProgressText, folderS3.ProgressPercent, today, nowUtc, offlineSinceUtc);
        }

        if (cloudArchive is not null)
        {
            // Each upload is a single instant: start and end are both upload.Utc, so it never
            // spans midnight and its text shows one time. The category embeds the label, e.g.
            // category "mysql" yields "Copia S3 (MySQL)".
            foreach (var upload in cloudArchive.RecentUploads)
                AddRun(events, $"Copia S3 ({CloudArchiveLabel(upload.Category)})",
                    $"copia S3 ({CloudArchiveLabel(upload.Category)})", upload.Utc, upload.Utc,
                    upload.Success, false, upload.Message, upload.Error, 0, false, false);
            // No start time is passed, so while offline AddOpen returns without an event, and
            // online the running text has no "dalle"/"dal" part.
            AddOpen(events, CloudArchive, "copia S3", cloudArchive.UploadInProgress, null,
                cloudArchive.ProgressText, null, today, nowUtc, offlineSinceUtc);
        }

        return events;
    }

    // Giorno con esito Kopia dallo storico giornaliero: stesso esito/dettaglio
    // del modulo Kopia.
    private static void AddKopiaDay(List<BackupDayEventDto> events, DailyBackupStatusDto day,
        DateOnly today, DateTimeOffset? offlineSinceUtc)
    {
        // A day with no outcome and no detail adds no event at all.
        if (day.Outcome == DayBackupOutcome.None && string.IsNullOrWhiteSpace(day.Detail))
            return;

        // Un giorno "in corso" che non è oggi, o con la macchina offline,
        // non può più concludersi: diventa "NON CONCLUSO".
        if (day.Outcome == DayBackupOutcome.InProgress && (offlineSinceUtc.HasValue || day.Date != today))
        {
            // AtUtc is null when the day is simply past and the machine is online.
            events.Add(new BackupDayEventDto
            {
                Day = day.Date,
                AtUtc = offlineSinceUtc,
                Category = Kopia,
                Kind = BackupDayEventKind.Interrupted,
                Outcome = DayBackupOutcome.Warning,
                State = NotFinishedState,
                Text = $"Kopia: {NotFinishedText(offlineSinceUtc)}",
            });
            return;
        }

        // A Success day with failed files is not "OK": its state falls back to the enum name, so
        // it reads "Success".
        var success = day.Outcome == DayBackupOutcome.Success && day.FailedFileCount == 0;
        // AtUtc is left unset, so in Apply these rows sort before any timed row of the same day,
        // after running rows.
        events.Add(new BackupDayEventDto
        {
            Day = day.Date,
            Category = Kopia,
            Kind = day.Outcome switch
            {
                DayBackupOutcome.None => BackupDayEventKind.Start,
                DayBackupOutcome.InProgress => BackupDayEventKind.Running,
                _ => BackupDayEventKind.End,
            },
            Outcome = day.Outcome,
            State = success ? "OK" : day.Outcome.ToString(),
            Message = day.Detail,
            FailedFileCount = day.FailedFileCount,
            Text = string.IsNullOrWhiteSpace(day.Detail) ? $"Kopia: {day.Outcome}" : $"Kopia: {day.Detail}",
        });
    }

    /// <summary>
    /// Turns one finished run into an End event on the local day it ended, plus a Start event on
    /// the start day when the two days differ. A null finish time is treated as ending at the
    /// start.
    /// </summary>
    private static void AddRun(List<BackupDayEventDto> events, string category, string noun,
        DateTimeOffset started, DateTimeOffset? finished, bool success, bool cancelled,
        string? message, string? errorDetail, int failedFiles, bool notResumed = false, bool unreadOnly = false)
    {
        var end = finished ?? started;
        // State precedence: not resumed, then cancelled, then unread-only, then OK/ERRORE. Outcome
        // is decided separately, so a successful unread-only run shows PARZIALE with outcome
        // Success.
        var state = notResumed ? NotResumedState
            : cancelled ? "ANNULLATO"
            : unreadOnly ? UnreadFilesState
            : success ? "OK" : "ERRORE";
        var outcome = success ? DayBackupOutcome.Success
            : cancelled || unreadOnly ? DayBackupOutcome.Warning : DayBackupOutcome.Failed;

        // A run from 23:30 local time to 01:10 the next day gives a Start row on the first day and
        // an End row on the second.
        var startDay = KcTime.LocalDay(started);
        var endDay = KcTime.LocalDay(end);
        var spansMidnight = startDay != endDay;

        // The message is preferred for Message, while the shown error prefers the error detail and
        // is only set when the run did not succeed.
        var detail = Clean(message) ?? Clean(errorDetail);
        var errorDetailShown = success ? null : (Clean(errorDetail) ?? Clean(message));

        if (spansMidnight)
        {
            events.Add(new BackupDayEventDto
            {
                Day = startDay,
                AtUtc = started,
                Category = category,
                Kind = BackupDayEventKind.Start,
                StartedUtc = started,
                FinishedUtc = end,
                Outcome = DayBackupOutcome.None,
                State = state,
                Text = $"{KcTime.ShowTime(started)} inizio {noun}",
            });
        }

        // Three text shapes: one time when start equals end, a start-end range on the same day, or
        // end time plus "iniziato/iniziata il" with the start date when the run crosses midnight.
        var endText = spansMidnight
            ? $"{KcTime.ShowTime(end)} fine {noun} {Started(noun)} il {KcTime.ShowShort(started)}"
            : (end == started ? $"{KcTime.ShowTime(end)} {noun}" : $"{KcTime.ShowTime(started)}-{KcTime.ShowTime(end)} {noun}");

        events.Add(new BackupDayEventDto
        {
            Day = endDay,
            AtUtc = end,
            Category = category,
            Kind = BackupDayEventKind.End,
            StartedUtc = started,
            FinishedUtc = end,
            Outcome = outcome,
            State = state,
            Message = detail,
            FailedFileCount = outcome == DayBackupOutcome.Failed ? Math.Max(0, failedFiles) : 0,
            Text = $"{endText}: {state}{(errorDetailShown is null ? "" : $" — {errorDetailShown}")}",
        });
    }

    // Una sola riga per l'esecuzione corrente: lo storico mostra lo stato
    // attuale, non una serie di snapshot ripetuti nel tempo.
    private static void AddOpen(List<BackupDayEventDto> events, string category, string noun,
        bool running, DateTimeOffset? startedUtc, string? progressText, int? progressPercent,
        DateOnly today, DateTimeOffset nowUtc, DateTimeOffset? offlineSinceUtc)
    {
        if (!running) return;

        // An offline machine pins the open run to the day it went offline; otherwise it is today.
        var day = offlineSinceUtc is { } offline ? KcTime.LocalDay(offline) : today;

        // When offline without a known start time there is nothing to anchor the row, so none is
        // added.
        if (offlineSinceUtc.HasValue && !startedUtc.HasValue) return;

        // A run started on an earlier day than the anchor day also gets a Start row on its own
        // start day.
        if (startedUtc is { } started && KcTime.LocalDay(started) != day)
        {
            events.Add(new BackupDayEventDto
            {
                Day = KcTime.LocalDay(started),
                AtUtc = started,
                Category = category,
                Kind = BackupDayEventKind.Start,
                StartedUtc = started,
                Outcome = DayBackupOutcome.None,
                Text = $"{KcTime.ShowTime(started)} inizio {noun}",
            });
        }

        // Uses " dalle <time>" when the start falls on the anchor day, " dal <short date>" when it
        // does not, and nothing when the start is unknown.
        var sinceTime = startedUtc is { } s
            ? (KcTime.LocalDay(s) == day ? " dalle " + KcTime.ShowTime(s) : " dal " + KcTime.ShowShort(s))
            : "";

        // Offline rows report the interruption instead of progress, since progress can no longer
        // advance.
        if (offlineSinceUtc.HasValue)
        {
            events.Add(new BackupDayEventDto
            {
                Day = day,
                AtUtc = offlineSinceUtc,
                Category = category,
                Kind = BackupDayEventKind.Interrupted,
                StartedUtc = startedUtc,
                Outcome = DayBackupOutcome.Warning,
                State = NotFinishedState,
                Text = $"{noun}{sinceTime}: {NotFinishedText(offlineSinceUtc)}",
            });
            return;
        }

        // Blank parts are dropped; "dump db1" with 40 gives "dump db1 — 40%", and neither part
        // gives no Message and no parentheses.
        var detailParts = new[]
        {
            progressText?.Trim(),
            progressPercent is { } p ? $"{p}%" : null,
        }.Where(x => !string.IsNullOrWhiteSpace(x));
        var detail = string.Join(" — ", detailParts);

        events.Add(new BackupDayEventDto
        {
            Day = today,
            AtUtc = nowUtc,
            Category = category,
            Kind = BackupDayEventKind.Running,
            StartedUtc = startedUtc,
            Outcome = DayBackupOutcome.InProgress,
            Message = detail.Length == 0 ? null : detail,
            Text = $"{noun} in corso{sinceTime}{(detail.Length == 0 ? "" : $" ({detail})")}",
        });
    }

    /// <summary>
    /// Known categories map to readable labels; any other non-blank value is shown as given, and
    /// null or blank becomes "file".
    /// </summary>
    private static string CloudArchiveLabel(string? category) => category switch
    {
        "mysql" => MySql,
        "disk-image" => "immagini disco",
        "sources" => "cartelle",
        "kopia-repo" => "repository Kopia",
        _ => string.IsNullOrWhiteSpace(category) ? "file" : category,
    };

    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Nouns starting with "backup" take "iniziato", all others "iniziata".
    /// </summary>
    private static string Started(string noun) =>
        noun.StartsWith("backup", StringComparison.Ordinal) ? "iniziato" : "iniziata";

    /// <summary>
    /// Appends the offline time only when one is known.
    /// </summary>
    private static string NotFinishedText(DateTimeOffset? offlineSinceUtc) =>
        offlineSinceUtc is { } offline
            ? "non concluso, macchina offline dalle " + KcTime.ShowShort(offline)
            : "non concluso";
}

// ---------------------------------------------------------------------------
// Ricostruisce lo storico giornaliero degli ultimi giorni dalle attività
// giornaliere (DailyBackupEvents.Build): per ogni giorno l'esito più grave e
// il dettaglio delle attività.
// ---------------------------------------------------------------------------
public static class DailyBackupHistoryEnricher
{
    /// <summary>
    /// Window length in days, today included.
    /// </summary>
    public const int Days = 28;

    /// <summary>
    /// Rewrites history in place: afterwards it holds exactly Days entries, oldest first, one per
    /// date. It returns every built event, including ones outside the window.
    /// </summary>
    public static List<BackupDayEventDto> Apply(List<DailyBackupStatusDto> history,
        MySqlStatusDto? mysql, DiskImageStatusDto? disk, FolderS3StatusDto? folderS3, DateTimeOffset nowUtc,
        CloudArchiveStatusDto? cloudArchive = null, bool kopiaEnabled = true, DateTimeOffset? offlineSinceUtc = null)
    {
        var today = KcTime.LocalDay(nowUtc);
        // With Days = 28, start is today minus 27 days, so the range start..today holds 28 dates.
        var start = today.AddDays(-(Days - 1));

        // Kopia entries outside the window are dropped; when a date appears twice, the later entry
        // in the list wins.
        var enriched = DailyBackupEvents.Build(
            history.Where(h => h.Date >= start && h.Date <= today)
                .GroupBy(h => h.Date).Select(g => g.Last()).ToList(),
            mysql, disk, folderS3, cloudArchive, nowUtc, offlineSinceUtc, kopiaEnabled);

        // Events dated outside the window, such as a Start row of an old run, are left out of the
        // summary but stay in the returned list.
        var eventsByDay = enriched
            .Where(e => e.Day >= start && e.Day <= today)
            .GroupBy(e => e.Day)
            .ToDictionary(g => g.Key, g => g.ToList());

        history.Clear();
        for (var day = start; day <= today; day = day.AddDays(1))
        {
            // A date without events keeps only its date and the DTO's default outcome and detail.
            var status = new DailyBackupStatusDto { Date = day };
            if (eventsByDay.TryGetValue(day, out var dayEvents))
            {
                foreach (var ev in dayEvents)
                {
                    // The worst event wins: e.g. a Kopia Success and a MySQL Warning on the same
                    // day give Warning.
                    if (Severity(ev.Outcome) > Severity(status.Outcome))
                        status.Outcome = ev.Outcome;
                    // The day's failed-file count is the largest among Failed events, not their
                    // sum.
                    if (ev.Outcome == DayBackupOutcome.Failed)
                        status.FailedFileCount = Math.Max(status.FailedFileCount, ev.FailedFileCount);
                }
                // Running rows come first, then by time with untimed rows earliest; texts
                // differing only in case are kept once, then joined with " · ".
                var parts = dayEvents
                    .OrderBy(e => e.Kind == BackupDayEventKind.Running ? 0 : 1)
                    .ThenBy(e => e.AtUtc ?? DateTimeOffset.MinValue)
                    .Select(e => e.Text)
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                status.Detail = parts.Count == 0 ? null : string.Join(" · ", parts);
            }
            history.Add(status);
        }
        return enriched;
    }

    /// <summary>
    /// Ranks outcomes for the day summary; values not listed count as None.
    /// </summary>
    private static int Severity(DayBackupOutcome outcome) => outcome switch
    {
        DayBackupOutcome.None => 0,
        DayBackupOutcome.Success => 1,
        DayBackupOutcome.InProgress => 2,
        DayBackupOutcome.Warning => 3,
        DayBackupOutcome.Failed => 4,
        _ => 0,
    };
}

/// <summary>
/// Both required members must be set when the object is created.
/// </summary>
public sealed class EnrollRequest
{
    public required string EnrollmentToken { get; set; }
    public required string Hostname { get; set; }

    public string? DisplayName { get; set; }
    public string? OsDescription { get; set; }
    public string? AgentVersion { get; set; }
}

public sealed class EnrollResponse
{
    public required Guid AgentId { get; set; }
    public required string ApiKey { get; set; }
    public required string DisplayName { get; set; }
}

/// <summary>
/// Defaults describe an online agent with Kopia management on and a 30-second interval; every list
/// starts empty rather than null.
/// </summary>
public sealed class HeartbeatRequest
{
    public string? Hostname { get; set; }
    public string? OsDescription { get; set; }
    public string? AgentVersion { get; set; }

    public string? KopiaVersion { get; set; }
    public bool KopiaConnected { get; set; }
    public bool? KopiaProcessRunning { get; set; }
    /// <summary>
    /// Defaults to true, so a payload without this member reads as management enabled.
    /// </summary>
    public bool KopiaManagementEnabled { get; set; } = true;

    public int HeartbeatSeconds { get; set; } = 30;
    public AgentHealth Health { get; set; } = AgentHealth.Online;
    public string? RepositoryDescription { get; set; }
    public string? StatusMessage { get; set; }
    public MySqlStatusDto? MySql { get; set; }
    public DiskImageStatusDto? DiskImage { get; set; }

    public StorageUsageDto? Storage { get; set; }

    public string? HubUrlConfigured { get; set; }

    public KopiaRepositoryStatusDto? KopiaRepository { get; set; }
    public CloudArchiveStatusDto? CloudArchive { get; set; }
    public FolderS3StatusDto? FolderS3 { get; set; }

    public List<SourceStatusDto> Sources { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    /// <summary>
    /// Kopia history in the same DailyBackupStatusDto shape that Build consumes and Apply rewrites.
    /// </summary>
    public List<DailyBackupStatusDto> BackupHistory { get; set; } = new();
    public List<SnapshotInfoDto> Snapshots { get; set; } = new();
    public List<string> SupportedCommands { get; set; } = new();

    /// <summary>Upload traffic of the cloud archive since the previous heartbeat.</summary>
    public CloudArchiveTrafficDto? CloudArchiveTraffic { get; set; }

    /// <summary>Full re-read snapshots, one entry per source.</summary>
    public List<FullHashJobStatusDto> FullHashJobs { get; set; } = new();
}

public sealed class CloudArchiveTrafficDto
{
    public DateTimeOffset SinceUtc { get; set; }
    public DateTimeOffset UntilUtc { get; set; }
    public long UploadedBytes { get; set; }
    public int UploadedObjects { get; set; }
}

public sealed class FullHashJobStatusDto
{
    public string Path { get; set; } = "";
    public bool Running { get; set; }
    public DateTimeOffset? LastFullHashUtc { get; set; }
    public DateTimeOffset? LastAttemptUtc { get; set; }
    public DateTimeOffset? NextFullHashUtc { get; set; }
    public string? Error { get; set; }
}

public sealed class StorageUsageDto
{
    public long TotalBytes { get; set; }
    public DateTimeOffset MeasuredUtc { get; set; }
    public string? DestinationPath { get; set; }
    public long? DestinationVolumeFreeBytes { get; set; }
    public long? DestinationVolumeTotalBytes { get; set; }
    public long MySqlBytes { get; set; }
    public long DiskImageBytes { get; set; }
    public long KopiaBackupBytes { get; set; }
    public bool KopiaBackupPartial { get; set; }
    public List<StorageFolderDto> Folders { get; set; } = new();

    /// <summary>
    /// Sums only the MySQL, disk image and Kopia counts; TotalBytes and Folders are not part of it.
    /// </summary>
    public long BackupBreakdownTotalBytes =>
        MySqlBytes + DiskImageBytes + KopiaBackupBytes;
}

public sealed class StorageFolderDto
{
    public string Path { get; set; } = "";
    public long Bytes { get; set; }
    public long? VolumeFreeBytes { get; set; }
    public long? VolumeTotalBytes { get; set; }
    /// <summary>
    /// Falls back to "other" when no kind is set.
    /// </summary>
    public string Kind { get; set; } = "other";
    public string? Error { get; set; }
}

public sealed class UpdatePackagePayload
{
    public string? DownloadUrl { get; set; }
    public string? ExpectedVersion { get; set; }
}

public sealed class UpdatePackagesStatusDto
{
    public bool AgentPackageAvailable { get; set; }
    public string? AgentPackageVersion { get; set; }
    public long? AgentPackageBytes { get; set; }
    public bool KopiaPackageAvailable { get; set; }
    public string? KopiaPackageVersion { get; set; }
    public long? KopiaPackageBytes { get; set; }
    public bool ClientSetupAvailable { get; set; }
    public string? ClientSetupVersion { get; set; }
    public long? ClientSetupBytes { get; set; }
    public string PackagesDirectory { get; set; } = "";
    public string ClientSetupDirectory { get; set; } = "";
}

public sealed class SnapshotInfoDto
{
    public string? Id { get; set; }
    public string Path { get; set; } = "";
    public string? Host { get; set; }
    public string? UserName { get; set; }
    public DateTimeOffset? StartTimeUtc { get; set; }
    public DateTimeOffset? EndTimeUtc { get; set; }
    public long SizeBytes { get; set; }
    public int ErrorCount { get; set; }
    public string? Incomplete { get; set; }
    public List<SnapshotFileErrorDto> Errors { get; set; } = new();

    public List<string> Retention { get; set; } = new();

    public string? Description { get; set; }
}

public sealed class SnapshotFileErrorDto
{
    public string? Path { get; set; }
    public string? Error { get; set; }
}

public sealed class MySqlStatusDto
{
    public bool Enabled { get; set; }
    public string? Host { get; set; }
    /// <summary>
    /// 3306 is the usual MySQL port.
    /// </summary>
    public int Port { get; set; } = 3306;
    public string? User { get; set; }
    public bool PasswordConfigured { get; set; }
    public bool Reachable { get; set; }
    public bool Running { get; set; }
    /// <summary>
    /// Backslash-separated relative path, Windows style.
    /// </summary>
    public string? RelativeSubfolder { get; set; } = @"KopiaCentral\MySqlBackups";
    public int KeepZipDays { get; set; } = 14;
    public DateTimeOffset? RunStartedUtc { get; set; }
    public string? ProgressText { get; set; }
    public int? ProgressPercent { get; set; }
    public DateTimeOffset? ProgressUpdatedUtc { get; set; }
    public string? Error { get; set; }
    public string? KopiaRepoRoot { get; set; }
    public string? OutputDirectory { get; set; }
    public string? OutputDirectoryOverride { get; set; }
    public string? ScheduleTime { get; set; }
    public DateTimeOffset? LastBackupUtc { get; set; }
    public DateTimeOffset? LastAttemptUtc { get; set; }
    public DateTimeOffset? NextBackupUtc { get; set; }
    public string? LastBackupZip { get; set; }
    public long? LastBackupSizeBytes { get; set; }
    public long? TotalBackupBytes { get; set; }
    public List<string> Databases { get; set; } = new();
    public bool ExcludeSystemDatabases { get; set; } = true;

    /// <summary>
    /// Defaults to 2 days; ResumeCount and NotResumed on run logs are related fields, but this type
    /// doesn't show how they are used.
    /// </summary>
    public int ResumeMaxAgeDays { get; set; } = 2;

    /// <summary>
    /// Each entry becomes an End row, plus a Start row when the run crosses midnight, in
    /// DailyBackupEvents.Build.
    /// </summary>
    public List<MySqlRunLogDto> RecentRuns { get; set; } = new();

    public List<string> DefaultSelectedDatabases { get; set; } = new();

    public bool ConfigurableFromHub { get; set; } = true;
}

public sealed class MySqlRunLogDto
{
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset? FinishedUtc { get; set; }
    public bool Success { get; set; }
    public bool Cancelled { get; set; }
    public string? Message { get; set; }
    public string? ErrorDetail { get; set; }
    /// <summary>"manual" o "scheduled".</summary>
    public string Trigger { get; set; } = "manual";

    public List<string> Databases { get; set; } = new();
    public List<string> ZipFiles { get; set; } = new();
    public long TotalSizeBytes { get; set; }

    public int ResumeCount { get; set; }

    /// <summary>
    /// Build maps this flag to NON RIPRESO, which takes precedence over a cancelled state.
    /// </summary>
    public bool NotResumed { get; set; }
}

public sealed class MySqlBackupPayload
{
    public List<string> Databases { get; set; } = new();
    /// <summary>
    /// Defaults to true when the payload leaves it out.
    /// </summary>
    public bool TriggerKopiaSnapshot { get; set; } = true;
}

public sealed class DiskImageStatusDto
{
    /// <summary>
    /// Upper bound applied by ClampKeepCount.
    /// </summary>
    public const int MaxKeepCount = 10;
    public bool Enabled { get; set; }
    public bool Running { get; set; }
    public DateTimeOffset? RunStartedUtc { get; set; }
    public string? ProgressText { get; set; }
    public int? ProgressPercent { get; set; }
    public DateTimeOffset? ProgressUpdatedUtc { get; set; }
    public string? Error { get; set; }
    public string? KopiaRepoRoot { get; set; }
    public string? OutputDirectory { get; set; }
    public string? RelativeSubfolder { get; set; }
    public string? OutputDirectoryOverride { get; set; }
    public string? SmbUserName { get; set; }
    public bool SmbCredentialConfigured { get; set; }
    public List<string>? Volumes { get; set; }
    public string? ScheduleTime { get; set; }
    public int ScheduleEveryDays { get; set; }
    public int KeepCount { get; set; }
    public int RobocopyLimitMbps { get; set; }
    public DateTimeOffset? LastImageUtc { get; set; }
    public DateTimeOffset? LastAttemptUtc { get; set; }
    public DateTimeOffset? NextImageUtc { get; set; }
    public string? LastImagePath { get; set; }
    public long? LastImageSizeBytes { get; set; }
    public List<DiskImageFileDto>? ExistingImages { get; set; }

    /// <summary>
    /// Nullable, unlike the MySQL and folder S3 run lists; Build treats null as empty.
    /// </summary>
    public List<DiskImageRunLogDto>? RecentRuns { get; set; }

    public bool ConfigurableFromHub { get; set; }

    /// <summary>
    /// Keeps the count between 1 and MaxKeepCount: 0 becomes 1, 25 becomes 10.
    /// </summary>
    public static int ClampKeepCount(int keepCount) => Math.Clamp(keepCount, 1, MaxKeepCount);
}
