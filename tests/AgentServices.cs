/*
 * Builds the agent's options bindings and singleton services inside a host that is built but never
 * started, so tests can resolve real agent components and send hub commands to the command
 * executor without the agent process. Configuration comes only from the settings dictionary the
 * test passes in. Each instance gets a new temporary folder as its content root, so two instances
 * never share one. Settings gives a ready configuration for Kopia and the hub on chosen ports.
 * RunAsync wraps a command type and an optional payload into a command record with a new id and
 * passes it to CommandExecutor.
 */
using KopiaCentral.Agent;
using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace KopiaCentral.Tests;

/// <summary>
/// The agent's services registered as Program.cs registers them, with a content root of the test's
/// own and settings given by the test.
/// </summary>
internal sealed class AgentServices : IDisposable
{
    /// <summary>
    /// The initializer runs before the constructor body, so Root already holds the temporary folder
    /// when it becomes the content root.
    /// </summary>
    public string Root { get; } = StandIns.NewTempDir();
    private readonly IHost _host;
    public IServiceProvider Provider => _host.Services;

    public AgentServices(Dictionary<string, string?> settings)
    {
        // DisableDefaults leaves out the default configuration sources and logging providers, so
        // only the in-memory settings below reach configuration and AddLogging has to be called
        // explicitly.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = Root, DisableDefaults = true });
        builder.Configuration.AddInMemoryCollection(settings);
        var configuration = builder.Configuration;
        var services = builder.Services;
        services.AddLogging();
        // Each options type binds to the section named by the first part of a settings key, so
        // "Kopia:BaseUrl" from Settings fills KopiaServerOptions.BaseUrl.
        services.Configure<AgentOptions>(configuration.GetSection("Agent"));
        services.Configure<KopiaServerOptions>(configuration.GetSection("Kopia"));
        services.Configure<MySqlBackupOptions>(configuration.GetSection("MySqlBackup"));
        services.Configure<DiskImageOptions>(configuration.GetSection("DiskImage"));
        services.Configure<CloudArchiveOptions>(configuration.GetSection("CloudArchive"));
        // This store is registered as an already-built instance with a constructor argument, while
        // every other type is left for the container to construct.
        services.AddSingleton(new AgentOperationalLogStore(3000));
        services.AddSingleton<AgentStateStore>();
        services.AddSingleton<HubConnectionSettings>();
        services.AddSingleton<KopiaConnectionSettings>();
        services.AddSingleton<ConnectionStatusService>();
        services.AddSingleton<HubEnrollmentService>();
        services.AddSingleton<MySqlBackupConfigStore>();
        services.AddSingleton<MySqlRunHistoryStore>();
        services.AddSingleton<MySqlActiveRunStore>();
        services.AddSingleton<DiskImageConfigStore>();
        services.AddSingleton<DiskImageSmbCredentialStore>();
        services.AddSingleton<DiskImageRunHistoryStore>();
        services.AddSingleton<DiskImageActiveRunStore>();
        services.AddSingleton<CloudArchiveConfigStore>();
        services.AddSingleton<CloudArchiveQueueStore>();
        services.AddSingleton<CloudArchiveUploadService>();
        services.AddSingleton<FolderS3ConfigStore>();
        services.AddSingleton<FolderS3RunHistoryStore>();
        services.AddSingleton<FolderS3UploadService>();
        services.AddSingleton<SourceScheduleStore>();
        services.AddSingleton<FullHashSnapshotStore>();
        services.AddSingleton<SnapshotTriggerStore>();
        services.AddSingleton<CompleteSnapshotTracker>();
        services.AddSingleton<FullHashSnapshotService>();
        services.AddSingleton<SnapshotScheduleService>();
        services.AddSingleton<KopiaRepoLocator>();
        services.AddSingleton<KopiaServerSupervisor>();
        services.AddSingleton<KopiaRepositoryConfigureService>();
        services.AddSingleton<KopiaUiFixedPortConfigurator>();
        services.AddSingleton<MySqlBackupService>();
        services.AddSingleton<DiskImageService>();
        services.AddSingleton<DiskUsageProbe>();
        services.AddSingleton<FilesystemBrowser>();
        services.AddSingleton<SoftwareUpdateService>();
        services.AddSingleton<AgentCommandProgressReporter>();
        services.AddSingleton<CommandExecutor>();
        services.AddKopiaApiClient();
        services.AddHttpClient<HubApiClient>();
        // Building does not start the host, and types registered here by type alone are only
        // constructed the first time Get resolves them or something that depends on them.
        _host = builder.Build();
    }

    /// <summary>Settings for a Kopia stand-in on <paramref name="kopiaPort"/> and a hub on <paramref name="hubPort"/>.</summary>
    public static Dictionary<string, string?> Settings(int kopiaPort, int hubPort = 1) => new()
    {
        ["Agent:HubUrl"] = $"http://127.0.0.1:{hubPort}",
        ["Agent:EnrollmentToken"] = "tok-1",
        ["Kopia:BaseUrl"] = $"http://127.0.0.1:{kopiaPort}",
        ["Kopia:ServerAddress"] = $"127.0.0.1:{kopiaPort}",
        ["Kopia:ControlPassword"] = "ctl-pass",
        ["Kopia:UiPassword"] = "ui-pass",
    };

    /// <summary>
    /// GetRequiredService throws when T is not registered, so a missing registration fails the test
    /// at once instead of giving null.
    /// </summary>
    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    /// <summary>Runs a hub command through CommandExecutor, with its payload as JSON.</summary>
    public Task<(bool success, string message)> RunAsync(string type, object? payload = null) =>
        Get<CommandExecutor>().ExecuteAsync(new AgentCommandDto
        {
            Id = Guid.NewGuid(),
            Type = type,
            Payload = payload is null ? null : System.Text.Json.JsonSerializer.SerializeToElement(payload),
        }, CancellationToken.None);

    /// <summary>
    /// Disposing the host also disposes the singletons the container created for it.
    /// </summary>
    public void Dispose() => _host.Dispose();
}
