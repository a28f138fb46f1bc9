/*
 * Tests the agent's file-backed stores and settings helpers directly, with no host: each store
 * gets an options object and a HostingEnvironment whose content root is a new temporary folder. To
 * simulate a restart, a test builds a second store over the same environment and checks what it
 * reads back. Several tests check that path and name keys match regardless of case, and for folder
 * stats regardless of a trailing separator. Two tests cover the appsettings.json rewrite done at
 * startup and the merge done on update.
 */
using System.Text.Json.Nodes;
using KopiaCentral.Agent;
using KopiaCentral.Contracts;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace KopiaCentral.Tests;

public class AgentStoresTests
{
    /// <summary>
    /// Every call gives a new folder, so stores in different tests never see each other's files; a
    /// test that simulates a restart reuses one environment.
    /// </summary>
    private static HostingEnvironment NewEnv() => new() { ContentRootPath = StandIns.NewTempDir() };

    [Fact]
    public void SelfHealPinsTheFixedPortAndLeavesTheHubAlone()
    {
        var dir = StandIns.NewTempDir();
        var file = Path.Combine(dir, "appsettings.json");
        File.WriteAllText(file, """
            {"Agent":{"HubUrl":"http://hub.local:5062"},
             "Kopia":{"BaseUrl":"https://127.0.0.1:51515","AutoDiscoverPort":true,"AutoStartServer":false}}
            """);

        // Apply takes the folder and rewrites appsettings.json in place: the HTTPS base URL with
        // port discovery becomes HTTP on the same port with fixed-port mode and a server address,
        // while the hub URL and AutoStartServer false are kept.
        AgentStartupSelfHeal.Apply(dir);

        var root = JsonNode.Parse(File.ReadAllText(file))!;
        Assert.Equal("http://hub.local:5062", (string?)root["Agent"]!["HubUrl"]);
        var kopia = root["Kopia"]!;
        Assert.False((bool)kopia["AutoDiscoverPort"]!);
        Assert.True((bool)kopia["FixedPortMode"]!);
        Assert.Equal("http://127.0.0.1:51515", (string?)kopia["BaseUrl"]);
        Assert.Equal("127.0.0.1:51515", (string?)kopia["ServerAddress"]);
        Assert.False((bool)kopia["AutoStartServer"]!);
        // Idempotent: a second pass finds nothing to change.
        Assert.False(AgentAppsettingsUpdater.ApplyLocalMigrations(file));
    }

