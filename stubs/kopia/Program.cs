// Stand-in for the Kopia backup server (the `kopia` executable and its REST API), which cannot be
// had here. It is started the way KopiaServerSupervisor starts the real one:
//   kopia [--config-file=F] server start --address http://127.0.0.1:PORT
//         --server-control-username U --server-control-password P
//         --server-username U2 --server-password P2 --ui --insecure
// and serves only what KopiaApiClient calls. Sources, policies and snapshots are kept in
// kopia-standin.json inside the repository folder named by the config file (storage.type
// filesystem, storage.config.path); a snapshot really walks the source folder and records its time,
// file count, total size and unreadable files. No data is copied: this is not a backup tool.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Parses the command line and refuses anything but server start. It then opens the Repository from
// the config file and KOPIA_PASSWORD, and serves the API behind a middleware that checks Basic
// credentials and the CSRF token. Each API route hands its work to Repository, which guards its
// JSON state with one lock and writes it to disk after each change.
var opts = ParseArgs(args);
if (!(args.Contains("server") && args.Contains("start")))
{
    Console.Error.WriteLine("kopia stand-in: only 'server start' is supported");
    return 1;
}

var repo = new Repository(opts.GetValueOrDefault("config-file"), Environment.GetEnvironmentVariable("KOPIA_PASSWORD"));
var csrf = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
var control = (opts.GetValueOrDefault("server-control-username") ?? "server-control", opts.GetValueOrDefault("server-control-password") ?? "");
var ui = (opts.GetValueOrDefault("server-username") ?? "kopia", opts.GetValueOrDefault("server-password") ?? "");

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls(opts.GetValueOrDefault("address") ?? "http://127.0.0.1:51515");
var app = builder.Build();

// Control API: control credentials. UI API: UI credentials, plus the CSRF token except to read
// the repository status.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "/";
    var isControl = path.StartsWith("/api/v1/control/", StringComparison.Ordinal);
    var (user, pass) = isControl ? control : ui;
    if (!BasicMatches(ctx.Request.Headers.Authorization.ToString(), user, pass))
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsync("not authorized");
        return;
    }

    if (!isControl && path.StartsWith("/api/", StringComparison.Ordinal) && path != "/api/v1/repo/status" &&
        ctx.Request.Headers["X-Kopia-Csrf-Token"].ToString() != csrf)
    {
        ctx.Response.StatusCode = 403;
        await ctx.Response.WriteAsync("invalid or missing csrf token");
        return;
    }

    await next();
});

app.MapGet("/", () => Results.Content(
    $"<!doctype html><html><head><meta name=\"kopia-csrf-token\" content=\"{csrf}\"></head><body>Kopia</body></html>",
    "text/html"));
app.MapGet("/api/v1/control/status", () => Results.Json(repo.Status()));
app.MapGet("/api/v1/repo/status", () => Results.Json(repo.Status()));
app.MapGet("/api/v1/control/sources", () => Results.Json(repo.Sources()));
app.MapGet("/api/v1/sources", () => Results.Json(repo.Sources()));
app.MapGet("/api/v1/snapshots", (string? path, string? userName, string? host, bool? all) =>
    Results.Json(new JsonObject { ["snapshots"] = repo.Snapshots(path, userName, host, all ?? false) }));
app.MapPost("/api/v1/sources", async (HttpRequest req) =>
{
    var body = await ReadBody(req);
    return repo.AddSource(body?["path"]?.GetValue<string>(), body?["createSnapshot"]?.GetValue<bool>() ?? false);
});
app.MapPost("/api/v1/snapshots/delete", async (HttpRequest req) =>
{
    var body = await ReadBody(req);
    return repo.DeleteSnapshots(body?["source"], body?["deleteSourceAndPolicy"]?.GetValue<bool>() ?? false);
});
app.MapPost("/api/v1/control/{action}", async (string action, HttpRequest req) =>
{
    var body = await ReadBody(req);
    return repo.Control(action, body?["source"]);
});
app.MapGet("/api/v1/policy", (string path, string? userName, string? host) => repo.GetPolicy(path, userName, host));
app.MapPut("/api/v1/policy", async (string path, string? userName, string? host, HttpRequest req) =>
    repo.PutPolicy(path, userName, host, await ReadBody(req)));

