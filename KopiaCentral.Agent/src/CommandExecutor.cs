using System.Text.Json;
using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;
using Microsoft.Extensions.Logging;

namespace KopiaCentral.Agent;

public sealed class CommandExecutor
{
    private KopiaApiClient kopia;
    private MySqlBackupService mysql;
    private DiskImageService diskImage;
    private SoftwareUpdateService updates;
    private FilesystemBrowser filesystemBrowser;
    private HubConnectionSettings hubConnection;
    private KopiaRepositoryConfigureService repositoryConfigure;
    private CloudArchiveUploadService cloudArchive;
    private FolderS3UploadService folderS3;
    private SourceScheduleStore schedules;
    private SnapshotTriggerStore triggers;
    private AgentStateStore stateStore;
    private ILogger<CommandExecutor> logger;

    public CommandExecutor(KopiaApiClient kopia, MySqlBackupService mysql, DiskImageService diskImage, SoftwareUpdateService updates, FilesystemBrowser filesystemBrowser, HubConnectionSettings hubConnection, KopiaRepositoryConfigureService repositoryConfigure, CloudArchiveUploadService cloudArchive, FolderS3UploadService folderS3, SourceScheduleStore schedules, SnapshotTriggerStore triggers, AgentStateStore stateStore, ILogger<CommandExecutor> logger)
    {
        this.kopia = kopia;
        this.mysql = mysql;
        this.diskImage = diskImage;
        this.updates = updates;
        this.filesystemBrowser = filesystemBrowser;
        this.hubConnection = hubConnection;
        this.repositoryConfigure = repositoryConfigure;
        this.cloudArchive = cloudArchive;
        this.folderS3 = folderS3;
        this.schedules = schedules;
        this.triggers = triggers;
        this.stateStore = stateStore;
        this.logger = logger;
    }

