using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace KopiaCentral.Tests;

/// <summary>Runs alone: the agent's watchdog may stop any process named kopia.</summary>
[CollectionDefinition(nameof(EndToEndTests), DisableParallelization = true)]
public sealed class EndToEndCollection;

[Collection(nameof(EndToEndTests))]
public sealed class EndToEndTests : IDisposable
{
    /// <summary>
    /// Every process StartAsync launches is added here, so Dispose stops them even when an
    /// assertion failed halfway through a test.
    /// </summary>
    private readonly List<Process> _processes = [];
    /// <summary>
    /// BaseAddress is set in StartAsync; HttpClient refuses property changes after its first
    /// request, so each test instance may call StartAsync only once.
    /// </summary>
    private readonly HttpClient _hub = new();

    public void Dispose()
    {
        _hub.Dispose();
        _processes.ForEach(StandIns.Stop);
    }

    /// <summary>
    /// Calls probe every 250 ms, up to 240 times, so it gives up after about a minute plus the
    /// probes' own time and throws a TimeoutException carrying what. A null result means "not yet",
    /// and any non-null object ends the wait. An exception thrown by probe is not retried; it
    /// propagates at once.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<Task<T?>> probe, string what) where T : class
    {
        for (var i = 0; i < 240; i++)
        {
            if (await probe() is { } found) return found;
            await Task.Delay(250);
        }
        throw new TimeoutException(what);
    }