app.Run();
return 0;

static async Task<JsonNode?> ReadBody(HttpRequest req)
{
    try { return await JsonNode.ParseAsync(req.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }); }
    catch (JsonException) { return null; }
}

static bool BasicMatches(string header, string user, string pass)
{
    if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
    try { return Encoding.ASCII.GetString(Convert.FromBase64String(header[6..].Trim())) == $"{user}:{pass}"; }
    catch (FormatException) { return false; }
}

// Accepts "--name value" and "--name=value"; flags without a value map to "true".
static Dictionary<string, string> ParseArgs(string[] args)
{
    var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    for (var i = 0; i < args.Length; i++)
    {
        if (!args[i].StartsWith("--", StringComparison.Ordinal)) continue;
        var name = args[i][2..];
        var eq = name.IndexOf('=');
        if (eq >= 0) result[name[..eq]] = name[(eq + 1)..];
        else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) result[name] = args[++i];
        else result[name] = "true";
    }
    return result;
}

sealed class Repository
{
    private readonly object _gate = new();
    private readonly string? _configFile;
    private readonly string? _stateFile;
    private readonly string _userName = Environment.UserName;
    private readonly string _host = Environment.MachineName.ToLowerInvariant();
    private readonly bool _connected;
    private readonly string? _error;
    private readonly JsonObject _state;
    private readonly Dictionary<string, CancellationTokenSource> _running = new();

    public Repository(string? configFile, string? password)
    {
        _configFile = configFile;
        _state = new JsonObject { ["sources"] = new JsonArray(), ["policies"] = new JsonObject(), ["snapshots"] = new JsonArray() };
        try
        {
            if (string.IsNullOrWhiteSpace(configFile) || !File.Exists(configFile))
                throw new InvalidOperationException("repository not connected: no config file");
            var config = JsonNode.Parse(File.ReadAllText(configFile))!;
            // Only filesystem storage is accepted here, whereas Kopia also connects to object
            // stores such as S3, Azure Blob Storage or Google Cloud Storage. Any other type leaves
            // the server running but disconnected.
            if (config["storage"]?["type"]?.GetValue<string>() != "filesystem")
                throw new InvalidOperationException("repository not connected: only filesystem storage is supported");
            var repoDir = config["storage"]!["config"]!["path"]!.GetValue<string>();
            _userName = config["username"]?.GetValue<string>() ?? _userName;
            _host = config["hostname"]?.GetValue<string>() ?? _host;
            Directory.CreateDirectory(repoDir);
            _stateFile = Path.Combine(repoDir, "kopia-standin.json");
            if (File.Exists(_stateFile))
                _state = JsonNode.Parse(File.ReadAllText(_stateFile))!.AsObject();

            // The repository keeps a hash of its password: the first password opens it, a wrong one
            // leaves it disconnected.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? "")));
            if (string.IsNullOrEmpty(password))
                throw new InvalidOperationException("repository not connected: KOPIA_PASSWORD not set");
            if (_state["passwordHash"] is { } stored && stored.GetValue<string>() != hash)
                throw new InvalidOperationException("repository not connected: invalid repository password");
            _state["passwordHash"] = hash;
            Save();
            _connected = true;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            Console.Error.WriteLine("kopia stand-in: " + ex.Message);
        }
    }

    /// <summary>
    /// buildVersion is a fixed value here, where the real server reports the version of its own
    /// build.
    /// </summary>
    public JsonObject Status() => new()
    {
        ["connected"] = _connected,
        ["configFile"] = _configFile,
        ["storage"] = _connected ? "filesystem" : null,
        ["description"] = _connected ? "Repository in filesystem" : null,
        ["hostname"] = _host,
        ["username"] = _userName,
        ["buildVersion"] = "0.0.0-standin",
        ["initTaskError"] = _error,
    };