    public async Task<(bool success, string message)> ExecuteAsync(AgentCommandDto command, CancellationToken ct)
    {
        try
        {
            switch (command.Type)
            {
                case "create-source":
                    {
                        var payload = Deserialize<CreateSourcePayload>(command.Payload);
                        if (string.IsNullOrWhiteSpace(payload.Path))
                            return (false, "Percorso mancante: scegli una cartella sul PC.");

                        var sourcePath = FilesystemBrowser.NormalizeInputPath(payload.Path);
                        if (!Path.IsPathFullyQualified(sourcePath))
                            return (false, $"Percorso non valido: «{sourcePath}». Serve un percorso completo, ad esempio C:\\Dati.");

                        if (!Directory.Exists(sourcePath))
                            return (false, $"Cartella non trovata sul PC: «{sourcePath}». Verifica che esista e che il servizio KopiaCentral possa leggerla (le cartelle di rete non sono visibili al servizio).");

                        var existing = await kopia.GetSourcesAsync(ct);
                        if (existing.Any(s => KopiaSnapshotHelpers.SamePath(s.Source?.Path, sourcePath)))
                            return (true, $"La cartella «{sourcePath}» è già nell'elenco: policy invariata.");

                        await kopia.CreateSourceAsync(sourcePath, createSnapshot: false, ct);
                        await ApplyDailyScheduleAsync(sourcePath, userName: null, host: null, ct);
                        return (true, $"Source created: {sourcePath} · pianificazione giornaliera");
                    }

                case "remove-source":
                    {
                        var payload = Deserialize<SourceActionPayload>(command.Payload);
                        if (string.IsNullOrWhiteSpace(payload.Path))
                            return (false, "Percorso mancante: indica la cartella da rimuovere.");
                        await kopia.RemoveSourceAsync(payload.Path, payload.UserName, payload.Host, ct);
                        schedules.Forget(payload.Path);
                        cloudArchive.ApplySourceToggle(payload.Path, false);
                        await TryRefreshKopiaAsync(ct);
                        return (true, $"Source rimossa: {payload.Path}");
                    }

                case "trigger-snapshot":
                    {
                        var payload = Deserialize<SourceActionPayload>(command.Payload);
                        var requestedAt = DateTimeOffset.UtcNow;
                        triggers.Remember(payload.Path, "manual", requestedAt);
                        try
                        {
                            await kopia.TriggerSnapshotAsync(payload.Path, payload.UserName, payload.Host, ct);
                        }
                        catch
                        {
                            triggers.Forget(payload.Path, requestedAt);
                            throw;
                        }

                        cloudArchive.QueueSourceUploadAfterSnapshot(payload.Path, payload.UserName, payload.Host, requestedAt);
                        return (true, $"Snapshot triggered: {payload.Path}");
                    }

                case "cancel-snapshot":
                    {
                        var payload = Deserialize<SourceActionPayload>(command.Payload);
                        await kopia.CancelSnapshotAsync(payload.Path, payload.UserName, payload.Host, ct);
                        return (true, $"Snapshot cancelled: {payload.Path}");
                    }

                case "pause-source":
                    {
                        var payload = Deserialize<SourceActionPayload>(command.Payload);
                        await kopia.PauseSourceAsync(payload.Path, payload.UserName, payload.Host, ct);
                        return (true, $"Source paused: {payload.Path}");
                    }

                case "resume-source":
                    {
                        var payload = Deserialize<SourceActionPayload>(command.Payload);
                        await kopia.ResumeSourceAsync(payload.Path, payload.UserName, payload.Host, ct);
                        return (true, $"Source resumed: {payload.Path}");
                    }

                case "set-policy":
                    {
                        var payload = Deserialize<SetPolicyPayload>(command.Payload);
                        cloudArchive.ApplySourceToggle(payload.Path, payload.CloudArchiveEnabled);
                        var (resolvedUser, resolvedHost) = await kopia.ResolveSourceIdentityAsync(payload.UserName, payload.Host, ct);
                        var current = await kopia.GetEffectivePolicyAsync(payload.Path, resolvedUser, resolvedHost, ct);
                        var merged = KopiaPolicyMerger.Merge(current, payload);
                        await kopia.SetPolicyAsync(payload.Path, merged, resolvedUser, resolvedHost, ct);
                        schedules.Remember(payload.Path, resolvedUser, resolvedHost, merged);
                        await TryRefreshKopiaAsync(ct);
                        return (true, $"Policy updated: {payload.Path}");
                    }

                case "mysql-configure":
                    {
                        var inputPayload = Deserialize<MySqlConfigurePayload>(command.Payload);
                        cloudArchive.ApplyMySqlToggle(inputPayload.CloudArchiveEnabled);
                        var options = mysql.Configure(inputPayload);
                        var passwordNote = string.IsNullOrWhiteSpace(inputPayload.Password)
                            ? "password invariata"
                            : "password aggiornata";
                        return (true, $"Config MySQL salvata: Enabled={options.Enabled}, {options.User}@{options.Host}:{options.Port}, Out={options.OutputDirectoryOverride ?? options.RelativeSubfolder} ({passwordNote})");
                    }

                case "mysql-list-databases":
                    {
                        var dbs = await mysql.ListDatabasesAsync(ct);
                        return (true, $"DB MySQL ({dbs.Count}): {string.Join(", ", dbs)}");
                    }

                case "mysql-backup":
                    {
                        var payload = command.Payload is null ? new MySqlBackupPayload() : Deserialize<MySqlBackupPayload>(command.Payload);
                        var result = await mysql.BackupAsync(payload.Databases, "manual", ct);
                        var sizeMb = result.SizeBytes / 1024d / 1024d;
                        var zipNames = string.Join(", ", result.ZipFiles.Select(Path.GetFileName));
                        var message = $"Backup MySQL OK: {result.Databases.Count} DB → {result.ZipFiles.Count} zip ({sizeMb:0.##} MB): {zipNames}";

                        if (payload.TriggerKopiaSnapshot)
                        {
                            var requestedAt = DateTimeOffset.UtcNow;
                            try
                            {
                                triggers.Remember(result.OutputDirectory, "manual-mysql", requestedAt);
                                await kopia.TriggerSnapshotAsync(result.OutputDirectory, null, null, ct);
                                message += " · snapshot Kopia avviato";
                            }
                            catch (Exception ex)
                            {
                                triggers.Forget(result.OutputDirectory, requestedAt);
                                logger.LogWarning(ex, "Snapshot Kopia post-MySQL non avviato");
                                message += $" · snapshot Kopia non avviato ({ex.Message})";
                            }
                        }

                        return (true, message);
                    }

                case "mysql-cancel":
                    {
                        mysql.TryCancel(out var msg);
                        return (true, msg);
                    }

                case "disk-image-configure":
                    {
                        var payload = Deserialize<DiskImageConfigurePayload>(command.Payload);
                        cloudArchive.ApplyDiskImageToggle(payload.CloudArchiveEnabled);
                        var options = diskImage.Configure(payload);
                        return (true, $"Config immagini disco: Enabled={options.Enabled}, Volumi={string.Join(',', options.Volumes)}, " +
                                      $"Schedule={options.ScheduleTime ?? "manuale"} ogni {options.ScheduleEveryDays}g, Keep={options.KeepCount}");
                    }

                case "disk-image-smb-test":
                    {
                        var payload = Deserialize<DiskImageSmbTestPayload>(command.Payload);
                        return (true, diskImage.TestSmbCredentials(payload.SmbUserName, payload.SmbPassword));
                    }

                case "disk-image-run":
                    {
                        var payload = command.Payload is null ? new DiskImageRunPayload() : Deserialize<DiskImageRunPayload>(command.Payload);
                        var result = await diskImage.CreateAsync(payload.Volumes, "manual", ct);
                        var sizeGb = result.TotalSizeBytes / 1024d / 1024d / 1024d;
                        if (result.SkippedVolumes.Count > 0)
                        {
                            return (true,
                                $"Immagine disco parziale: {result.ImageFiles.Count} VHDX ({sizeGb:0.##} GB) in {result.OutputDirectory}.\n{result.Detail}");
                        }

                        return (true,
                            $"Immagine disco OK: {result.Volumes.Count} volume/i → {result.ImageFiles.Count} VHDX ({sizeGb:0.##} GB) in {result.OutputDirectory}");
                    }

                case "disk-image-estimate":
                    {
                        var estimate = diskImage.Estimate();
                        return (true, JsonSerializer.Serialize(estimate, JsonOptions));
                    }

                case "disk-image-cancel":
                    {
                        diskImage.TryCancel(out var msg);
                        return (true, msg);
                    }

                case "disk-image-delete":
                    {
                        var payload = Deserialize<DiskImageDeletePayload>(command.Payload);
                        var deleted = diskImage.DeleteImage(payload.Path);
                        return (true, $"Immagine eliminata: {deleted}");
                    }

                case "filesystem-browse":
                    {
                        var payload = command.Payload is null ? new FilesystemBrowsePayload() : Deserialize<FilesystemBrowsePayload>(command.Payload);
                        var result = filesystemBrowser.Browse(payload.Path);
                        return (true, JsonSerializer.Serialize(result, JsonOptions));
                    }

                case "update-agent":
                    {
                        var payload = command.Payload is null ? new UpdatePackagePayload() : Deserialize<UpdatePackagePayload>(command.Payload);
                        var log = await updates.UpdateAgentAsync(payload, ct);
                        return (true, log);
                    }

                case "update-kopia":
                    {
                        var payload = command.Payload is null ? new UpdatePackagePayload() : Deserialize<UpdatePackagePayload>(command.Payload);
                        var log = await updates.UpdateKopiaAsync(payload, ct);
                        return (true, log);
                    }

                case "agent-set-hub-url":
                    {
                        var payload = Deserialize<AgentSetHubUrlPayload>(command.Payload);
                        hubConnection.SaveConnection(payload.HubUrl, payload.EnrollmentToken, !string.IsNullOrWhiteSpace(payload.EnrollmentToken));
                        return (true, $"Console Hub impostata: {hubConnection.EffectiveHubUrl}");
                    }

                case "kopia-repository-configure":
                    {
                        var payload = Deserialize<KopiaRepositoryConfigurePayload>(command.Payload);
                        var (ok, msg) = await repositoryConfigure.ConfigureAsync(payload, ct);
                        return (ok, msg);
                    }

                case "kopia-management-configure":
                    {
                        var payload = Deserialize<KopiaManagementConfigurePayload>(command.Payload);
                        var state = stateStore.Load() ?? throw new InvalidOperationException("Stato Agent non disponibile.");
                        state.KopiaManagementEnabled = payload.Enabled;
                        stateStore.Save(state);
                        return (true, payload.Enabled ? "Gestione Kopia abilitata." : "Gestione Kopia disabilitata: controlli e watchdog sospesi.");
                    }

                case "cloud-archive-configure":
                    {
                        var payload = Deserialize<CloudArchiveConfigurePayload>(command.Payload);
                        var opts = cloudArchive.Configure(payload);
                        var secretNote = string.IsNullOrWhiteSpace(payload.S3?.SecretAccessKey) ? "secret invariata" : "secret aggiornata";
                        var test = await cloudArchive.TestConnectionAsync(ct, uploadProbe: true);
                        return (true, $"Archivio cloud: Enabled={opts.Enabled}, Bucket={opts.S3.Bucket}, MySQL={opts.MySqlEnabled}, " +
                                      $"Disk={opts.DiskImageEnabled}, Sources={opts.SourcesDefaultEnabled} ({secretNote}). {test.Message}");
                    }

                case "cloud-archive-test-connection":
                    {
                        var (ok, detail) = await cloudArchive.TestConnectionAsync(ct, uploadProbe: true);
                        return (ok, detail);
                    }

                case "cloud-archive-upload-all":
                    {
                        var detail = await cloudArchive.UploadAllNowAsync(ct);
                        return (true, detail);
                    }

                case "folder-s3-configure":
                    {
                        var payload = Deserialize<FolderS3ConfigurePayload>(command.Payload);
                        var persisted = folderS3.Configure(payload);
                        return (true, $"Cartelle S3: Enabled={persisted.Enabled}, {persisted.Folders.Count} cartelle, " +
                                      $"schedule={persisted.ScheduleTime ?? "manuale"} ogni {persisted.ScheduleEveryDays}g");
                    }

                case "folder-s3-run":
                    {
                        var payload = command.Payload is null ? new FolderS3RunPayload() : Deserialize<FolderS3RunPayload>(command.Payload);
                        var log = await folderS3.RunAsync(payload.Folders, "manual", ct);
                        return (log.Success, log.Message ?? $"Upload cartelle S3 OK ({log.Folders.Count})");
                    }

                case "folder-s3-cancel":
                    {
                        folderS3.TryCancel(out var msg);
                        return (true, msg);
                    }

                case "folder-s3-smb-test":
                    {
                        var payload = Deserialize<FolderS3SmbTestPayload>(command.Payload);
                        return (true, folderS3.TestSmbCredentials(payload.SmbUserName, payload.SmbPassword));
                    }

                case "cloud-archive-browse":
                    {
                        var payload = command.Payload is null ? new CloudArchiveBrowsePayload() : Deserialize<CloudArchiveBrowsePayload>(command.Payload);
                        var result = await cloudArchive.BrowseAsync(payload.Prefix, ct);
                        return (true, JsonSerializer.Serialize(result, JsonOptions));
                    }

                case "refresh":
                    await kopia.RefreshAsync(ct);
                    return (true, "Repository refreshed");

                default:
                    return (false, $"Unknown command type: {command.Type}");
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Command {Type} failed", command.Type);
            return (false, AgentErrorFormatter.Format(ex, $"Comando {command.Type} fallito"));
        }
    }

    private async Task ApplyDailyScheduleAsync(string path, string? userName, string? host, CancellationToken ct)
    {
        var payload = new SetPolicyPayload
        {
            Path = path,
            UserName = userName,
            Host = host,
            SnapshotInterval = "24h"
        };

        var (resolvedUser, resolvedHost) = await kopia.ResolveSourceIdentityAsync(userName, host, ct);
        var current = await kopia.GetEffectivePolicyAsync(path, resolvedUser, resolvedHost, ct);
        var merged = KopiaPolicyMerger.Merge(current, payload);
        await kopia.SetPolicyAsync(path, merged, resolvedUser, resolvedHost, ct);
        schedules.Remember(path, resolvedUser, resolvedHost, merged);
        await TryRefreshKopiaAsync(ct);
    }

    private async Task TryRefreshKopiaAsync(CancellationToken ct)
    {
        try
        {
            await kopia.RefreshAsync(ct);
        }
        catch (Exception ex)  // defensive: refresh is best-effort
        {
            logger.LogDebug(ex, "Refresh Kopia dopo policy non riuscito");
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static T Deserialize<T>(JsonElement? payload)
    {
        if (payload is null)
            throw new InvalidOperationException("Missing command payload");
        return JsonSerializer.Deserialize<T>(payload.Value, JsonOptions)
               ?? throw new InvalidOperationException("Invalid command payload");
    }
}
