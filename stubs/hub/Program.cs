// Stand-in for the central hub, the server that enrols agents and commands them. It is not the
// real hub: it serves the paths HubApiClient uses, keeps everything in memory, and lets a person
// or a test queue commands and read what the agents sent back.
//   dotnet hub.dll --urls http://127.0.0.1:5062 --EnrollmentToken dev-enroll-token [--UpdatesFolder DIR]
// Agent paths (bearer API key; a wrong key gets 401):
//   POST /api/agents/enroll                      enrollmentToken checked, agent id and API key handed out
//   GET  /api/agents/{id}/settings               per-agent settings
//   POST /api/agents/{id}/heartbeat              kept; the answer carries the full-hash settings
//   GET  /api/agents/{id}/commands               drains the agent's queue
//   POST /api/agents/{id}/commands/{cid}/result  kept
//   POST /api/agents/{id}/commands/{cid}/progress kept
//   GET  /api/agents/{id}/updates/{kind}         UpdatesFolder/{kind}.zip
// Paths for a person or a test:
//   GET  /admin/agents                           enrolled agents
//   POST /admin/agents/{id}/commands             {"type":..., "payload":{...}} queued; answers {"id":...}
//   GET  /admin/agents/{id}/heartbeat            the last heartbeat, as sent
//   PUT  /admin/agents/{id}/settings             settings and full-hash switch for the agent
//   GET  /admin/commands/{cid}                   result and progress of a command
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var enrollmentToken = app.Configuration["EnrollmentToken"] ?? "dev-enroll-token";
var updatesFolder = app.Configuration["UpdatesFolder"] ?? Path.Combine(AppContext.BaseDirectory, "updates");
var agents = new ConcurrentDictionary<Guid, Agent>();
var commands = new ConcurrentDictionary<Guid, JsonObject>();

Agent? Authorized(HttpContext ctx, Guid id) =>
    agents.TryGetValue(id, out var agent) && ctx.Request.Headers.Authorization.ToString() == "Bearer " + agent.ApiKey
        ? agent
        : null;

app.MapPost("/api/agents/enroll", (JsonObject body) =>
{
    if ((string?)body["enrollmentToken"] != enrollmentToken)
        return Results.Json(new { error = "invalid enrollment token" }, statusCode: 401);
    var agent = new Agent
    {
        Id = Guid.NewGuid(),
        ApiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
        DisplayName = (string?)body["displayName"] ?? (string?)body["hostname"] ?? "agent",
        Hostname = (string?)body["hostname"],
    };
    agents[agent.Id] = agent;
    return Results.Json(new { agentId = agent.Id, apiKey = agent.ApiKey, displayName = agent.DisplayName });
});

app.MapGet("/api/agents/{id:guid}/settings", (HttpContext ctx, Guid id) =>
    Authorized(ctx, id) is { } agent ? Results.Json(agent.Settings) : Results.Unauthorized());

app.MapPost("/api/agents/{id:guid}/heartbeat", (HttpContext ctx, Guid id, JsonObject body) =>
{
    if (Authorized(ctx, id) is not { } agent) return Results.Unauthorized();
    agent.LastHeartbeat = body;
    agent.LastHeartbeatUtc = DateTimeOffset.UtcNow;
    return Results.Json(new JsonObject
    {
        ["serverTime"] = DateTimeOffset.UtcNow,
        ["fullHashEnabled"] = agent.Settings["fullHashEnabled"]?.DeepClone(),
        ["fullHashIntervalDays"] = agent.Settings["fullHashIntervalDays"]?.DeepClone(),
        ["commands"] = new JsonArray(),
    });
});

app.MapGet("/api/agents/{id:guid}/commands", (HttpContext ctx, Guid id) =>
{
    if (Authorized(ctx, id) is not { } agent) return Results.Unauthorized();
    var pending = new JsonArray();
    while (agent.Queue.TryDequeue(out var command)) pending.Add(command);
    return Results.Json(new JsonObject { ["serverTime"] = DateTimeOffset.UtcNow, ["commands"] = pending });
});

app.MapPost("/api/agents/{id:guid}/commands/{cid:guid}/{kind:regex(^(result|progress)$)}",
    (HttpContext ctx, Guid id, Guid cid, string kind, JsonObject body) =>
{
    if (Authorized(ctx, id) is null) return Results.Unauthorized();
    if (!commands.TryGetValue(cid, out var record)) return Results.NotFound();
    lock (record)
    {
        body["receivedUtc"] = DateTimeOffset.UtcNow;
        if (kind == "result") record["result"] = body;
        else record["progress"]!.AsArray().Add(body);
    }
    return Results.Ok();
});

app.MapGet("/api/agents/{id:guid}/updates/{kind}", (HttpContext ctx, Guid id, string kind) =>
{
    if (Authorized(ctx, id) is null) return Results.Unauthorized();
    var file = Path.Combine(updatesFolder, Path.GetFileName(kind) + ".zip");
    return File.Exists(file) ? Results.File(file, "application/zip") : Results.NotFound($"no {kind} package");
});

app.MapGet("/admin/agents", () => Results.Json(agents.Values.Select(a => new
{
    agentId = a.Id, displayName = a.DisplayName, hostname = a.Hostname, lastHeartbeatUtc = a.LastHeartbeatUtc,
})));

app.MapPost("/admin/agents/{id:guid}/commands", (Guid id, JsonObject body) =>
{
    if (!agents.TryGetValue(id, out var agent)) return Results.NotFound();
    var command = new JsonObject { ["id"] = Guid.NewGuid(), ["type"] = body["type"]?.DeepClone(), ["payload"] = body["payload"]?.DeepClone() };
    commands[(Guid)command["id"]!] = new JsonObject { ["command"] = command.DeepClone(), ["progress"] = new JsonArray(), ["result"] = null };
    agent.Queue.Enqueue(command);
    return Results.Json(new { id = command["id"]!.GetValue<Guid>() });
});

app.MapGet("/admin/agents/{id:guid}/heartbeat", (Guid id) =>
    agents.TryGetValue(id, out var agent) && agent.LastHeartbeat is { } hb ? Results.Json(hb) : Results.NotFound());

app.MapPut("/admin/agents/{id:guid}/settings", (Guid id, JsonObject body) =>
{
    if (!agents.TryGetValue(id, out var agent)) return Results.NotFound();
    foreach (var (key, value) in body) agent.Settings[key] = value?.DeepClone();
    return Results.Json(agent.Settings);
});

app.MapGet("/admin/commands/{cid:guid}", (Guid cid) =>
{
    if (!commands.TryGetValue(cid, out var record)) return Results.NotFound();
    lock (record) return Results.Json(record.DeepClone());
});

app.Run();

sealed class Agent
{
    public Guid Id { get; init; }
    public string ApiKey { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string? Hostname { get; init; }
    public JsonObject Settings { get; } = new() { ["kopiaManagementEnabled"] = true, ["migrateToUrl"] = null, ["enrollmentToken"] = null };
    public ConcurrentQueue<JsonObject> Queue { get; } = new();
    public JsonObject? LastHeartbeat { get; set; }
    public DateTimeOffset? LastHeartbeatUtc { get; set; }
}