    public JsonObject Sources()
    {
        lock (_gate)
        {
            var list = new JsonArray();
            foreach (var s in SourceList())
            {
                var key = Key(s);
                var last = SnapshotList().Where(x => Key(x!["source"]!) == key).LastOrDefault();
                var interval = _state["policies"]![key]?["scheduling"]?["intervalSeconds"]?.GetValue<long>();
                var paused = s["paused"]?.GetValue<bool>() == true;
                list.Add(new JsonObject
                {
                    ["source"] = Identity(s),
                    ["status"] = paused ? "PAUSED" : _running.ContainsKey(key) ? "UPLOADING" : "IDLE",
                    ["lastSnapshot"] = last?.DeepClone(),
                    ["nextSnapshotTime"] = interval is > 0 && !paused
                        ? (last?["endTime"]?.GetValue<DateTimeOffset>() ?? DateTimeOffset.UtcNow).AddSeconds(interval.Value)
                        : null,
                });
            }
            return new JsonObject { ["sources"] = list, ["localUsername"] = _userName, ["localHost"] = _host };
        }
    }

    public JsonArray Snapshots(string? path, string? userName, string? host, bool all)
    {
        lock (_gate)
        {
            var matches = SnapshotList().Where(x =>
                (path is null || x!["source"]!["path"]!.GetValue<string>() == path) &&
                (userName is null || x!["source"]!["userName"]!.GetValue<string>() == userName) &&
                (host is null || x!["source"]!["host"]!.GetValue<string>() == host)).ToList();
            if (!all)
                matches = matches.GroupBy(x => Key(x!["source"]!)).Select(g => g.Last()).ToList();
            return new JsonArray(matches.Select(x => x!.DeepClone()).ToArray());
        }
    }

    public IResult AddSource(string? path, bool createSnapshot)
    {
        if (!_connected) return Results.BadRequest("repository not connected");
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return Results.BadRequest($"unable to find directory: {path}");
        var source = new JsonObject { ["path"] = Path.GetFullPath(path), ["userName"] = _userName, ["host"] = _host };
        lock (_gate)
        {
            if (SourceList().All(s => Key(s) != Key(source)))
                ((JsonArray)_state["sources"]!).Add(source);
            Save();
        }
        if (createSnapshot) StartSnapshot(source);
        return Results.Json(new JsonObject { ["snapshotted"] = createSnapshot });
    }

    public IResult DeleteSnapshots(JsonNode? source, bool deleteSourceAndPolicy)
    {
        if (source is null) return Results.BadRequest("source required");
        var key = Key(source);
        lock (_gate)
        {
            var known = SourceList().FirstOrDefault(s => Key(s) == key);
            if (known is null) return Results.NotFound($"source not found: {source["path"]}");
            var snapshots = (JsonArray)_state["snapshots"]!;
            foreach (var snap in snapshots.Where(x => Key(x!["source"]!) == key).ToList()) snapshots.Remove(snap);
            if (deleteSourceAndPolicy)
            {
                ((JsonArray)_state["sources"]!).Remove(known);
                _state["policies"]!.AsObject().Remove(key);
            }
            Save();
        }
        return Results.Json(new JsonObject());
    }

    public IResult Control(string action, JsonNode? source)
    {
        if (action == "refresh") return Results.Json(new JsonObject());
        if (source is null) return Results.BadRequest("source required");
        var key = Key(source);
        JsonObject? known;
        lock (_gate) known = SourceList().FirstOrDefault(s => Key(s) == key);
        if (known is null) return Results.NotFound($"source not found: {source["path"]}");
        switch (action)
        {
            case "trigger-snapshot":
                StartSnapshot(known);
                break;
            case "cancel-snapshot":
                lock (_gate) if (_running.TryGetValue(key, out var cts)) cts.Cancel();
                break;
            case "pause-source":
            case "resume-source":
                lock (_gate) { known["paused"] = action == "pause-source"; Save(); }
                break;
            default:
                return Results.NotFound($"unknown action {action}");
        }
        return Results.Json(new JsonObject());
    }

    public IResult GetPolicy(string path, string? userName, string? host)
    {
        lock (_gate)
        {
            var policy = _state["policies"]![PolicyKey(path, userName, host)];
            return policy is null ? Results.NotFound("policy not found") : Results.Json(policy.DeepClone());
        }
    }

