using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using KopiaCentral.Agent;
using KopiaCentral.Contracts;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace KopiaCentral.Tests;

public sealed class HubTests : IDisposable
{
    /// <summary>
    /// Chosen at field initialisation, so the constructor can start the hub on it.
    /// </summary>
    private readonly int _port = StandIns.FreePort();
    private readonly Process _hubProcess;
    /// <summary>
    /// Holds hubs a test starts besides the main one, such as the migration target, so Dispose
    /// stops them too.
    /// </summary>
    private readonly List<Process> _others = [];
    private readonly AgentServices _agent;
    private readonly HttpClient _admin = new();

    public HubTests()
    {
        _hubProcess = StandIns.StartHub(_port);
        _admin.BaseAddress = new Uri($"http://127.0.0.1:{_port}/");
        _agent = new AgentServices(AgentServices.Settings(kopiaPort: 1, hubPort: _port));
    }

    public void Dispose()
    {
        _agent.Dispose();
        StandIns.Stop(_hubProcess);
        _others.ForEach(StandIns.Stop);
    }

    private T Get<T>() where T : notnull => _agent.Get<T>();

    [Fact]
    public async Task EnrolmentIsSavedAndTheHeartbeatReachesTheHub()
    {
        // EnrollAsync returns the agent id and API key, and both are also written to
        // state/agent-state.json under the agent's root.
        var state = await Get<HubEnrollmentService>().EnrollAsync(CancellationToken.None);

        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(_agent.Root, "state", "agent-state.json")))!;
        Assert.Equal(state.AgentId, (Guid)saved["AgentId"]!);
        Assert.False(string.IsNullOrEmpty((string?)saved["ApiKey"]));

        // The heartbeat is sent directly with the enrolled credentials. No command was queued, so
        // the reply carries none.
        var response = await Get<HubApiClient>().SendHeartbeatAsync(state.AgentId, state.ApiKey,
            new HeartbeatRequest { Hostname = "pc-test", Sources = [new SourceStatusDto { Path = "/data" }] }, CancellationToken.None);
        Assert.Empty(response.Commands);
        var heartbeat = await _admin.GetFromJsonAsync<JsonObject>($"admin/agents/{state.AgentId}/heartbeat");
        Assert.Equal("pc-test", (string?)heartbeat!["hostname"]);
        Assert.Equal("/data", (string?)heartbeat["sources"]![0]!["path"]);
    }

    [Fact]
    public async Task QueuedCommandIsPulledOnceAndItsResultArrives()
    {
        var state = await Get<HubEnrollmentService>().EnrollAsync(CancellationToken.None);
        var hub = Get<HubApiClient>();
        var queued = await _admin.PostAsJsonAsync($"admin/agents/{state.AgentId}/commands", new { type = "refresh", payload = new { } });
        var commandId = (await queued.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<Guid>();

        // The first pull returns the queued command with its id and type; the second pull is
        // empty, so the hub hands each pending command out only once.
        var pulled = await hub.PullPendingCommandsAsync(state.AgentId, state.ApiKey, CancellationToken.None);
        var command = Assert.Single(pulled.Commands);
        Assert.Equal(commandId, command.Id);
        Assert.Equal("refresh", command.Type);
        Assert.Empty((await hub.PullPendingCommandsAsync(state.AgentId, state.ApiKey, CancellationToken.None)).Commands);

        // Progress at 50 is reported before the result, and the command record then shows both:
        // the result's success and message, and a progress list whose first entry has percent 50.
        await hub.ReportCommandProgressAsync(state.AgentId, state.ApiKey, commandId, new CommandProgressRequest { Message = "a metà", Percent = 50 }, CancellationToken.None);
        await hub.ReportCommandResultAsync(state.AgentId, state.ApiKey, commandId, new CommandResultRequest { Success = true, Message = "fatto" }, CancellationToken.None);
        var record = await _admin.GetFromJsonAsync<JsonObject>($"admin/commands/{commandId}");
        Assert.True((bool)record!["result"]!["success"]!);
        Assert.Equal("fatto", (string?)record["result"]!["message"]);
        Assert.Equal(50, (int)record["progress"]![0]!["percent"]!);
    }

    [Fact]
    public async Task WrongApiKeyOrTokenIsRefused()
    {
        var state = await Get<HubEnrollmentService>().EnrollAsync(CancellationToken.None);
        var hub = Get<HubApiClient>();
        // With a wrong key, PullAgentSettingsAsync throws HubAuthException, while
        // TryAuthenticateAsync returns false instead of throwing.
        await Assert.ThrowsAsync<HubAuthException>(() => hub.PullAgentSettingsAsync(state.AgentId, "wrong", CancellationToken.None));
        Assert.False(await hub.TryAuthenticateAsync(state.AgentId, "wrong", CancellationToken.None));
        Assert.True(await hub.TryAuthenticateAsync(state.AgentId, state.ApiKey, CancellationToken.None));

        // A wrong enrollment token fails the single attempt the dashboard makes.
        Get<HubConnectionSettings>().SaveConnection(null, "not-the-token", forceReenroll: true);
        await Assert.ThrowsAsync<HubAuthException>(() => Get<HubEnrollmentService>().EnsureEnrolledAsync(CancellationToken.None));
    }

    [Fact]
    public async Task EnrolmentRetriesAHubThatDoesNotAnswerUntilTheAgentStops()
    {
        // The listener accepts connections but never answers. Port 0 lets the system pick a port,
        // which LocalEndpoint reports once Start has run.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using var agent = new AgentServices(AgentServices.Settings(kopiaPort: 1, hubPort: ((IPEndPoint)silent.LocalEndpoint).Port));
        // Built by hand only to give the client a 1-second timeout, so each attempt fails quickly;
        // the other dependencies come from the container.
        var hub = new HubApiClient(new HttpClient { Timeout = TimeSpan.FromSeconds(1) }, agent.Get<HubConnectionSettings>());
        var enrollment = new HubEnrollmentService(hub, agent.Get<HubConnectionSettings>(), agent.Get<AgentStateStore>(),
            agent.Get<ConnectionStatusService>(), agent.Get<FullHashSnapshotService>(), agent.Get<IOptions<AgentOptions>>(),
            NullLogger<HubEnrollmentService>.Instance);

        // Enrolment keeps retrying until the 3-second token cancels it. ThrowsAnyAsync also
        // accepts subclasses such as TaskCanceledException.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => enrollment.EnrollAsync(stop.Token));
        Assert.True(stop.IsCancellationRequested);
        // The failed attempts leave a last error beginning with "Registrazione Hub fallita" in the
        // connection status.
        Assert.StartsWith("Registrazione Hub fallita", agent.Get<ConnectionStatusService>().GetSnapshot().Hub.LastError);
    }

    [Fact]
    public async Task MigrationToASecondHubEnrolsThere()
    {
        var first = await Get<HubEnrollmentService>().EnrollAsync(CancellationToken.None);
        var secondPort = StandIns.FreePort();
        // The second hub is started with "tok-2", the token the old hub hands out below.
        _others.Add(StandIns.StartHub(secondPort, "tok-2"));

        // The old hub hands out the new address and token through the agent's settings.
        await _admin.PutAsJsonAsync($"admin/agents/{first.AgentId}/settings",
            new { migrateToUrl = $"http://127.0.0.1:{secondPort}", enrollmentToken = "tok-2" });
        var settings = await Get<HubApiClient>().PullAgentSettingsAsync(first.AgentId, first.ApiKey, CancellationToken.None);
        var connection = Get<HubConnectionSettings>();
        // SetHubUrl returns true because the URL changes; at the end the same URL with a trailing
        // slash returns false, so the two forms count as equal.
        Assert.True(connection.SetHubUrl(settings.MigrateToUrl!));
        var migrated = await Get<HubEnrollmentService>().MigrateToHubAsync(settings.EnrollmentToken, CancellationToken.None);

        // The second hub issues a new agent id, and the new URL becomes both the effective and the
        // saved hub URL. The second hub lists exactly this agent, and the new key authenticates
        // there.
        Assert.NotEqual(first.AgentId, migrated.AgentId);
        Assert.Equal($"http://127.0.0.1:{secondPort}", connection.EffectiveHubUrl);
        Assert.Equal($"http://127.0.0.1:{secondPort}", Get<AgentStateStore>().GetSavedHubUrl());
        using var second = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{secondPort}/") };
        var agents = await second.GetFromJsonAsync<JsonArray>("admin/agents");
        Assert.Equal(migrated.AgentId, (Guid)Assert.Single(agents!)!["agentId"]!);
        Assert.True(await Get<HubApiClient>().TryAuthenticateAsync(migrated.AgentId, migrated.ApiKey, CancellationToken.None));
        Assert.False(connection.SetHubUrl($"http://127.0.0.1:{secondPort}/"));
    }
}
