/*
 * Finds the repository root and launches the kopia and hub executables from stubs/ and the agent
 * build as child processes on loopback ports. The Start methods block in WaitForPort until a TCP
 * connect succeeds or 30 seconds pass. FreePort, NewTempDir and NewRepositoryConfig give each
 * caller a new port or a new folder under the temp path's kc-tests folder, so runs share no files.
 * Stop kills a started process with its whole tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace KopiaCentral.Tests;

/// <summary>Starts the stand-ins from stubs/ as processes, on free loopback ports.</summary>
internal static class StandIns
{
    /// <summary>
    /// Computed once when the class is first used. If no ancestor folder holds KopiaCentral.sln,
    /// the throw surfaces as a TypeInitializationException on every use of the class.
    /// </summary>
    public static string RepoRoot { get; } = FindRepoRoot();

    /// <summary>
    /// Paths point into the Debug net10.0 build output, so the stubs must be built in that
    /// configuration first.
    /// </summary>
    public static string KopiaExecutable => Path.Combine(RepoRoot, "stubs", "kopia", "bin", "Debug", "net10.0", "kopia");

    public static string HubExecutable => Path.Combine(RepoRoot, "stubs", "hub", "bin", "Debug", "net10.0", "hub");

    public static Process StartHub(int port, string enrollmentToken = "tok-1", string? updatesFolder = null)
    {
        var psi = new ProcessStartInfo(HubExecutable) { RedirectStandardError = true, RedirectStandardOutput = true };
        // Each argument goes through ArgumentList on its own, so paths with spaces need no
        // quoting. A null updatesFolder gets a fresh empty temp folder.
        foreach (var a in new[] { "--urls", $"http://127.0.0.1:{port}", "--EnrollmentToken", enrollmentToken, "--UpdatesFolder", updatesFolder ?? NewTempDir() })
            psi.ArgumentList.Add(a);
        var process = Process.Start(psi)!;
        WaitForPort(port);
        return process;
    }

    /// <summary>
    /// Starts the real agent (Program.cs) from a copy of its build output in a new folder, its
    /// content root, with settings given as environment variables ("Section__Key").
    /// </summary>
    public static (Process Process, string Folder) StartAgent(Dictionary<string, string> settings, int dashboardPort)
    {
        var folder = NewTempDir();
        var build = Path.Combine(RepoRoot, "KopiaCentral.Agent", "bin", "Debug", "net10.0");
        // Copies every file recursively and keeps its path relative to the build folder.
        foreach (var file in Directory.EnumerateFiles(build, "*", SearchOption.AllDirectories))
        {
            // Only the build: not the state of a try run from the same folder.
            if (Path.GetRelativePath(build, file).StartsWith("state" + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                continue;
            var target = Path.Combine(folder, Path.GetRelativePath(build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // The executable itself, as the service manager starts it: its folder is the install folder.
        var psi = new ProcessStartInfo(Path.Combine(folder, "KopiaCentral.Agent")) { RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = folder };
        // Keys in the "Section__Key" form are read by .NET configuration as Section:Key.
        foreach (var (key, value) in settings)
            psi.Environment[key] = value;
        // Set after the caller's settings, so these two overwrite any entries of the same name in
        // settings.
        psi.Environment["LocalDashboard__Enabled"] = "true";
        psi.Environment["LocalDashboard__Url"] = $"http://127.0.0.1:{dashboardPort}";
        var process = Process.Start(psi)!;
        // Output is redirected, so it is read asynchronously and thrown away, which keeps the
        // pipes drained while the agent writes to them.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The agent counts as started once its local dashboard accepts connections.
        WaitForPort(dashboardPort);
        return (process, folder);
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system choose a free port; it is read back from the bound
        // endpoint and the listener is then stopped.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string NewTempDir()
    {
        // The "N" format gives 32 hex digits with no hyphens.
        var dir = Path.Combine(Path.GetTempPath(), "kc-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A repository config file (filesystem storage) in a new folder.</summary>
    public static string NewRepositoryConfig()
    {
        var dir = NewTempDir();
        var config = Path.Combine(dir, "repository.config");
        // Serialises to {"storage":{"type":"filesystem","config":{"path":".../repo"}}}. The repo
        // folder sits beside the config file and is not created here.
        var storage = new { type = "filesystem", config = new { path = Path.Combine(dir, "repo") } };
        File.WriteAllText(config, System.Text.Json.JsonSerializer.Serialize(new { storage }));
        return config;
    }

    public static Process StartKopia(int port, string configFile, string password = "repo-pass")
    {
        var psi = new ProcessStartInfo(KopiaExecutable) { RedirectStandardError = true, RedirectStandardOutput = true };
        // The config file goes as one "--config-file=" token; the control and UI usernames and
        // passwords go as separate arguments.
        foreach (var a in new[]
                 {
                     $"--config-file={configFile}", "server", "start", "--address", $"http://127.0.0.1:{port}",
                     "--server-control-username", "server-control", "--server-control-password", "ctl-pass",
                     "--server-username", "kopia", "--server-password", "ui-pass", "--ui", "--insecure",
                 })
            psi.ArgumentList.Add(a);
        // The repository password reaches kopia through the KOPIA_PASSWORD environment variable,
        // not the command line.
        psi.Environment["KOPIA_PASSWORD"] = password;
        var process = Process.Start(psi)!;
        WaitForPort(port);
        return process;
    }

    public static void WaitForPort(int port)
    {
        // A 30 s deadline with a new TcpClient each attempt, disposed by using, and 100 ms between
        // failed attempts.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new TimeoutException($"nothing listens on port {port}");
    }

    public static void Stop(Process? process)
    {
        if (process is null) return;
        // Kill(true) ends the process and its children. InvalidOperationException is ignored, as
        // when no process is associated, and Dispose runs either way.
        try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        process.Dispose();
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binary folder; dir becomes null past the filesystem root, which
        // leads to the throw.
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "KopiaCentral.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("KopiaCentral.sln not found");
    }
}