    public IResult PutPolicy(string path, string? userName, string? host, JsonNode? policy)
    {
        if (policy is not JsonObject) return Results.BadRequest("policy body required");
        lock (_gate)
        {
            _state["policies"]![PolicyKey(path, userName, host)] = policy.DeepClone();
            Save();
        }
        return Results.Json(new JsonObject());
    }

    private void StartSnapshot(JsonObject source)
    {
        var key = Key(source);
        var cts = new CancellationTokenSource();
        lock (_gate)
        {
            if (_running.ContainsKey(key)) return;
            _running[key] = cts;
        }
        _ = Task.Run(() =>
        {
            var start = DateTimeOffset.UtcNow;
            long size = 0, files = 0;
            var errors = new JsonArray();
            string? incomplete = null;
            try
            {
                Walk(source["path"]!.GetValue<string>(), ref size, ref files, errors, cts.Token);
            }
            catch (OperationCanceledException)
            {
                incomplete = "canceled";
            }
            catch (Exception ex)
            {
                incomplete = ex.Message;
            }

            var summary = new JsonObject { ["size"] = size, ["files"] = files, ["numFailed"] = errors.Count, ["errors"] = errors };
            var snapshot = new JsonObject
            {
                ["id"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                ["source"] = Identity(source),
                ["description"] = "",
                ["startTime"] = start,
                ["endTime"] = DateTimeOffset.UtcNow,
                ["incomplete"] = incomplete,
                ["summary"] = summary,
                ["rootEntry"] = new JsonObject { ["summary"] = summary.DeepClone() },
            };
            lock (_gate)
            {
                ((JsonArray)_state["snapshots"]!).Add(snapshot);
                _running.Remove(key);
                Save();
            }
        });
    }

    private static void Walk(string dir, ref long size, ref long files, JsonArray errors, CancellationToken ct)
    {
        string[] entries;
        try { entries = Directory.GetFileSystemEntries(dir); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            errors.Add(new JsonObject { ["path"] = dir, ["error"] = "unable to read directory: " + ex.Message });
            return;
        }

        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            var info = new FileInfo(entry);
            // Symbolic links are skipped and not counted, whereas Kopia records them in a snapshot
            // as link entries.
            if (info.LinkTarget is not null) continue;
            if (info.Attributes.HasFlag(FileAttributes.Directory))
            {
                Walk(entry, ref size, ref files, errors, ct);
                continue;
            }

            try
            {
                using var stream = File.OpenRead(entry);
                var buffer = new byte[81920];
                while (stream.Read(buffer, 0, buffer.Length) > 0) ct.ThrowIfCancellationRequested();
                size += info.Length;
                files++;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                errors.Add(new JsonObject { ["path"] = entry, ["error"] = "unable to open file: " + ex.Message });
            }
        }
    }

    private IEnumerable<JsonObject> SourceList() => ((JsonArray)_state["sources"]!).Select(s => s!.AsObject());

    private IEnumerable<JsonNode?> SnapshotList() => (JsonArray)_state["snapshots"]!;

    private static JsonObject Identity(JsonNode s) => new()
    {
        ["host"] = s["host"]?.GetValue<string>(),
        ["userName"] = s["userName"]?.GetValue<string>(),
        ["path"] = s["path"]?.GetValue<string>(),
    };

    // A source named without user or host is the local one.
    private string Key(JsonNode s) =>
        $"{Or(s["userName"], _userName)}@{Or(s["host"], _host)}:{s["path"]?.GetValue<string>()}";

    private static string Or(JsonNode? value, string fallback) =>
        string.IsNullOrEmpty(value?.GetValue<string>()) ? fallback : value.GetValue<string>();

    private string PolicyKey(string path, string? userName, string? host) =>
        $"{userName ?? _userName}@{host ?? _host}:{path}";

    private void Save()
    {
        if (_stateFile is null) return;
        var tmp = _stateFile + ".tmp";
        File.WriteAllText(tmp, _state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, _stateFile, true);
    }
}
