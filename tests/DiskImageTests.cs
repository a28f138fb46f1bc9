/*
 * Runs the disk image commands through AgentServices, with the image tool set to the volume-image
 * stub built in the repository and images written to a new output folder for each test. The
 * constructor creates a folder named "C:" with a file in it, so volume C: exists and Q: does not.
 * Each test first sends disk-image-configure with its volumes, then runs, estimates or deletes and
 * checks the files, the recorded runs and the agent state.
 */
using System.Text.Json;
using KopiaCentral.Agent;

namespace KopiaCentral.Tests;

public sealed class DiskImageTests : IDisposable
{
    private readonly AgentServices _agent;
    private readonly string _output = StandIns.NewTempDir();

    public DiskImageTests()
    {
        var settings = AgentServices.Settings(kopiaPort: 1);
        // The path points at the stub's Debug build output, so that project has to be built before
        // these tests run.
        settings["DiskImage:ImageToolPath"] = Path.Combine(StandIns.RepoRoot, "stubs", "volume-image", "bin", "Debug", "net10.0", "volume-image");
        _agent = new AgentServices(settings);
        // Off Windows the volume "C:" is the folder of that name in the current directory.
        var volume = Path.GetFullPath("C:" + Path.DirectorySeparatorChar);
        Directory.CreateDirectory(Path.Combine(volume, "Users"));
        File.WriteAllText(Path.Combine(volume, "Users", "doc.txt"), "contenuto del volume");
    }

    public void Dispose() => _agent.Dispose();

    /// <summary>
    /// keepCount 2 and the output override apply to every test; enabled stays false while commands
    /// are sent by hand.
    /// </summary>
    private Task<(bool success, string message)> ConfigureAsync(params string[] volumes) =>
        _agent.RunAsync("disk-image-configure", new { enabled = false, volumes, keepCount = 2, outputDirectoryOverride = _output });

    [Fact]
    public async Task RunWritesAnImagePerVolumeKeepsTheNewestAndRecordsTheRun()
    {
        Assert.True((await ConfigureAsync("C:")).success);
        // Two older generations of C: are already there; KeepCount 2 leaves the newest old one.
        File.WriteAllText(Path.Combine(_output, "disk_C_20200101_020000.vhdx"), "old");
        File.WriteAllText(Path.Combine(_output, "disk_C_20200102_020000.vhdx"), "less old");

        var (ok, message) = await _agent.RunAsync("disk-image-run");

        Assert.True(ok, message);
        Assert.StartsWith("Immagine disco OK", message);
        // The names share a fixed-width stamp format, so sorting them by name puts the old image
        // first and the new one second.
        var images = Directory.GetFiles(_output, "disk_C_*.vhdx").Select(Path.GetFileName).Order().ToList();
        Assert.Equal(2, images.Count);
        Assert.Equal("disk_C_20200102_020000.vhdx", images[0]);
        Assert.Matches(@"^disk_C_\d{8}_\d{6}\.vhdx$", images[1]);
        // The stub writes a zip archive under the .vhdx name, and it must hold doc.txt from the
        // volume folder.
        using (var zip = System.IO.Compression.ZipFile.OpenRead(Path.Combine(_output, images[1]!)))
            Assert.Contains(zip.Entries, e => e.FullName.EndsWith("doc.txt"));

        // The run is recorded both in the service's status and in the agent state, each with the
        // new image's full path.
        var status = _agent.Get<DiskImageService>().GetStatus();
        var run = Assert.Single(status.RecentRuns!);
        Assert.True(run.Success);
        Assert.Equal(Path.Combine(_output, images[1]!), Assert.Single(run.ImageFiles));
        Assert.NotNull(status.LastImageUtc);
        Assert.Equal(Path.Combine(_output, images[1]!), _agent.Get<AgentStateStore>().Load()!.LastDiskImagePath);
    }

    [Fact]
    public async Task EstimateReportsEachVolumeAndAMissingOne()
    {
        await ConfigureAsync("C:", "Q:");
        var (ok, json) = await _agent.RunAsync("disk-image-estimate");

        Assert.True(ok, json);
        using var doc = JsonDocument.Parse(json);
        Assert.Equal(_output, doc.RootElement.GetProperty("destination").GetString());
        var volumes = doc.RootElement.GetProperty("volumes").EnumerateArray().ToList();
        // Every configured volume is listed with a missing flag: false for C:, true for Q:.
        Assert.False(volumes.Single(v => v.GetProperty("volume").GetString() == "C:").GetProperty("missing").GetBoolean());
        Assert.True(volumes.Single(v => v.GetProperty("volume").GetString() == "Q:").GetProperty("missing").GetBoolean());
    }

    [Fact]
    public async Task RunWithOnlyAMissingVolumeFailsAndIsRecorded()
    {
        await ConfigureAsync("Q:");
        var (ok, message) = await _agent.RunAsync("disk-image-run");

        Assert.False(ok);
        Assert.Contains("Q: (non trovato)", message);
        Assert.False(Assert.Single(_agent.Get<DiskImageService>().GetStatus().RecentRuns!).Success);
    }

    [Fact]
    public async Task AFailureBeforeTheImagingStartsDoesNotBlockTheNextRun()
    {
        await ConfigureAsync("C:");
        var stateFile = Path.Combine(_agent.Root, "state", "agent-state.json");
        // A directory at the path of the state file makes the first run fail before imaging
        // starts; once it is removed, the second run has to succeed, so the failure leaves nothing
        // that blocks it.
        Directory.CreateDirectory(stateFile);
        Assert.False((await _agent.RunAsync("disk-image-run")).success);

        Directory.Delete(stateFile);
        var (ok, message) = await _agent.RunAsync("disk-image-run");
        Assert.True(ok, message);
    }

    [Fact]
    public async Task DeleteRemovesAnImageOfTheOutputFolderOnly()
    {
        await ConfigureAsync("C:");
        var image = Path.Combine(_output, "disk_C_20240101_020000.vhdx");
        File.WriteAllText(image, "x");
        var elsewhere = Path.Combine(StandIns.NewTempDir(), "disk_C_20240101_020000.vhdx");
        File.WriteAllText(elsewhere, "x");

        Assert.True((await _agent.RunAsync("disk-image-delete", new { path = image })).success);
        Assert.False(File.Exists(image));
        // A file of the same name in another folder is refused and stays in place.
        Assert.False((await _agent.RunAsync("disk-image-delete", new { path = elsewhere })).success);
        Assert.True(File.Exists(elsewhere));
    }
}
