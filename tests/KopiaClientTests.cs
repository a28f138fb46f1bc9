using System.Diagnostics;
using System.Text.Json;
using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;
using Microsoft.Extensions.DependencyInjection;

namespace KopiaCentral.Tests;

public sealed class KopiaClientTests : IDisposable
{
    private readonly int _port = StandIns.FreePort();
    private readonly string _config = StandIns.NewRepositoryConfig();
    /// <summary>
    /// Nullable and reassignable because the CSRF test replaces the process; Dispose stops
    /// whichever one is current.
    /// </summary>
    private Process? _kopia;

    public KopiaClientTests() => _kopia = StandIns.StartKopia(_port, _config);

    public void Dispose() => StandIns.Stop(_kopia);

    private KopiaApiClient NewClient(string uiPassword = "ui-pass", string controlPassword = "ctl-pass")
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.Configure<KopiaServerOptions>(o =>
        {
            o.BaseUrl = $"http://127.0.0.1:{_port}";
            o.ServerAddress = $"127.0.0.1:{_port}";
            o.ControlPassword = controlPassword;
            o.UiPassword = uiPassword;
        });
        services.AddKopiaApiClient();
        return services.BuildServiceProvider().GetRequiredService<KopiaApiClient>();
    }

    [Fact]
    public async Task CreatedSourceIsSnapshottedWithItsSize()
    {
        var folder = StandIns.NewTempDir();
        // 1000 bytes at the top plus 234 in a subfolder add up to the 1234 expected, so the size
        // check covers nested files.
        File.WriteAllBytes(Path.Combine(folder, "a.bin"), new byte[1000]);
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllBytes(Path.Combine(folder, "sub", "b.bin"), new byte[234]);
        var kopia = NewClient();

        Assert.True((await kopia.GetStatusAsync())!.Connected);
        await kopia.CreateSourceAsync(folder);
        // Called with null, null, it returns the user and host that identify sources on this
        // server; the trigger and the listing use them.
        var (user, host) = await kopia.ResolveSourceIdentityAsync(null, null);
        await kopia.TriggerSnapshotAsync(folder, user, host);

        IReadOnlyList<KopiaSnapshotInfo> snapshots = [];
        // The snapshot finishes after the trigger returns, so the list is polled up to 50 times
        // every 100 ms, about 5 seconds. If it is still empty after that, Assert.Single fails.
        for (var i = 0; i < 50 && snapshots.Count == 0; i++)
        {
            await Task.Delay(100);
            snapshots = await kopia.ListSnapshotsAsync(folder, user, host);
        }

        var snapshot = Assert.Single(snapshots);
        Assert.Equal(1234, snapshot.SizeBytes);
        Assert.Equal(0, snapshot.ErrorCount);
        var source = Assert.Single(await kopia.GetSourcesAsync());
        Assert.Equal(folder, source.Source!.Path);
        Assert.Equal(1234, source.LastSnapshot!.SizeBytes);
    }

    [Fact]
    public async Task MergedPolicyRoundTripsWithUnmodelledFields()
    {
        var folder = StandIns.NewTempDir();
        var kopia = NewClient();
        await kopia.CreateSourceAsync(folder);
        var (user, host) = await kopia.ResolveSourceIdentityAsync(null, null);
        // keepLatest is a modelled retention field, while actions and scheduling.cron are not
        // modelled and land in the Extra dictionaries.
        var existing = JsonSerializer.Deserialize<KopiaPolicy>(
            """{"retention":{"keepLatest":3},"actions":{"beforeSnapshotRoot":{"script":"x"}},"scheduling":{"cron":["0 1 * * *"]}}""")!;
        var merged = KopiaPolicyMerger.Merge(existing, new SetPolicyPayload { Path = folder, SnapshotInterval = "2h", SnapshotTime = "08:30", KeepDaily = 7 });
        await kopia.SetPolicyAsync(folder, merged, user, host);

        // The policy is read back from the server, so each check below covers both the merge and
        // the round trip.
        var read = (await kopia.GetEffectivePolicyAsync(folder, user, host))!;
        // The existing keepLatest 3 survives, keepDaily 7 is added, and the unmodelled script and
        // cron values come back unchanged.
        Assert.Equal(3, read.Retention!.KeepLatest);
        Assert.Equal(7, read.Retention.KeepDaily);
        Assert.Equal("x", read.Extra!["actions"].GetProperty("beforeSnapshotRoot").GetProperty("script").GetString());
        Assert.Equal("0 1 * * *", read.Scheduling!.Extra!["cron"][0].GetString());
        var dto = new SourceStatusDto { Path = folder };
        KopiaPolicyMerger.ApplyToSource(dto, read);
        // ApplyToSource turns the interval "2h" into 2 × 3600 = 7200 seconds and passes "08:30"
        // through as the schedule times.
        Assert.Equal(7200, dto.SnapshotIntervalSeconds);
        Assert.Equal("08:30", dto.SnapshotScheduleTimes);
    }

    [Fact]
    public async Task StaleCsrfTokenIsFetchedAgainAndTheCallRetried()
    {
        var folder = StandIns.NewTempDir();
        var kopia = NewClient();
        await kopia.CreateSourceAsync(folder);

        // A restarted server hands out a new token: the cached one is refused once.
        StandIns.Stop(_kopia);
        _kopia = StandIns.StartKopia(_port, _config);
        var other = StandIns.NewTempDir();
        await kopia.CreateSourceAsync(other);
        Assert.Equal(2, (await kopia.GetSourcesAsync()).Count);
    }

    [Fact]
    public async Task WrongPasswordsFailWithTheAuthenticationMessage()
    {
        // Both passwords are wrong; the error must name the 401 failure and mention "porta fissa".
        var kopia = NewClient(uiPassword: "wrong", controlPassword: "wrong-too");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => kopia.GetStatusAsync());
        Assert.Contains("autenticazione fallita (401)", ex.Message);
        Assert.Contains("porta fissa", ex.Message);
    }
}
