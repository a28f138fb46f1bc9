using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace KopiaCentral.Tests;

/// <summary>Runs alone: the agent's watchdog may stop any process named kopia.</summary>
[CollectionDefinition(nameof(EndToEndTests), DisableParallelization = true)]
public sealed class EndToEndCollection;

[Collection(nameof(EndToEndTests))]
public sealed class EndToEndTests : IDisposable
{
    private readonly List<Process> _processes = [];
    private readonly HttpClient _hub = new();

    public void Dispose()
    {
        _hub.Dispose();
        _processes.ForEach(StandIns.Stop);
    }

    private static async Task<T> WaitForAsync<T>(Func<Task<T?>> probe, string what) where T : class
    {
        for (var i = 0; i < 240; i++)
        {
            if (await probe() is { } found) return found;
            await Task.Delay(250);
        }
        throw new TimeoutException(what);
    }

    private async Task<JsonObject> RunCommandAsync(Guid agentId, string type, object payload)
    {
        var queued = await _hub.PostAsJsonAsync($"admin/agents/{agentId}/commands", new { type, payload });
        var id = (await queued.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<Guid>();
        return await WaitForAsync(async () =>
            (await _hub.GetFromJsonAsync<JsonObject>($"admin/commands/{id}"))!["result"] as JsonObject, type + " result");
    }

    [Fact]
    public async Task StartedAgentRunsHubCommandsAndReportsTheSnapshot()
    {
        var hubPort = StandIns.FreePort();
        _processes.Add(StandIns.StartHub(hubPort));
        _hub.BaseAddress = new Uri($"http://127.0.0.1:{hubPort}/");
        var kopiaPort = StandIns.FreePort();
        var (agent, _) = StandIns.StartAgent(new()
        {
            ["Agent__HubUrl"] = $"http://127.0.0.1:{hubPort}",
            ["Agent__EnrollmentToken"] = "tok-1",
            ["Agent__HeartbeatSeconds"] = "5",
            ["Kopia__KopiaExecutablePath"] = StandIns.KopiaExecutable,
            ["Kopia__ConfigFile"] = StandIns.NewRepositoryConfig(),
            ["Kopia__RepositoryPassword"] = "repo-pass",
            ["Kopia__ServerAddress"] = $"127.0.0.1:{kopiaPort}",
            ["Kopia__ControlPassword"] = "ctl-pass",
            ["Kopia__UiPassword"] = "ui-pass",
            ["LocalDashboard__Password"] = "segreta",
        }, StandIns.FreePort());
        _processes.Add(agent);

        var enrolled = await WaitForAsync(async () =>
            (await _hub.GetFromJsonAsync<JsonArray>("admin/agents"))!.FirstOrDefault(a => a!["lastHeartbeatUtc"] is not null), "heartbeat");
        var agentId = enrolled!["agentId"]!.GetValue<Guid>();
        var first = await _hub.GetFromJsonAsync<JsonObject>($"admin/agents/{agentId}/heartbeat");
        Assert.True((bool)first!["kopiaConnected"]!);

        var folder = StandIns.NewTempDir();
        File.WriteAllBytes(Path.Combine(folder, "dati.bin"), new byte[4096]);
        var created = await RunCommandAsync(agentId, "create-source", new { path = folder });
        Assert.True((bool)created["success"]!, (string?)created["message"]);
        // The hub addresses the source as the heartbeat reports it.
        var listed = await WaitForAsync(async () =>
            (await _hub.GetFromJsonAsync<JsonObject>($"admin/agents/{agentId}/heartbeat"))!["sources"]!.AsArray()
                .FirstOrDefault(s => (string?)s!["path"] == folder), "source in heartbeat");
        Assert.Equal(86400, (long)listed!["snapshotIntervalSeconds"]!);
        var triggered = await RunCommandAsync(agentId, "trigger-snapshot",
            new { path = folder, userName = (string?)listed["userName"], host = (string?)listed["host"] });
        Assert.True((bool)triggered["success"]!, (string?)triggered["message"]);

        var snapshot = await WaitForAsync(async () =>
        {
            var heartbeat = await _hub.GetFromJsonAsync<JsonObject>($"admin/agents/{agentId}/heartbeat");
            return heartbeat!["snapshots"]!.AsArray().FirstOrDefault(s => (string?)s!["path"] == folder);
        }, "snapshot in heartbeat");
        Assert.Equal(4096, (long)snapshot!["sizeBytes"]!);
        await WaitForAsync(async () =>
            (await _hub.GetFromJsonAsync<JsonObject>($"admin/agents/{agentId}/heartbeat"))!["sources"]!.AsArray()
                .FirstOrDefault(s => (string?)s!["path"] == folder && (string?)s["lastSnapshotTriggeredBy"] == "manual"), "manual trigger");
    }
}
