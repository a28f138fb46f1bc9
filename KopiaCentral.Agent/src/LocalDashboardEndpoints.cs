/*
 * Registers the local dashboard's HTTP API under /api/local. A group filter checks the password
 * header before any handler runs. Each route then hands its arguments to LocalDashboardService or
 * the operational log store, both resolved from dependency injection per request. Write routes
 * turn the service's tuple results into JSON objects with ok, message and, for Kopia, info.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace KopiaCentral.Agent;

/// <summary>Maps /api/local/... onto LocalDashboardService and the operational log.</summary>
public static class LocalDashboardEndpoints
{
    public const string PasswordHeader = "X-Dashboard-Password";

    public static IEndpointRouteBuilder MapLocalDashboard(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api/local");
        // Every request needs LocalDashboard:Password; with none configured nothing is served.
        api.AddEndpointFilter(async (ctx, next) =>
        {
            // IOptions supplies the value bound at startup, read again on each request.
            var expected = ctx.HttpContext.RequestServices.GetRequiredService<IOptions<LocalDashboardOptions>>().Value.Password;
            var given = ctx.HttpContext.Request.Headers[PasswordHeader].ToString();
            // An empty header value is compared like any other, so a blank password only passes
            // when the expected one is non-empty and equal, which cannot happen.
            if (string.IsNullOrEmpty(expected) ||
                !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(given), Encoding.UTF8.GetBytes(expected)))
                return Results.Json(new { error = "Password dashboard mancante o errata." }, statusCode: StatusCodes.Status401Unauthorized);
            return await next(ctx);
        });

        api.MapGet("/overview", (LocalDashboardService svc, CancellationToken ct) => svc.GetOverviewAsync(ct));
        // Without ?probe= the call reports stored status without probing.
        api.MapGet("/connections", (LocalDashboardService svc, bool? probe, CancellationToken ct) => svc.GetConnectionsAsync(probe ?? false, ct));
        api.MapGet("/hub", (LocalDashboardService svc) => svc.GetHubConnection());
        api.MapPut("/hub", async (LocalDashboardService svc, HubConnectionRequest body, CancellationToken ct) =>
        {
            var (ok, message) = await svc.SaveHubConnectionAsync(body.HubUrl, body.EnrollmentToken, ct);
            return new { ok, message };
        });
        api.MapGet("/kopia", (LocalDashboardService svc) => svc.GetKopiaConnection());
        api.MapPut("/kopia", async (LocalDashboardService svc, KopiaConnectionRequest body, CancellationToken ct) =>
        {
            var (ok, message, info) = await svc.SaveKopiaConnectionAsync(body.BaseUrl, body.UiUsername, body.UiPassword, body.ControlPassword,
                body.AutoDiscoverPort, body.UpdateUiPassword, body.UpdateControlPassword, ct);
            return new { ok, message, info };
        });
        api.MapPost("/commands", async (LocalDashboardService svc, CommandRequest body, CancellationToken ct) =>
        {
            var (ok, message) = await svc.RunCommandAsync(body.Type, body.Payload, ct);
            return new { ok, message };
        });
        api.MapGet("/logs", (AgentOperationalLogStore log, bool? errorsOnly, string? search, int? take) =>
            log.Query(errorsOnly ?? false, search, take ?? 500));
        return app;
    }

    public sealed record HubConnectionRequest(string? HubUrl, string? EnrollmentToken);

    public sealed record KopiaConnectionRequest(
        string? BaseUrl, string? UiUsername, string? UiPassword, string? ControlPassword,
        bool AutoDiscoverPort, bool UpdateUiPassword, bool UpdateControlPassword);

    /// <summary>
    /// Payload stays a raw JsonElement; RunCommandAsync interprets it according to Type.
    /// </summary>
    public sealed record CommandRequest(string Type, JsonElement? Payload);
}
