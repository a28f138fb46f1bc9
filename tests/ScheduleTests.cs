/*
 * Runs the agent's scheduling services against a kopia server process and checks which snapshots
 * they start and how each is recorded. Each test gets its own instance, so every test has its own
 * free port, its own repository config and its own AgentServices aimed at that port, and Dispose
 * tears both down. NewSourceAsync makes a temp folder with one file, registers it with kopia and
 * resolves the user and host that identify it. WaitForSnapshotAsync polls that identity until
 * kopia lists a snapshot. The tests then drive SnapshotScheduleService and read back what
 * SnapshotTriggerStore, FullHashSnapshotService and SourceScheduleStore recorded.
 */
using System.Diagnostics;
using KopiaCentral.Agent;
using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;
using Microsoft.Extensions.Logging.Abstractions;

namespace KopiaCentral.Tests;

public sealed class ScheduleTests : IDisposable
{
    /// <summary>
    /// FreePort releases the port it finds, and the constructor then binds it with the kopia
    /// process.
    /// </summary>
    private readonly int _port = StandIns.FreePort();
    private readonly Process _kopia;
    private readonly AgentServices _agent;

    public ScheduleTests()
    {
        _kopia = StandIns.StartKopia(_port, StandIns.NewRepositoryConfig());
        // The settings carry the same port, so every KopiaApiClient taken from the agent talks to
        // this test's kopia process.
        _agent = new AgentServices(AgentServices.Settings(_port));
    }

    public void Dispose()
    {
        // The agent is disposed before the kopia process is killed.
        _agent.Dispose();
        StandIns.Stop(_kopia);
    }

    private async Task<SourceStatusDto> NewSourceAsync()
    {
        var folder = StandIns.NewTempDir();
        File.WriteAllText(Path.Combine(folder, "f.txt"), "dati");
        var kopia = _agent.Get<KopiaApiClient>();
        await kopia.CreateSourceAsync(folder);
        // The resolved user and host are kept on the DTO because listing snapshots needs the full
        // path, user and host identity.
        var (user, host) = await kopia.ResolveSourceIdentityAsync(null, null);
        return new SourceStatusDto { Path = folder, UserName = user, Host = host };
    }

    private async Task<KopiaSnapshotInfo> WaitForSnapshotAsync(SourceStatusDto source)
    {
        // At most 100 polls 100 ms apart, about 10 seconds, before TimeoutException. The first
        // listed snapshot is returned as soon as the list is not empty.
        for (var i = 0; i < 100; i++)
        {
            var list = await _agent.Get<KopiaApiClient>().ListSnapshotsAsync(source.Path, source.UserName, source.Host);
            if (list.Count > 0) return list[0];
            await Task.Delay(100);
        }
        throw new TimeoutException("no snapshot");
    }

    [Fact]
    public async Task DueFullReReadRunsAndIsRecordedWithItsKindAndNextDate()
    {
        var source = await NewSourceAsync();
        var kopia = _agent.Get<KopiaApiClient>();
        // A snapshot of the same source finished just before the re-read is not the re-read's own.
        await kopia.TriggerSnapshotAsync(source.Path, source.UserName, source.Host);
        var earlier = await WaitForSnapshotAsync(source);
        var fullHash = _agent.Get<FullHashSnapshotService>();
        // The hub switches the job on through the heartbeat response.
        await _agent.Get<HubEnrollmentService>().ApplyHeartbeatResponseAsync(new AgentPersistedState(),
            new HeartbeatResponse { ServerTime = DateTimeOffset.UtcNow, FullHashEnabled = true, FullHashIntervalDays = 7 },
            _agent.Get<HubApiClient>(), CancellationToken.None);

        // Only this source is passed; once the heartbeat has enabled full hashing, the scheduled
        // run is expected to have taken the re-read by the time it returns, since no polling
        // follows.
        await _agent.Get<SnapshotScheduleService>().TryRunScheduledAsync([source]);

        var snapshot = Assert.Single(await kopia.ListSnapshotsAsync(source.Path, source.UserName, source.Host), s => s.Id != earlier.Id);
        // Describe looks up the trigger kind recorded for this path and snapshot start time.
        Assert.Equal(SnapshotTriggerKinds.FullHash, _agent.Get<SnapshotTriggerStore>().Describe(source.Path, snapshot.StartTime));
        fullHash.ApplyTo(source);
        // ApplyTo fills the DTO: the last re-read time is the snapshot's end time, not its start.
        Assert.Equal(snapshot.EndTime, source.LastFullHashUtc);
        Assert.Null(source.FullHashError);
        // The next date is the last one plus FullHashIntervalDays from the heartbeat, 7 days. So
        // it is not due at now plus 6 days but is due at now plus 8.
        Assert.Equal(source.LastFullHashUtc!.Value.AddDays(7), source.NextFullHashUtc);
        Assert.False(fullHash.IsDue(source, DateTimeOffset.UtcNow.AddDays(6)));
        Assert.True(fullHash.IsDue(source, DateTimeOffset.UtcNow.AddDays(8)));
        Assert.Equal(source.Path, Assert.Single(fullHash.GetJobStatuses([source])).Path);
        // A source the agent no longer has is not listed.
        Assert.Empty(fullHash.GetJobStatuses([]));
    }

