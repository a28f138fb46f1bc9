using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;

namespace KopiaCentral.Agent;

/// <summary>
/// Costruisce lo storico giornaliero (28 giorni) in <b>ora locale</b> del PC di lavoro (<see
/// cref="KcTime"/>). Derivato dagli snapshot Kopia e dallo stato delle sorgenti.
///
/// Esito di una giornata (priorità peggiore vince): FAILED &gt; WARNING &gt; RUNNING &gt;
/// SUCCESS &gt; NONE.
/// </summary>
public static class BackupHistoryBuilder
{
    /// <summary>Ampiezza della finestra storica (oggi incluso).</summary>
    public const int Days = 28;

    /// <summary>
    /// Ritorna sempre <see cref="Days"/> giorni (oggi -27 … oggi), dal più vecchio a oggi.
    /// </summary>
    public static List<DailyBackupStatusDto> Build(
        IEnumerable<KopiaSnapshotInfo> snapshots,
        IEnumerable<KopiaSource> sources,
        DateTimeOffset nowUtc)
    {
        // Calcolo giorni su calendario *locale*, non UTC: uno snapshot notturno in ora locale
        // cadrebbe altrimenti sul giorno UTC precedente.
        DateOnly last = KcTime.LocalDay(nowUtc);
        // With Days = 28 the window is inclusive: if today is the 28th, first is the 1st.
        DateOnly first = last.AddDays(-(Days - 1));

        var byDay = new Dictionary<DateOnly, DayBackupOutcome>();
        var details = new Dictionary<DateOnly, string>();
        var failedFiles = new Dictionary<DateOnly, int>();
        var starts = new Dictionary<DateOnly, List<string>>();

        foreach (var snap in snapshots)
        {
            // Checkpoint intermedi esclusi: estrazione condivisa con la classificazione
            // centrale → una fonte sola per "snapshot in corso/incompleto".
            if (KopiaSnapshotHelpers.IsCheckpoint(snap.Incomplete)) continue;

            // A snapshot is filed under the local day it ended. One with neither an end nor a
            // start time is dropped.
            var ts = snap.EndTime ?? snap.StartTime;
            if (ts is null) continue;

            var day = KcTime.LocalDay(ts.Value);

            // Uno snapshot partito nel giorno X ma terminato nel giorno Y viene segnalato anche
            // nel giorno di inizio.
            var startDay = snap.StartTime is DateTimeOffset startTs ? KcTime.LocalDay(startTs) : day;
            bool startedOtherDay = startDay != day;
            // The start note is added before the window check below, so a snapshot that ended
            // outside the window still marks a start day inside it. The note never changes that
            // day's outcome.
            if (startedOtherDay && startDay >= first && startDay <= last)
            {
                if (!starts.TryGetValue(startDay, out var dayStarts))
                    starts[startDay] = dayStarts = new List<string>();
                dayStarts.Add(KcTime.ShowTime(snap.StartTime!.Value) + " inizio snapshot");
            }

            if (day < first || day > last) continue;

            var outcome = ClassifySnapshot(snap);
            // Only Failed snapshots add to the failed-file count. A Warning with unread files
            // reports them in its detail only.
            int dayErrors = outcome == DayBackupOutcome.Failed ? snap.ErrorCount : 0;

            var detail = Describe(snap, outcome);
            if (startedOtherDay)
                detail += $" (iniziato il {KcTime.ShowShort(snap.StartTime!.Value)})";

            Merge(byDay, details, failedFiles, day, outcome, detail, dayErrors);
        }

        // Sorgenti in upload attivo/coda: oggi risulta "in corso", salvo esiti peggiori già
        // registrati.
        bool anyUploading = sources.Any(IsSourceUploading);
        // Running is applied to today only. It replaces Success but loses against a Warning or
        // Failed already merged.
        if (anyUploading)
            Merge(byDay, details, failedFiles, last, DayBackupOutcome.Running, "Snapshot in corso", 0);

        var result = new List<DailyBackupStatusDto>(Days);
        for (var d = first; d <= last; d = d.AddDays(1))
        {
            // A day with no snapshot stays None with a zero count, though it may still carry start
            // notes.
            var o = byDay.TryGetValue(d, out var v) ? v : DayBackupOutcome.None;
            result.Add(new DailyBackupStatusDto
            {
                Date = d,
                Outcome = o,
                Detail = JoinDetail(details.TryGetValue(d, out var det) ? det : null, starts.TryGetValue(d, out var st) ? st : null),
                FailedFileCount = failedFiles.TryGetValue(d, out var failed) ? failed : 0
            });
        }

        return result;
    }