    [Fact]
    public void UpdateMergeKeepsLocalValuesAndAddsNewKeys()
    {
        var dir = StandIns.NewTempDir();
        File.WriteAllText(Path.Combine(dir, "appsettings.json"), """{"Agent":{"HubUrl":"http://mine"},"Kopia":{"UiPassword":"local"}}""");
        var packaged = Path.Combine(dir, "packaged.json");
        // The packaged file holds defaults and a placeholder password; the merge has to keep the
        // installed HubUrl and UiPassword and add only what is missing locally, HeartbeatSeconds
        // and the whole DiskImage section.
        File.WriteAllText(packaged, """{"Agent":{"HubUrl":"http://default","HeartbeatSeconds":30},"Kopia":{"UiPassword":"CHANGE_ME"},"DiskImage":{"KeepCount":2}}""");

        AgentAppsettingsUpdater.MergeForUpdate(dir, packaged);

        var root = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "appsettings.json")))!;
        Assert.Equal("http://mine", (string?)root["Agent"]!["HubUrl"]);
        Assert.Equal(30, (int)root["Agent"]!["HeartbeatSeconds"]!);
        Assert.Equal("local", (string?)root["Kopia"]!["UiPassword"]);
        Assert.Equal(2, (int)root["DiskImage"]!["KeepCount"]!);

        // An installed file that does not parse stops the merge and stays as it was.
        var broken = """{"Agent":{"HubUrl":"http://mine",}}""";
        File.WriteAllText(Path.Combine(dir, "appsettings.json"), broken);
        // The trailing comma makes the installed file invalid JSON, and the merge reports it with
        // InvalidOperationException; the check below compares the file's text exactly.
        Assert.Throws<InvalidOperationException>(() => AgentAppsettingsUpdater.MergeForUpdate(dir, packaged));
        Assert.Equal(broken, File.ReadAllText(Path.Combine(dir, "appsettings.json")));
    }

    [Fact]
    public void StateFileGivenAsABareNameLandsInTheWorkingFolder()
    {
        // A bare file name resolves against the process's current directory, not against the
        // temporary content root that NewEnv gives the store.
        var store = new AgentStateStore(Options.Create(new AgentOptions { StateFile = "agent-state-bare.json" }), NewEnv());
        Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), "agent-state-bare.json"), store.FilePath);
    }

    [Fact]
    public void PerFolderSettingsKeepOneEntryWhateverTheCaseAfterAReload()
    {
        var env = NewEnv();
        var cloud = new CloudArchiveConfigStore(Options.Create(new CloudArchiveOptions()), env);
        // Two saves of the same folder written in different case; the second, with Enabled false,
        // replaces the first, so exactly one entry with the value false is left.
        cloud.Save(new CloudArchiveConfigurePayload { SourcePaths = [new() { Path = @"C:\Data", Enabled = true }] }, updateSecret: false);
        cloud.Save(new CloudArchiveConfigurePayload { SourcePaths = [new() { Path = @"c:\data", Enabled = false }] }, updateSecret: false);
        Assert.False(Assert.Single(cloud.GetEffective().SourcePaths).Value);

        var folders = new FolderS3ConfigStore(env);
        // The second path differs in the case of the host part and has a trailing backslash, yet
        // it updates the same entry, so the stored count is the second call's 2.
        folders.RememberUpload(@"\\nas\docs", DateTimeOffset.UtcNow, 1, 10, null);
        folders.RememberUpload(@"\\NAS\docs\", DateTimeOffset.UtcNow, 2, 20, null);
        Assert.Equal(2, Assert.Single(folders.GetEffective().FolderStats).Value.LastFileCount);
    }

    [Fact]
    public void CloudArchiveQueueSurvivesARestartWithCaseInsensitiveSnapshotKeys()
    {
        var env = NewEnv();
        var first = new CloudArchiveQueueStore(env, NullLogger<CloudArchiveQueueStore>.Instance);
        // Update runs the function on the queue state and returns its result; here the result 0 is
        // not used.
        first.Update(s =>
        {
            s.Items.Add(new CloudArchiveQueueItem { Kind = "mysql", Files = ["/x/db.zip"] });
            s.AfterSnapshot[@"C:\Data"] = DateTimeOffset.UtcNow;
            return 0;
        });

        // A second store over the same content root reads what the first one wrote, as the agent
        // would after a restart.
        var second = new CloudArchiveQueueStore(env, NullLogger<CloudArchiveQueueStore>.Instance);
        Assert.Equal("/x/db.zip", second.Read(s => s.Items.Single().Files.Single()));
        // Remove returns true only when it finds the key, so this shows that the reloaded
        // dictionary still matches the lower-case path against the saved key.
        Assert.True(second.Update(s => s.AfterSnapshot.Remove(@"c:\data")));
    }

    [Fact]
    public void ActiveRunStoresSurviveARestartAndIgnoreAnUnreadableFile()
    {
        var env = NewEnv();
        new MySqlActiveRunStore(env, NullLogger<MySqlActiveRunStore>.Instance).Save(new MySqlActiveRun
        {
            Stamp = "20260301_020000",
            Databases = ["shop", "blog"],
            CompletedZips = { ["shop"] = "/out/shop.zip" },
        });
        var loaded = new MySqlActiveRunStore(env, NullLogger<MySqlActiveRunStore>.Instance).Load()!;
        Assert.Equal(["shop", "blog"], loaded.Databases);
        // Looking up "SHOP" finds the zip saved under "shop", so the reloaded CompletedZips
        // compares keys without regard to case.
        Assert.Equal("/out/shop.zip", loaded.CompletedZips["SHOP"]);

        var disk = new DiskImageActiveRunStore(env, NullLogger<DiskImageActiveRunStore>.Instance);
        // The store reads state/disk-image-active.json under the content root; on text that is not
        // JSON, Load gives null instead of throwing.
        File.WriteAllText(Path.Combine(env.ContentRootPath, "state", "disk-image-active.json"), "{ not json");
        Assert.Null(disk.Load());
    }

    [Fact]
    public void SnapshotTriggersAttributeOneSnapshotPerRequestAndPersist()
    {
        var env = NewEnv();
        var requested = DateTimeOffset.UtcNow;
        var store = new SnapshotTriggerStore(env);
        store.Remember("/data", "full-hash", requested);

        // Five seconds after the request falls inside the match window, so the run is put down to
        // the full-hash request.
        Assert.Equal("full-hash", store.Describe("/data", requested.AddSeconds(5)));
        // The request is used up: a later run is Kopia's own.
        Assert.Equal("kopia", store.Describe("/data", requested.AddHours(1)));
        // A new store over the same folder still puts the run five seconds after the request down
        // to full-hash, with the path given in upper case.
        Assert.Equal("full-hash", new SnapshotTriggerStore(env).Describe("/DATA", requested.AddSeconds(5)));

        store.Remember("/other", "manual", requested);
        // Forget drops a request before any run is matched to it, so a run five seconds later
        // counts as Kopia's own.
        store.Forget("/other", requested);
        Assert.Equal("kopia", store.Describe("/other", requested.AddSeconds(5)));
        // A request is not matched to a run outside its window.
        store.Remember("/late", "manual", requested);
        // The window plus one minute is past MatchWindow, so the remembered request is not used.
        Assert.Equal("kopia", store.Describe("/late", requested + SnapshotTriggerStore.MatchWindow + TimeSpan.FromMinutes(1)));
    }
}