    /// <summary>
    /// Queues a command, reads the id the hub assigned from the POST response, then polls the
    /// command record. While "result" is absent or JSON null, the as-cast yields null and polling
    /// goes on; the first JSON object found is returned.
    /// </summary>
    private async Task<JsonObject> RunCommandAsync(Guid agentId, string type, object payload)
    {
        var queued = await _hub.PostAsJsonAsync($"admin/agents/{agentId}/commands", new { type, payload });
        var id = (await queued.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<Guid>();
        return await WaitForAsync(async () =>
            (await _hub.GetFromJsonAsync<JsonObject>($"admin/commands/{id}"))!["result"] as JsonObject, type + " result");
    }

    /// <summary>
    /// Both fields are filled by StartAsync and stay empty strings until it runs.
    /// </summary>
    private string _agentFolder = "";
    private string _updates = "";

    /// <summary>Starts the hub stand-in and the agent, which starts the Kopia stand-in; waits for its first heartbeat.</summary>
    private async Task<Guid> StartAsync(bool withRepositoryPassword = true)
    {
        var hubPort = StandIns.FreePort();
        _updates = StandIns.NewTempDir();
        _processes.Add(StandIns.StartHub(hubPort, updatesFolder: _updates));
        _hub.BaseAddress = new Uri($"http://127.0.0.1:{hubPort}/");
        // The keys use the double-underscore form that .NET configuration reads as nested
        // sections, so Agent__HubUrl stands for Agent:HubUrl. A 5-second heartbeat keeps the
        // polling waits below short.
        var settings = new Dictionary<string, string>
        {
            ["Agent__HubUrl"] = $"http://127.0.0.1:{hubPort}",
            ["Agent__EnrollmentToken"] = "tok-1",
            ["Agent__HeartbeatSeconds"] = "5",
            ["Kopia__KopiaExecutablePath"] = StandIns.KopiaExecutable,
            ["Kopia__ConfigFile"] = StandIns.NewRepositoryConfig(),
            ["Kopia__ServerAddress"] = $"127.0.0.1:{StandIns.FreePort()}",
            ["Kopia__ControlPassword"] = "ctl-pass",
            ["Kopia__UiPassword"] = "ui-pass",
            ["LocalDashboard__Password"] = "segreta",
        };
        // Left out by the repository-password test, which supplies the password later through a
        // command instead.
        if (withRepositoryPassword) settings["Kopia__RepositoryPassword"] = "repo-pass";
        var (agent, folder) = StandIns.StartAgent(settings, StandIns.FreePort());
        _processes.Add(agent);
        _agentFolder = folder;

        // Enrolment alone is not enough: the wait ends only once an agent's lastHeartbeatUtc is
        // non-null. Each test starts its own hub, so the first such entry is this agent.
        var enrolled = await WaitForAsync(async () =>
            (await _hub.GetFromJsonAsync<JsonArray>("admin/agents"))!.FirstOrDefault(a => a!["lastHeartbeatUtc"] is not null), "heartbeat");
        return enrolled!["agentId"]!.GetValue<Guid>();
    }

    /// <summary>
    /// Reads the current lastHeartbeatUtc and waits until the hub shows a strictly later one. Only
    /// then does it fetch the heartbeat, so the report returned was made after whatever the test
    /// did just before. Single() requires exactly one registered agent. The probe returns "" only
    /// as a non-null marker.
    /// </summary>
    private async Task<JsonObject> NextHeartbeatAsync(Guid agentId)
    {
        var previous = (await _hub.GetFromJsonAsync<JsonArray>("admin/agents"))!.Single()!["lastHeartbeatUtc"]!.GetValue<DateTimeOffset>();
        await WaitForAsync(async () =>
            (await _hub.GetFromJsonAsync<JsonArray>("admin/agents"))!.Single()!["lastHeartbeatUtc"]!.GetValue<DateTimeOffset>() > previous
                ? "" : null, "next heartbeat");
        return (await _hub.GetFromJsonAsync<JsonObject>($"admin/agents/{agentId}/heartbeat"))!;
    }

    [Fact]
    public async Task StartedAgentRunsHubCommandsAndReportsTheSnapshot()
    {
        var agentId = await StartAsync();
        var first = await _hub.GetFromJsonAsync<JsonObject>($"admin/agents/{agentId}/heartbeat");
        Assert.True((bool)first!["kopiaConnected"]!);

        var folder = StandIns.NewTempDir();
        // 4096 zero bytes give a known size that the snapshot check below compares exactly.
        File.WriteAllBytes(Path.Combine(folder, "dati.bin"), new byte[4096]);
        var created = await RunCommandAsync(agentId, "create-source", new { path = folder });
        Assert.True((bool)created["success"]!, (string?)created["message"]);
        // The hub addresses the source as the heartbeat reports it.
        var listed = await WaitForAsync(async () =>
            (await _hub.GetFromJsonAsync<JsonObject>($"admin/agents/{agentId}/heartbeat"))!["sources"]!.AsArray()
                .FirstOrDefault(s => (string?)s!["path"] == folder), "source in heartbeat");
        // A new source is reported with 86400 seconds, one day, as its snapshot interval.
        Assert.Equal(86400, (long)listed!["snapshotIntervalSeconds"]!);
        // userName and host are copied from the heartbeat entry, so the trigger names the source
        // with the same identity the agent reported.
        var triggered = await RunCommandAsync(agentId, "trigger-snapshot",
            new { path = folder, userName = (string?)listed["userName"], host = (string?)listed["host"] });
        Assert.True((bool)triggered["success"]!, (string?)triggered["message"]);

        var snapshot = await WaitForAsync(async () =>
        {
            var heartbeat = await _hub.GetFromJsonAsync<JsonObject>($"admin/agents/{agentId}/heartbeat");
            return heartbeat!["snapshots"]!.AsArray().FirstOrDefault(s => (string?)s!["path"] == folder);
        }, "snapshot in heartbeat");
        Assert.Equal(4096, (long)snapshot!["sizeBytes"]!);
        // The last wait passes only once the source also records lastSnapshotTriggeredBy as
        // "manual".
        await WaitForAsync(async () =>
            (await _hub.GetFromJsonAsync<JsonObject>($"admin/agents/{agentId}/heartbeat"))!["sources"]!.AsArray()
                .FirstOrDefault(s => (string?)s!["path"] == folder && (string?)s["lastSnapshotTriggeredBy"] == "manual"), "manual trigger");
    }

    /// <summary>A zip of the Kopia stand-in's build whose executable carries the Windows name, plus a marker.</summary>
    private void PublishKopiaPackage()
    {
        var build = Path.GetDirectoryName(StandIns.KopiaExecutable)!;
        using var zip = ZipFile.Open(Path.Combine(_updates, "kopia.zip"), ZipArchiveMode.Create);
        foreach (var file in Directory.EnumerateFiles(build))
            zip.CreateEntryFromFile(file, "server/" + (Path.GetFileName(file) == "kopia" ? "kopia.exe" : Path.GetFileName(file)));
        zip.CreateEntry("server/package-marker.txt");
    }

    [Fact]
    public async Task UpdateKopiaReplacesTheRunningServerWhichAnswersAgain()
    {
        var agentId = await StartAsync();
        PublishKopiaPackage();

        var result = await RunCommandAsync(agentId, "update-kopia", new { });

        Assert.True((bool)result["success"]!, (string?)result["message"]);
        // After the update, the installed folder under the agent's state holds the package marker,
        // showing the package was unpacked there, and a kopia.bak file beside it.
        var installed = Path.Combine(_agentFolder, "state", "Kopia");
        Assert.True(File.Exists(Path.Combine(installed, "package-marker.txt")));
        Assert.True(File.Exists(Path.Combine(installed, "kopia.bak")));
        // The heartbeat taken after the update must still report kopiaConnected, which shows the
        // replaced server answers again.
        Assert.True((bool)(await NextHeartbeatAsync(agentId))["kopiaConnected"]!);
    }

    [Fact]
    public async Task UpdateAgentStagesAPackageWithTheAgentAndRefusesOneWithout()
    {
        var agentId = await StartAsync();
        // The first package holds only readme.txt and must be refused with a message naming
        // KopiaCentral.Agent.exe.
        using (var zip = ZipFile.Open(Path.Combine(_updates, "agent.zip"), ZipArchiveMode.Create))
            zip.CreateEntry("readme.txt");
        var refused = await RunCommandAsync(agentId, "update-agent", new { });
        Assert.False((bool)refused["success"]!);
        Assert.Contains("KopiaCentral.Agent.exe", (string?)refused["message"]);

        // ZipFile.Open in Create mode fails on an existing file, so the refused package is deleted
        // before the second one is built.
        File.Delete(Path.Combine(_updates, "agent.zip"));
        using (var zip = ZipFile.Open(Path.Combine(_updates, "agent.zip"), ZipArchiveMode.Create))
        {
            // The agent's own dll is stored under the exe name, which is enough to satisfy the
            // check that refused the first package.
            zip.CreateEntryFromFile(Path.Combine(_agentFolder, "KopiaCentral.Agent.dll"), "KopiaCentral.Agent.exe");
            // The writer is disposed at the end of the block, before the archive, so the settings
            // entry is flushed before the zip is written.
            using var settings = new StreamWriter(zip.CreateEntry("appsettings.json").Open());
            settings.Write("""{"Agent":{"HubUrl":"http://nuovo"},"Nuova":{"Chiave":1}}""");
        }
        var staged = await RunCommandAsync(agentId, "update-agent", new { });
        Assert.True((bool)staged["success"]!, (string?)staged["message"]);
        // Staging goes to a fixed folder under the system temp path, not under the agent folder.
        var staging = Path.Combine(Path.GetTempPath(), "KopiaCentral", "agent-staging");
        Assert.True(File.Exists(Path.Combine(staging, "KopiaCentral.Agent.exe")));
        // The packaged settings are merged: local values stay, new keys come in.
        var merged = JsonNode.Parse(File.ReadAllText(Path.Combine(staging, "appsettings.json")))!;
        Assert.Equal("http://127.0.0.1:5062", (string?)merged["Agent"]!["HubUrl"]);
        Assert.Equal(1, (int)merged["Nuova"]!["Chiave"]!);
    }

    [Fact]
    public async Task RepositoryPasswordIsCheckedByTheServerAndManagementFlagReachesTheHeartbeat()
    {
        // Started without a repository password, so the password sent below is the only one the
        // server checks.
        var agentId = await StartAsync(withRepositoryPassword: false);

        // The right password is tried first and reports "repository connesso"; the wrong one
        // afterwards fails with "non connesso".
        var right = await RunCommandAsync(agentId, "kopia-repository-configure", new { password = "repo-pass" });
        Assert.True((bool)right["success"]!, (string?)right["message"]);
        Assert.Contains("repository connesso", (string?)right["message"]);
        var wrong = await RunCommandAsync(agentId, "kopia-repository-configure", new { password = "sbagliata" });
        Assert.False((bool)wrong["success"]!);
        Assert.Contains("non connesso", (string?)wrong["message"]);

        // Turning management off must show as kopiaManagementEnabled false in a heartbeat sent
        // after the command.
        var off = await RunCommandAsync(agentId, "kopia-management-configure", new { enabled = false });
        Assert.True((bool)off["success"]!, (string?)off["message"]);
        Assert.False((bool)(await NextHeartbeatAsync(agentId))["kopiaManagementEnabled"]!);
    }
}
