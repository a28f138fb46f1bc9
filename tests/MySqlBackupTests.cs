/*
 * Runs the agent's MySQL commands against the shared MariaDbServer fixture, with a fresh
 * AgentServices and output folder for each test. ConfigureAsync must come first: it sends
 * mysql-configure with the fixture's port, the backup user, the databases shop and blog, and the
 * output folder. RunAsync then returns each command's success flag and message. State files under
 * the agent's root are written by hand or blocked to test resuming an interrupted run and
 * recovering from an early failure.
 */
using System.IO.Compression;
using System.Text.Json;
using KopiaCentral.Agent;

namespace KopiaCentral.Tests;

public sealed class MySqlBackupTests : IClassFixture<MariaDbServer>, IDisposable
{
    private readonly MariaDbServer _db;
    private readonly AgentServices _agent = new(AgentServices.Settings(kopiaPort: 1));
    private readonly string _output = StandIns.NewTempDir();

    public MySqlBackupTests(MariaDbServer db) => _db = db;

    public void Dispose() => _agent.Dispose();

    /// <summary>
    /// password and keepZipDays can be overridden, so one test can force a login failure and
    /// another a tighter pruning window.
    /// </summary>
    private Task<(bool success, string message)> ConfigureAsync(string password = "pw", int keepZipDays = 14) =>
        _agent.RunAsync("mysql-configure", new
        {
            enabled = true, host = "127.0.0.1", port = _db.Port, user = "backup", password,
            databases = new[] { "shop", "blog" }, outputDirectoryOverride = _output, keepZipDays,
        });

    [Fact]
    public async Task BackupWritesOneZipPerDatabaseThatRestores()
    {
        Assert.True((await ConfigureAsync()).success);
        var (ok, message) = await _agent.RunAsync("mysql-backup");

        Assert.True(ok, message);
        // Sorting the names puts blog before shop; each zip name starts with mysql_, then the
        // database name.
        var zips = Directory.GetFiles(_output, "mysql_*.zip").Select(Path.GetFileName).Order().ToList();
        Assert.Equal(2, zips.Count);
        Assert.StartsWith("mysql_blog_", zips[0]);
        Assert.StartsWith("mysql_shop_", zips[1]);

        string dump;
        // The shop zip's shop.sql is fed on standard input into a new database, proving the dump
        // restores; the two seeded rows must come back.
        using (var zip = ZipFile.OpenRead(Path.Combine(_output, zips[1]!)))
        using (var reader = new StreamReader(zip.GetEntry("shop.sql")!.Open()))
            dump = reader.ReadToEnd();
        // A random suffix keeps restores from different runs apart on the shared server.
        var restored = "restored_" + Guid.NewGuid().ToString("N")[..8];
        _db.Sql($"CREATE DATABASE {restored}");
        _db.Sql("", restored, input: dump);
        Assert.Equal("2", _db.Sql($"SELECT COUNT(*) FROM {restored}.orders").Trim());

        var run = Assert.Single(_agent.Get<MySqlRunHistoryStore>().List());
        Assert.True(run.Success);
    }

    [Fact]
    public async Task AFailureBeforeTheDumpsStartDoesNotBlockTheNextBackup()
    {
        await ConfigureAsync();
        var stateFile = Path.Combine(_agent.Root, "state", "agent-state.json");
        // A directory at the state file's path makes the run fail before any dump starts. Once it
        // is removed, the next backup must succeed, so the failed run left nothing that blocks it.
        Directory.CreateDirectory(stateFile);
        Assert.False((await _agent.RunAsync("mysql-backup")).success);

        Directory.Delete(stateFile);
        var (ok, message) = await _agent.RunAsync("mysql-backup");
        Assert.True(ok, message);
    }

    [Fact]
    public async Task ListLeavesSystemDatabasesOut()
    {
        await ConfigureAsync();
        var (ok, message) = await _agent.RunAsync("mysql-list-databases");

        Assert.True(ok, message);
        Assert.Contains("shop", message);
        Assert.Contains("blog", message);
        Assert.DoesNotContain("information_schema", message);
        Assert.DoesNotContain("performance_schema", message);
    }

    [Fact]
    public async Task WrongPasswordFailsWithTheServersMessage()
    {
        await ConfigureAsync(password: "sbagliata");
        var (ok, message) = await _agent.RunAsync("mysql-backup");

        Assert.False(ok);
        Assert.Contains("Access denied", message);
    }

    [Fact]
    public async Task InterruptedRunResumesWithoutRedoingFinishedZips()
    {
        await ConfigureAsync();
        var stamp = "20260101_020000";
        var done = Path.Combine(_output, $"mysql_shop_{stamp}.zip");
        File.WriteAllText(done, "zip già fatto");
        // The hand-written active run marks shop as done, pointing at a placeholder file, and
        // leaves blog pending under the same stamp.
        File.WriteAllText(Path.Combine(_agent.Root, "state", "mysql-active.json"), JsonSerializer.Serialize(new MySqlActiveRun
        {
            Trigger = "schedule",
            Stamp = stamp,
            StartedUtc = DateTimeOffset.UtcNow.AddMinutes(-10),
            OutputDirectory = _output,
            Databases = ["shop", "blog"],
            CompletedZips = { ["shop"] = done },
        }));

        await _agent.Get<MySqlBackupService>().TryRunScheduledAsync();

        // The placeholder is untouched, so shop was not redone. blog is written with the old
        // stamp, the active run is cleared, and the history holds one run with ResumeCount 1.
        Assert.Equal("zip già fatto", File.ReadAllText(done));
        Assert.True(File.Exists(Path.Combine(_output, $"mysql_blog_{stamp}.zip")));
        Assert.Null(_agent.Get<MySqlActiveRunStore>().Load());
        var run = Assert.Single(_agent.Get<MySqlRunHistoryStore>().List());
        Assert.Equal(1, run.ResumeCount);
    }

    [Fact]
    public async Task ZipsOlderThanKeepZipDaysArePruned()
    {
        await ConfigureAsync(keepZipDays: 7);
        var old = Path.Combine(_output, "mysql_shop_20200101_020000.zip");
        var recent = Path.Combine(_output, "mysql_shop_20260101_020000.zip");
        File.WriteAllText(old, "vecchio");
        File.WriteAllText(recent, "recente");
        // The creation times, 8 and 6 days back, fall either side of the 7-day limit; a normal
        // backup run must then delete only the older zip.
        File.SetCreationTimeUtc(old, DateTime.UtcNow.AddDays(-8));
        File.SetCreationTimeUtc(recent, DateTime.UtcNow.AddDays(-6));

        Assert.True((await _agent.RunAsync("mysql-backup")).success);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
    }
}
