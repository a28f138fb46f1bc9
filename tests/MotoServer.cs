using System.Diagnostics;

namespace KopiaCentral.Tests;

/// <summary>
/// An S3 stand-in for the tests: moto_server on a free 127.0.0.1 port, with Debian's flask_cors on
/// its PYTHONPATH. The SDK is pointed at it by AWS_ENDPOINT_URL_S3.
/// </summary>
public sealed class MotoServer : IDisposable
{
    public int Port { get; } = StandIns.FreePort();
    private readonly Process _server;
    private readonly HttpClient _http = new();

    public MotoServer()
    {
        var pythonPath = StandIns.NewTempDir();
        Directory.CreateSymbolicLink(Path.Combine(pythonPath, "flask_cors"), "/usr/lib/python3/dist-packages/flask_cors");
        var psi = new ProcessStartInfo("moto_server") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in new[] { "-H", "127.0.0.1", "-p", Port.ToString() }) psi.ArgumentList.Add(a);
        psi.Environment["PYTHONPATH"] = pythonPath;
        _server = Process.Start(psi)!;
        // Empty handlers still drain both pipes, so the server never blocks on full output
        // buffers.
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        StandIns.WaitForPort(Port);
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", Url);
        _http.BaseAddress = new Uri(Url + "/");
    }

    public string Url => $"http://127.0.0.1:{Port}";

    public string NewBucket()
    {
        // "b" plus 12 lowercase hex digits from the Guid gives a unique name that starts with a
        // letter; a PUT on that path creates the bucket.
        var name = "b" + Guid.NewGuid().ToString("N")[..12];
        _http.PutAsync(name, null).Result.EnsureSuccessStatusCode();
        return name;
    }

    public void Dispose()
    {
        _http.Dispose();
        StandIns.Stop(_server);
    }
}
