/*
 * Checks the shared contract types and helpers on their own, with no agent or hub running. JSON
 * goes through the source-generated ContractsJsonContext; the other tests call the static helpers
 * for backup delay, schedule display, interval input, daily history, the local clock, ignore-rule
 * suggestions and Kopia errors. Each test builds its DTOs inline and checks the derived values
 * against worked numbers.
 */
using System.Text.Json;
using KopiaCentral.Contracts;

namespace KopiaCentral.Tests;

public class ContractsTests
{
    [Fact]
    public void HeartbeatAndCommandTravelAsCamelCaseThroughTheContext()
    {
        var heartbeat = new HeartbeatRequest
        {
            Hostname = "pc1",
            Sources = [new SourceStatusDto { Path = "/data", SnapshotIntervalSeconds = 3600 }],
            BackupHistory = [new DailyBackupStatusDto { Date = new DateOnly(2026, 3, 1), Outcome = DayBackupOutcome.Warning }],
        };
        // The context's type info drives serialization: property names come out camelCase, and the
        // Warning outcome is written as its number 3, not as a name.
        var json = JsonSerializer.Serialize(heartbeat, ContractsJsonContext.Default.HeartbeatRequest);
        using (var doc = JsonDocument.Parse(json))
        {
            Assert.Equal("pc1", doc.RootElement.GetProperty("hostname").GetString());
            Assert.Equal(3600, doc.RootElement.GetProperty("sources")[0].GetProperty("snapshotIntervalSeconds").GetInt64());
            Assert.Equal(3, doc.RootElement.GetProperty("backupHistory")[0].GetProperty("outcome").GetInt32());
        }

        // The payload stays a raw JsonElement on the command and is read later with the type info
        // that matches the command type.
        var command = JsonSerializer.Deserialize(
            """{"id":"6f1c2a0e-0000-4000-8000-000000000001","type":"create-source","payload":{"path":"/data"}}""",
            ContractsJsonContext.Default.AgentCommandDto)!;
        Assert.Equal("create-source", command.Type);
        var payload = command.Payload!.Value.Deserialize(ContractsJsonContext.Default.CreateSourcePayload)!;
        Assert.Equal("/data", payload.Path);
    }

    [Fact]
    public void RunningIsTheInProgressOutcome()
    {
        // Running and InProgress are the same enum value, 2.
        Assert.Equal(DayBackupOutcome.InProgress, DayBackupOutcome.Running);
        Assert.Equal(2, (int)DayBackupOutcome.Running);
    }

    [Fact]
    public void BackupDelayIsDueAfterThePeriodAndLateAfterTheTolerance()
    {
        var last = new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);
        var source = new SourceStatusDto { Path = "/d", SnapshotIntervalSeconds = 3600, LastCompleteSnapshotUtc = last };
        // The period comes from the 3600-second interval, one hour after the last complete
        // snapshot: due at exactly one hour but not at 59 minutes, not yet late at 70 minutes,
        // late at three hours, and reported as two hours late, three hours less the one-hour
        // period.
        var delay = BackupDelay.ForSource(source)!;
        Assert.False(delay.IsDue(last.AddMinutes(59)));
        Assert.True(delay.IsDue(last.AddHours(1)));
        Assert.False(delay.IsLate(last.AddMinutes(70)));
        Assert.True(delay.IsLate(last.AddHours(3)));
        Assert.StartsWith("In ritardo di 2 h", BackupDelay.FormatLate(delay, last.AddHours(3)));

