/*
 * Gathers evidence after the Kopia process exits or cannot be reached: the tail of the most
 * recently written log file from several known folders, recent Windows Application and System
 * events that look Kopia-related, and any captured process output. Collect assembles these into a
 * short summary and a sectioned detail text. The readers catch I/O and access errors per source,
 * so an unreadable folder or log is skipped, or reported inline, instead of aborting the report.
 */
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using System.Text;
using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;
using Microsoft.Extensions.Options;

namespace KopiaCentral.Agent;

public static class KopiaCrashDiagnostics
{
    /// <summary>
    /// Summary joins short reasons with "; ", and Detail holds the headed sections.
    /// </summary>
    public sealed record Result(string Summary, string Detail);

    public static Result Collect(IOptions<KopiaServerOptions> options, int? exitCode = null, string? processOutput = null)
    {
        var opt = options.Value;
        var summaryParts = new List<string>();
        // An exit code means the process ended; without one the server is assumed unreachable or
        // unauthenticated. For example, exit 1, a log tail containing "panic" and 3 events give
        // "processo terminato (exit 1); errori nei log; 3 eventi Windows".
        if (exitCode.HasValue)
            summaryParts.Add($"processo terminato (exit {exitCode})");
        else
            summaryParts.Add("Kopia non raggiungibile o non autenticato");

        var detail = new StringBuilder();
        var logTail = ReadLatestKopiaLogTail(opt, 48);
        if (!string.IsNullOrWhiteSpace(logTail))
        {
            detail.AppendLine("--- Log Kopia (ultime righe) ---");
            detail.AppendLine(logTail);
            // The keyword check is case-insensitive and runs over the whole tail text, including
            // the file path header.
            if (logTail.Contains("error", StringComparison.OrdinalIgnoreCase)
                || logTail.Contains("fatal", StringComparison.OrdinalIgnoreCase)
                || logTail.Contains("panic", StringComparison.OrdinalIgnoreCase))
                summaryParts.Add("errori nei log");
        }

        // The OS check guards the Windows-only event log call.
        if (OperatingSystem.IsWindows())
        {
            var events = ReadRecentWindowsEvents();
            if (events.Count > 0)
            {
                detail.AppendLine("--- Eventi Windows (Kopia) ---");
                detail.AppendLine(string.Join(Environment.NewLine, events));
                summaryParts.Add($"{events.Count} eventi Windows");
            }
        }

        if (!string.IsNullOrWhiteSpace(processOutput))
        {
            detail.AppendLine("--- Output processo Kopia ---");
            // Process output is capped at 4000 characters plus an ellipsis.
            detail.AppendLine(Truncate(processOutput, 4000));
        }

        var summary = string.Join("; ", summaryParts);
        // Trimming makes the detail an empty string when no section was added.
        return new Result(summary, detail.ToString().Trim());
    }

    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<string> ReadRecentWindowsEvents(int hoursBack = 24, int maxEntries = 12)
    {
        if (!OperatingSystem.IsWindows())
            return [];

        var since = DateTimeOffset.Now.AddHours(-hoursBack);
        var hits = new List<string>();

        foreach (var logName in new[] { "Application", "System" })
        {
            if (hits.Count >= maxEntries)
                break;
            try
            {
                ReadLogEvents(logName, since, maxEntries - hits.Count, hits);
            }
            catch (Exception ex)
            {
                hits.Add($"[{logName}] lettura eventi fallita: {ex.Message}");
            }
        }

        return hits;
    }

    /// <summary>
    /// Returns null rather than an empty string when no non-empty log file was found.
    /// </summary>
    public static string? ReadLatestLogSummary(KopiaServerOptions opt, int maxLines = 20)
    {
        var tail = ReadLatestKopiaLogTail(opt, maxLines);
        return string.IsNullOrWhiteSpace(tail) ? null : $"Log Kopia: {tail}";
    }

    [SupportedOSPlatform("windows")]
    private static void ReadLogEvents(string logName, DateTimeOffset since, int maxEntries, List<string> hits)
    {
        // ReverseDirection returns the newest events first. The "*" query matches every event, and
        // TolerateQueryErrors keeps the reader going past query errors.
        var query = new EventLogQuery(logName, PathType.LogName, "*")
        {
            ReverseDirection = true,
            TolerateQueryErrors = true
        };

        var collected = new List<string>();
        using var reader = new EventLogReader(query);
        var inspected = 0;
        // At most 2500 events per log are examined. Because reading runs newest-first, the first
        // event older than the window, or one without a timestamp, ends the scan.
        while (collected.Count < maxEntries && inspected < 2500)
        {
            using var ev = reader.ReadEvent();
            if (ev is null)
                break;
            inspected++;
            if (ev.TimeCreated is null || ev.TimeCreated.Value < since)
                break;
            if (!IsKopiaRelated(ev))
                continue;
            collected.Add(FormatEvent(logName, ev));
        }

        // Restores chronological order within each log; Application entries still come before
        // System entries.
        collected.Reverse();
        hits.AddRange(collected);
    }

    [SupportedOSPlatform("windows")]
    private static bool IsKopiaRelated(EventRecord record)
    {
        var provider = record.ProviderName ?? "";
        if (provider.Contains("kopia", StringComparison.OrdinalIgnoreCase))
            return true;

        if (record.Level > 3)
            return false;

        string? message;
        try
        {
            message = record.FormatDescription();
        }
        catch
        {
            message = null;
        }

        // FormatDescription can fail or return null when the provider's message resources are
        // unavailable, so ToString is used instead.
        message ??= record.ToString() ?? "";
        if (message.Contains("kopia", StringComparison.OrdinalIgnoreCase)
            || message.Contains("KopiaCentral", StringComparison.OrdinalIgnoreCase))
            return true;

        if (record.Id is 1000 or 1001 or 1002 or 7023 or 7031 or 7034
            && (message.Contains("kopia.exe", StringComparison.OrdinalIgnoreCase)
                || message.Contains("KopiaUI.exe", StringComparison.OrdinalIgnoreCase)
                || message.Contains("KopiaUI", StringComparison.OrdinalIgnoreCase)
                || message.Contains("KopiaCentral.Agent", StringComparison.OrdinalIgnoreCase)))
            return true;

        return false;
    }