    [Fact]
    public async Task OverdueSourceGetsACatchUpSnapshotButNotWhileAnUploadRuns()
    {
        var source = await NewSourceAsync();
        source.SnapshotIntervalSeconds = 3600;
        // Interval 3600 s with the last complete snapshot 3 hours ago makes the source overdue by
        // two intervals.
        source.LastCompleteSnapshotUtc = DateTimeOffset.UtcNow.AddHours(-3);
        // A second source that is uploading is in the same list; the first run is expected to
        // start no snapshot for any source.
        var busy = new SourceStatusDto { Path = "/altro", Uploading = true };
        var schedule = _agent.Get<SnapshotScheduleService>();

        await schedule.TryRunScheduledAsync([source, busy]);
        // The pause gives a wrongly started snapshot time to show up before the list is checked
        // for being empty.
        await Task.Delay(500);
        Assert.Empty(await _agent.Get<KopiaApiClient>().ListSnapshotsAsync(source.Path, source.UserName, source.Host));

        // Without the uploading source, the same overdue source gets its catch-up, recorded as
        // Recovery.
        await schedule.TryRunScheduledAsync([source]);
        var snapshot = await WaitForSnapshotAsync(source);
        Assert.Equal(SnapshotTriggerKinds.Recovery, _agent.Get<SnapshotTriggerStore>().Describe(source.Path, snapshot.StartTime));
    }

    [Fact]
    public async Task SavedScheduleFillsASourceWhosePolicyHasNone()
    {
        var source = await NewSourceAsync();
        var schedules = _agent.Get<SourceScheduleStore>();
        // The saved schedule holds a 7200 s interval and one time of day, 8:30, keyed by path,
        // user and host.
        schedules.Remember(source.Path, source.UserName!, source.Host!, new KopiaPolicy
        {
            Scheduling = new KopiaSchedulingPolicy { IntervalSeconds = 7200, TimeOfDay = [new KopiaTimeOfDay { Hour = 8, Min = 30 }] },
        });
        var kopiaSource = Assert.Single(await _agent.Get<KopiaApiClient>().GetSourcesAsync());

        // The interval and times checked next come from the saved schedule, as the test name says
        // this source's policy has none.
        var dto = await SourcePolicyEnricher.BuildAsync(kopiaSource, _agent.Get<KopiaApiClient>(), schedules,
            _agent.Get<SnapshotTriggerStore>(), NullLogger.Instance, CancellationToken.None);
        Assert.Equal(7200, dto.SnapshotIntervalSeconds);
        // Hour 8 and minute 30 come out zero-padded as "08:30".
        Assert.Equal("08:30", dto.SnapshotScheduleTimes);

        schedules.Forget(source.Path);
        var forgotten = new SourceStatusDto { Path = source.Path };
        // After Forget, ApplyIfMissing has nothing saved for the path, so the interval stays null.
        schedules.ApplyIfMissing(forgotten);
        Assert.Null(forgotten.SnapshotIntervalSeconds);
    }
}
