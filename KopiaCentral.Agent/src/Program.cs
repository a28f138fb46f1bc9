/*
 * Startup for the agent process. The working directory and content root are pinned to the binary
 * folder, and self-heal runs before any configuration is loaded. It then registers Windows service
 * hosting, configuration sections, singleton stores and services, and one hosted worker. Before
 * the host runs, it pushes the Kopia connection settings into the runtime. When the local
 * dashboard is enabled, it serves static files and its API behind JSON error handling. A fatal
 * exception from the host is appended to a crash log and then rethrown.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using KopiaCentral.Agent;
using KopiaCentral.KopiaClient;

var baseDir = Path.GetFullPath(AppContext.BaseDirectory);
// Relative paths then resolve against the binary folder, not wherever the launcher started the
// process.
Directory.SetCurrentDirectory(baseDir);
// Runs before CreateBuilder reads configuration files from baseDir, so anything it repairs on disk
// is already in place when settings are loaded.
AgentStartupSelfHeal.Apply(baseDir);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    ContentRootPath = baseDir,
    Args = args,
});

builder.Host.UseContentRoot(baseDir);

if (OperatingSystem.IsWindows())
{
    builder.Services.AddWindowsService(o => o.ServiceName = "KopiaCentralAgent");

    // sc.exe start avvia il processo senza Windows SCM (error 1053). In console (setup/test):
    if (!Environment.UserInteractive)
    {
        // Only a non-interactive process uses the service lifetime, so a console run for setup or
        // tests behaves as an ordinary console app.
        builder.Host.UseWindowsService(o => o.ServiceName = "KopiaCentralAgent");
    }
}

builder.Services.Configure<HostOptions>(o =>
{
    // An unhandled exception in a background service such as AgentWorker is ignored instead of
    // stopping the host, so the process and dashboard keep running.
    o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore;
});

builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection(AgentOptions.SectionName));
builder.Services.Configure<KopiaServerOptions>(builder.Configuration.GetSection(KopiaServerOptions.SectionName));
builder.Services.Configure<MySqlBackupOptions>(builder.Configuration.GetSection(MySqlBackupOptions.SectionName));
builder.Services.Configure<DiskImageOptions>(builder.Configuration.GetSection(DiskImageOptions.SectionName));
builder.Services.Configure<CloudArchiveOptions>(builder.Configuration.GetSection(CloudArchiveOptions.SectionName));
builder.Services.Configure<LocalDashboardOptions>(builder.Configuration.GetSection(LocalDashboardOptions.SectionName));

// One instance is both registered in DI and given to the logger provider, so entries from every
// ILogger reach the same store that services resolve.
var operationalLog = new AgentOperationalLogStore(3000);
builder.Services.AddSingleton(operationalLog);
builder.Logging.AddProvider(new AgentOperationalLoggerProvider(operationalLog));

builder.Services.AddDataProtection();
builder.Services.AddSingleton<AgentStateStore>();
builder.Services.AddSingleton<HubConnectionSettings>();
builder.Services.AddSingleton<KopiaConnectionSettings>();
builder.Services.AddSingleton<ConnectionStatusService>();
builder.Services.AddSingleton<HubEnrollmentService>();
builder.Services.AddSingleton<MySqlBackupConfigStore>();
builder.Services.AddSingleton<MySqlRunHistoryStore>();
builder.Services.AddSingleton<MySqlActiveRunStore>();
builder.Services.AddSingleton<DiskImageConfigStore>();
builder.Services.AddSingleton<DiskImageSmbCredentialStore>();
builder.Services.AddSingleton<DiskImageRunHistoryStore>();
builder.Services.AddSingleton<DiskImageActiveRunStore>();
builder.Services.AddSingleton<CloudArchiveConfigStore>();
builder.Services.AddSingleton<CloudArchiveQueueStore>();
builder.Services.AddSingleton<CloudArchiveUploadService>();
builder.Services.AddSingleton<FolderS3ConfigStore>();
builder.Services.AddSingleton<FolderS3RunHistoryStore>();
builder.Services.AddSingleton<FolderS3UploadService>();
builder.Services.AddSingleton<SourceScheduleStore>();
builder.Services.AddSingleton<FullHashSnapshotStore>();
builder.Services.AddSingleton<SnapshotTriggerStore>();
builder.Services.AddSingleton<CompleteSnapshotTracker>();
builder.Services.AddSingleton<FullHashSnapshotService>();
builder.Services.AddSingleton<SnapshotScheduleService>();
builder.Services.AddSingleton<KopiaRepoLocator>();
builder.Services.AddSingleton<KopiaServerSupervisor>();
builder.Services.AddSingleton<KopiaRepositoryConfigureService>();
builder.Services.AddSingleton<KopiaUiFixedPortConfigurator>();
builder.Services.AddSingleton<MySqlBackupService>();
builder.Services.AddSingleton<DiskImageService>();
builder.Services.AddSingleton<DiskUsageProbe>();
builder.Services.AddSingleton<FilesystemBrowser>();
builder.Services.AddSingleton<SoftwareUpdateService>();
builder.Services.AddSingleton<AgentCommandProgressReporter>();
builder.Services.AddSingleton<CommandExecutor>();
builder.Services.AddSingleton<LocalDashboardService>();
builder.Services.AddKopiaApiClient();
builder.Services.AddHttpClient<HubApiClient>(client =>
{
    // Replaces HttpClient's default 100-second timeout for every HubApiClient call.
    client.Timeout = TimeSpan.FromMinutes(15);
});

builder.Services.AddHostedService<AgentWorker>();

// Read straight from configuration because URLs must be set on the WebHost before Build; a missing
// section yields default options.
var localDashboard = builder.Configuration.GetSection(LocalDashboardOptions.SectionName).Get<LocalDashboardOptions>()
    ?? new LocalDashboardOptions();
// A fixed URL needs both Enabled and a non-blank Url; if it is enabled with a blank Url, the
// dashboard is still mapped below but on the loopback fallback.
if (localDashboard.Enabled && !string.IsNullOrWhiteSpace(localDashboard.Url))
{
    builder.WebHost.UseUrls(localDashboard.Url);
}
else
{
    // Porta dinamica per Basic Auth Kopia (niente 56721 fisso)
    builder.WebHost.UseUrls("http://127.0.0.1:0");
}

var app = builder.Build();

// These steps run in this order before app.Run, so they finish before hosted services such as
// AgentWorker start.
using (var scope = app.Services.CreateScope())
{
    var provider = scope.ServiceProvider;
    var connectionSettings = provider.GetRequiredService<KopiaConnectionSettings>();
    connectionSettings.ApplyToRuntime();
    var kopiaClient = provider.GetRequiredService<KopiaApiClient>();
    kopiaClient.ApplyRuntimeSettings();
    var uiConfig = provider.GetRequiredService<KopiaUiFixedPortConfigurator>();
    uiConfig.ApplyIfNeeded(force: true);
}

if (localDashboard.Enabled)
{
    // Registered first so it wraps static files and dashboard endpoints. Only /api/local requests
    // become a 500 JSON body; other paths rethrow to the default handling.
    app.Use(async (ctx, next) =>
    {
        try
        {
            await next();
        }
        catch (Exception ex)
        {
            if (!ctx.Request.Path.StartsWithSegments("/api/local"))
            {
                throw;
            }

            app.Logger.LogError(ex, "API dashboard locale {Path}", ctx.Request.Path);
            ctx.Response.StatusCode = 500;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            // The body includes the exception's full ToString, stack trace included.
            await ctx.Response.WriteAsJsonAsync(new
            {
                error = ex.Message,
                type = ex.GetType().Name,
                path = ctx.Request.Path.Value,
                detail = ex.ToString(),
            });
        }
    });

    // Must precede UseStaticFiles so a request for "/" is rewritten to the default file before
    // static files are served.
    app.UseDefaultFiles();
    app.UseStaticFiles();
    app.MapLocalDashboard();
    // Any route not matched above returns index.html.
    app.MapFallbackToFile("index.html");
    app.Logger.LogInformation("Dashboard locale agent: {Url} (password in LocalDashboard:Password)", localDashboard.Url);
}

try
{
    // Blocks until the host shuts down.
    app.Run();
}
catch (Exception ex)
{
    try
    {
        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral", "logs");
        Directory.CreateDirectory(logDir);
        var crashLog = Path.Combine(logDir, "agent-fatal.log");
        File.AppendAllText(crashLog,
            $"{KopiaCentral.Contracts.KcTime.LogStamp(DateTimeOffset.UtcNow)} FATAL: {ex}\r\n");
    }
    catch
    {
        // ignore
    }

    // A failure while writing the crash log is swallowed, so the host's original exception is the
    // one that ends the process.
    throw;
}