    [SupportedOSPlatform("windows")]
    private static string FormatEvent(string logName, EventRecord record)
    {
        string? message;
        try
        {
            message = record.FormatDescription();
        }
        catch
        {
            message = null;
        }

        // Line breaks are flattened so each event stays on one line, and the message is capped at
        // 360 characters.
        message = (message ?? record.ToString() ?? "").Replace('\r', ' ').Replace('\n', ' ');
        message = Truncate(message, 360);
        var level = record.LevelDisplayName ?? record.Level?.ToString() ?? "?";
        var source = record.ProviderName ?? "—";
        var when = record.TimeCreated.HasValue
            ? KcTime.ShowSeconds(record.TimeCreated.Value)
            : "—";
        return $"{when} [{logName}] [{level}] {source} (id {record.Id}): {message}";
    }

    /// <summary>
    /// Collects *.log files and *.txt files with "kopia" in the name, recursively, plus the
    /// watchdog log. It keeps the newest non-empty file by last write time and returns "(path)"
    /// followed by its last lines, or "" when nothing is usable.
    /// </summary>
    private static string ReadLatestKopiaLogTail(KopiaServerOptions opt, int maxLines)
    {
        var candidates = new List<string>();
        foreach (var dir in EnumerateLogDirectories(opt))
        {
            try
            {
                // The try is per directory, so one inaccessible folder does not stop the others
                // from being searched.
                if (!Directory.Exists(dir))
                    continue;
                candidates.AddRange(Directory.EnumerateFiles(dir, "*.log", SearchOption.AllDirectories));
                candidates.AddRange(Directory.EnumerateFiles(dir, "*.txt", SearchOption.AllDirectories)
                    .Where(f => Path.GetFileName(f).Contains("kopia", StringComparison.OrdinalIgnoreCase)));
            }
            catch
            {
                // ignora path non accessibili
            }
        }

        var watchdogLog = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "KopiaCentral", "logs", "kopia-watchdog.log");
        if (File.Exists(watchdogLog))
            candidates.Add(watchdogLog);

        // The same folder can be yielded twice, for example the configured file's folder and the
        // resolved one, so duplicate paths are removed case-insensitively.
        var latest = candidates
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(f => new FileInfo(f))
            .Where(f => f.Exists && f.Length > 0)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault();

        if (latest is null)
            return "";

        try
        {
            var lines = TailFileLines(latest.FullName, maxLines);
            return $"({latest.FullName})\n{string.Join(Environment.NewLine, lines)}";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Order does not affect the result, because the newest file wins across all folders.
    /// </summary>
    private static IEnumerable<string> EnumerateLogDirectories(KopiaServerOptions opt)
    {
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "KopiaCentral", "logs");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "kopia", "logs");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "kopia", "logs");

        // AppData degli utenti Windows
        foreach (var dir in EnumerateUserProfileKopiaDirs())
            yield return dir;

        if (!string.IsNullOrWhiteSpace(opt.ConfigFile))
        {
            var dir = Path.GetDirectoryName(opt.ConfigFile);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                yield return dir;
                yield return Path.Combine(dir, "logs");
            }
        }

        // Uses the configured file if it exists; otherwise it uses the first existing fallback
        // repository.config.
        var configPath = ResolveConfigFilePath(opt.ConfigFile);
        if (!string.IsNullOrWhiteSpace(configPath))
        {
            var dir = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                yield return dir;
                yield return Path.Combine(dir, "logs");
            }
        }
    }

    /// <summary>Cartelle log kopia per ogni profilo utente.</summary>
    private static IEnumerable<string> EnumerateUserProfileKopiaDirs()
    {
        var users = new List<string>();
        try
        {
            // Falls back to "C:" when SystemDrive is not set.
            var usersRoot = Path.Combine(Environment.GetEnvironmentVariable("SystemDrive") ?? "C:", "Users");
            if (!Directory.Exists(usersRoot))
                return users;

            foreach (var profile in Directory.EnumerateDirectories(usersRoot))
            {
                var name = Path.GetFileName(profile);
                // Skips the shared and template profiles, which are not real users.
                if (name is "Public" or "Default" or "Default User" or "All Users")
                    continue;

                users.Add(Path.Combine(profile, "AppData", "Local", "kopia", "logs"));
                users.Add(Path.Combine(profile, "AppData", "Roaming", "kopia", "logs"));
            }
        }
        catch
        {
            // ignora
        }

        return users;
    }

    private static string? ResolveConfigFilePath(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
            return configured;

        var fallbacks = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral", "repository.config"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "kopia", "repository.config")
        };
        return fallbacks.FirstOrDefault(File.Exists);
    }

    private static IReadOnlyList<string> TailFileLines(string path, int maxLines)
    {
        // Acts as a ring buffer, so memory stays bounded by maxLines while streaming a large file.
        // For example, with maxLines 3, lines a to e leave c, d, e.
        var ring = new Queue<string>(maxLines);
        foreach (var line in File.ReadLines(path))
        {
            if (ring.Count == maxLines)
                ring.Dequeue();
            ring.Enqueue(line);
        }

        return ring.ToList();
    }

    private static string Truncate(string value, int max)
        => value.Length <= max ? value : value[..max] + "…";
}