        // Daily times give a one-day period; manual, paused or never-run sources have no delay.
        var daily = new SourceStatusDto { Path = "/d", SnapshotScheduleTimes = "02:00", LastCompleteSnapshotUtc = last };
        // A single daily time such as "02:00" gives a one-day period.
        Assert.Equal(TimeSpan.FromDays(1), BackupDelay.ForSource(daily)!.Period);
        Assert.Null(BackupDelay.ForSource(new SourceStatusDto { Path = "/d", SnapshotIntervalSeconds = 3600, SnapshotScheduleManual = true, LastCompleteSnapshotUtc = last }));
        Assert.Null(BackupDelay.ForSource(new SourceStatusDto { Path = "/d", SnapshotIntervalSeconds = 3600, Paused = true, LastCompleteSnapshotUtc = last }));
        // With no LastCompleteSnapshotUtc there is nothing to measure from, so no delay is
        // returned.
        Assert.Null(BackupDelay.ForSource(new SourceStatusDto { Path = "/d", SnapshotIntervalSeconds = 3600 }));
    }

    [Fact]
    public void OverdueFollowsTheScheduleAndTheLastRecovery()
    {
        var now = DateTimeOffset.UtcNow;
        var source = new SourceStatusDto { Path = "/d", SnapshotIntervalSeconds = 3600, LastCompleteSnapshotUtc = now.AddHours(-2) };
        // Two hours since a one-hour source ran is overdue; a recovery ten minutes ago clears
        // that, a source that never ran is overdue, and an upload in progress is never overdue.
        Assert.True(SourceScheduleHelpers.IsOverdue(source, now, null));
        Assert.False(SourceScheduleHelpers.IsOverdue(source, now, now.AddMinutes(-10)));
        Assert.True(SourceScheduleHelpers.IsOverdue(new SourceStatusDto { Path = "/d", SnapshotIntervalSeconds = 3600 }, now, null));
        source.Uploading = true;
        Assert.False(SourceScheduleHelpers.IsOverdue(source, now, null));
    }

    [Fact]
    public void NextSnapshotIsMarkedEstimatedOnlyWithoutTheAgentsTime()
    {
        var source = new SourceStatusDto { Path = "/d", SnapshotIntervalSeconds = 7200 };
        // Without NextSnapshotUtc the time is worked out from the interval and marked with "~";
        // once the agent supplies the time the mark goes away.
        Assert.StartsWith("prossimo ~", SourceScheduleHelpers.FormatNextSnapshot(source));
        source.NextSnapshotUtc = DateTimeOffset.UtcNow.AddHours(1);
        Assert.DoesNotContain("~", SourceScheduleHelpers.FormatNextSnapshot(source));
        Assert.Equal("ogni 2h", SourceScheduleHelpers.FormatSchedule(new SourceStatusDto { Path = "/d", SnapshotIntervalSeconds = 7200, LastCompleteSnapshotUtc = DateTimeOffset.UtcNow.AddDays(-2) }));
    }

    [Fact]
    public void IntervalInputRoundTripsAndRejectsUnknownUnits()
    {
        // Units ignore case: "15M" is 15 × 60 = 900 seconds and "2d" is 2 × 86400 = 172800; 5400
        // seconds prints as "90m", not in hours, and the unknown unit "w" throws.
        Assert.Equal(900, SourceScheduleHelpers.ParseIntervalInput("15M"));
        Assert.Equal(172800, SourceScheduleHelpers.ParseIntervalInput("2d"));
        Assert.Equal("90m", SourceScheduleHelpers.FormatIntervalSeconds(5400));
        Assert.Throws<InvalidOperationException>(() => SourceScheduleHelpers.ParseIntervalInput("1w"));
        // The daily default is the listed 24-hour option, not a custom one.
        Assert.Same(SourceScheduleHelpers.StandardIntervalOptions, SourceScheduleHelpers.BuildIntervalOptions(86400));
        Assert.Equal("24h", SourceScheduleHelpers.IntervalSecondsToSelectValue(86400));
    }

    [Fact]
    public void HistoryTakesADiskImageStatusWithNoRunLog()
    {
        var history = new List<DailyBackupStatusDto>();
        // With null run logs and an empty disk image status, Apply still fills the list to
        // DailyBackupHistoryEnricher.Days entries.
        DailyBackupHistoryEnricher.Apply(history, null, new DiskImageStatusDto(), null, DateTimeOffset.UtcNow);
        Assert.Equal(DailyBackupHistoryEnricher.Days, history.Count);
    }

    [Fact]
    public void KcTimeSchedulesOnTheRomeWallClock()
    {
        // 01:30 UTC in winter is 02:30 in Rome: the next 02:00 is tomorrow's, 01:00 UTC.
        var next = KcTime.NextLocalClock(new DateTimeOffset(2026, 1, 10, 1, 30, 0, TimeSpan.Zero), TimeSpan.FromHours(2));
        // Hour 25 is out of range, so TryParseClock rejects "25:00".
        Assert.Equal(new DateTimeOffset(2026, 1, 11, 1, 0, 0, TimeSpan.Zero), next);
        Assert.True(KcTime.TryParseClock("08:15", out var clock));
        Assert.Equal(new TimeSpan(8, 15, 0), clock);
        Assert.False(KcTime.TryParseClock("25:00", out _));
    }

    [Fact]
    public void IgnoreSuggestionsCollapseCacheFoldersAndSkipOrdinaryErrors()
    {
        var snap = new SnapshotInfoDto
        {
            Path = "/home/u",
            Errors =
            [
                new SnapshotFileErrorDto { Path = "/home/u/app/Cache/a.bin", Error = "permission denied" },
                new SnapshotFileErrorDto { Path = "/home/u/app/Cache/b.bin", Error = "permission denied" },
                new SnapshotFileErrorDto { Path = "/home/u/doc.txt", Error = "checksum mismatch" },
            ],
        };
        // The two permission errors under the same Cache folder become a single rule, and the
        // checksum mismatch gives no rule.
        var rules = KopiaIgnoreRuleSuggestions.FromSnapshot(snap);
        Assert.Single(rules);
        Assert.Contains("app/Cache/", rules[0]);

        // A '$' folder below the root keeps its escape through the collapse.
        snap.Errors = [new SnapshotFileErrorDto { Path = "/home/u/a/$Recycle/x.txt", Error = "access is denied" }];
        // The rule is relative to the snapshot root "/home/u", and the '$' is escaped with a
        // backslash.
        Assert.Equal(@"a/\$Recycle/x.txt", Assert.Single(KopiaIgnoreRuleSuggestions.FromSnapshot(snap)));
    }

    [Fact]
    public void CheckpointsAndCancelsAreNotFailures()
    {
        // The text is trimmed first: checkpoint and canceled messages become null, and any other
        // error is kept trimmed.
        Assert.Null(KopiaSnapshotHelpers.NormalizeSourceLastError(" Checkpoint "));
        Assert.Null(KopiaSnapshotHelpers.NormalizeSourceLastError("canceled"));
        Assert.Equal("read error", KopiaSnapshotHelpers.NormalizeSourceLastError(" read error "));
        // SamePath treats the two paths as equal despite the case difference and the trailing
        // separator.
        Assert.True(KopiaSnapshotHelpers.SamePath(@"C:\Data\", "c:/data".Replace('/', '\\')));
    }
}