    private static string? JoinDetail(string? detail, List<string>? starts)
    {
        if (starts is null || starts.Count == 0) return detail;
        // Distinct drops repeated start notes, such as two snapshots started at the same shown
        // time.
        var s = string.Join(" · ", starts.Distinct());
        return string.IsNullOrWhiteSpace(detail) ? s : detail + " · " + s;
    }

    /// <summary>
    /// Placeholder: agent offline → solo il giorno di oggi Failed con causa esplicita.
    /// </summary>
    public static List<DailyBackupStatusDto> BuildOfflinePlaceholder(AgentHealth health, DateTimeOffset nowUtc)
    {
        DateOnly last = KcTime.LocalDay(nowUtc);
        DateOnly first = last.AddDays(-(Days - 1));
        var list = new List<DailyBackupStatusDto>(Days);
        for (var d = first; d <= last; d = d.AddDays(1))
        {
            // Offline è Failed con causa esplicita e FailedFileCount=0 (nessun file singolo).
            DayBackupOutcome outcome = DayBackupOutcome.None;
            string? detail = null;
            // Only today can become Failed, and only when Offline. Any other health yields 28 None
            // days.
            if (d == last && health == AgentHealth.Offline)
            {
                outcome = DayBackupOutcome.Failed;
                detail = "Agent/Kopia non raggiungibile";
            }
            list.Add(new DailyBackupStatusDto { Date = d, Outcome = outcome, Detail = detail, FailedFileCount = 0 });
        }
        return list;
    }

    /// <summary>
    /// In corso se c'è attività upload o stato Kopia UPLOADING/PENDING.
    /// </summary>
    public static bool IsSourceUploading(KopiaSource s)
    {
        // Any non-zero upload counter means in progress, whatever Status says.
        if (s.Upload != null
            && (s.Upload.EstimatedBytes > 0 || s.Upload.HashedBytes > 0 || s.Upload.UploadedBytes > 0))
            return true;

        return string.Equals(s.Status, "UPLOADING", StringComparison.OrdinalIgnoreCase)
               || string.Equals(s.Status, "PENDING", StringComparison.OrdinalIgnoreCase);
    }

    private static DayBackupOutcome ClassifySnapshot(KopiaSnapshotInfo snap)
    {
        // Cancellation is tested first, so it yields Warning before the failure test is reached.
        // ErrorCount matters only when neither matches.
        if (KopiaSnapshotHelpers.IsCancelled(snap.Incomplete)) return DayBackupOutcome.Warning;
        if (KopiaSnapshotHelpers.IsIncompleteFailure(snap.Incomplete)) return DayBackupOutcome.Failed;
        if (snap.ErrorCount > 0) return DayBackupOutcome.Warning;
        return DayBackupOutcome.Success;
    }

    /// <summary>
    /// None and Running give an empty text, which Merge does not store.
    /// </summary>
    private static string Describe(KopiaSnapshotInfo snap, DayBackupOutcome outcome) => outcome switch
    {
        DayBackupOutcome.Failed => snap.Incomplete ?? "Snapshot incompleto/fallito",
        DayBackupOutcome.Warning when KopiaSnapshotHelpers.IsCancelled(snap.Incomplete) => "Snapshot annullato",
        DayBackupOutcome.Warning => $"{snap.ErrorCount} file non letti",
        DayBackupOutcome.Success => "Snapshot completato",
        _ => ""
    };

    /// <summary>Peggiore vince; la descrizione segue l'esito peggiore.</summary>
    private static void Merge(
        Dictionary<DateOnly, DayBackupOutcome> byDay,
        Dictionary<DateOnly, string> details,
        Dictionary<DateOnly, int> failedFiles,
        DateOnly day,
        DayBackupOutcome outcome,
        string detail,
        int fileErrors)
    {
        // Counts add up over every snapshot of the day, whichever outcome wins. Negative values
        // count as 0.
        failedFiles[day] = failedFiles.TryGetValue(day, out var prev) ? prev + Math.Max(0, fileErrors) : Math.Max(0, fileErrors);

        // The test is strictly greater, so with equal outcomes the first detail seen is kept. A
        // blank detail leaves the previous one in place.
        if (!byDay.TryGetValue(day, out var existing) || Order(outcome) > Order(existing))
        {
            byDay[day] = outcome;
            if (!string.IsNullOrWhiteSpace(detail)) details[day] = detail;
        }
    }

    // Priorità per il merge: peggiore vince.
    private static int Order(DayBackupOutcome o) => o switch
    {
        DayBackupOutcome.None => 0,
        DayBackupOutcome.Success => 1,
        DayBackupOutcome.Running => 2,
        DayBackupOutcome.Warning => 3,
        DayBackupOutcome.Failed => 4,
        _ => 0
    };
}
