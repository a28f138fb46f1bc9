/*
 * Copies local backup output to an S3 bucket: MySQL zip files, disk images, the Kopia repository
 * tree, and Kopia source folders either file by file or as per-folder zip bundles. Public methods
 * either add work to the persistent queue store or upload at once. A single background worker
 * drains the queue, and the one-slot _uploadGate keeps the queue worker, the upload-everything
 * request and the abandoned-multipart cleanup from overlapping. Each upload path decides per
 * object whether the bucket already holds it, by size, a modification-time tag or a SHA-256 tag.
 * Large files use a resumable multipart upload whose state is also kept in the queue store, while
 * progress, errors, history and traffic counters live in memory under _statusGate and are handed
 * out as detached copies.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;
using Microsoft.Extensions.Logging;

namespace KopiaCentral.Agent;

/// <summary>
/// Status, history and traffic counters are plain fields of the instance and are not persisted, so
/// they start empty with every new instance; only the queue store survives.
/// </summary>
public sealed class CloudArchiveUploadService
{
    private readonly CloudArchiveConfigStore _configStore;
    private readonly CloudArchiveQueueStore _queue;
    private readonly MySqlBackupConfigStore _mysqlStore;
    private readonly DiskImageConfigStore _diskStore;
    private readonly KopiaRepoLocator _repoLocator;
    private readonly KopiaApiClient _kopia;
    private readonly ILogger<CloudArchiveUploadService> _logger;

    /// <summary>
    /// Files of at least 64 MiB go through UploadMultipartAsync; smaller ones are sent with a
    /// single PutObject request.
    /// </summary>
    private const long MultipartThresholdBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Soft cap per bundle: a batch is closed before a file would push it past 500 MiB, yet one
    /// file larger than that still forms a batch of its own.
    /// </summary>
    private const long FolderZipTargetBytes = 500L * 1024 * 1024;
    /// <summary>
    /// Second cap per bundle: a batch that already holds 5,000 files is closed even if it is far
    /// below the byte cap.
    /// </summary>
    private const int FolderZipMaxFiles = 5_000;
    /// <summary>
    /// Caps both the stored _history list and the RecentUploads copy that GetStatus returns.
    /// </summary>
    private const int MaxHistoryEntries = 100;
    /// <summary>
    /// Minimum spacing between background connection tests started by ScheduleConnectionTestIfDue.
    /// </summary>
    private static readonly TimeSpan ConnectionTestInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Unfinished multipart uploads under this machine's prefix that were started longer ago than
    /// this are aborted.
    /// </summary>
    private static readonly TimeSpan AbandonedMultipartAge = TimeSpan.FromDays(7);
    /// <summary>
    /// Minimum spacing between scans for abandoned multipart uploads.
    /// </summary>
    private static readonly TimeSpan AbandonedMultipartCheckInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// Guards _status, _history, the traffic counters and the scheduled-test timestamp; held only
    /// for short in-memory updates, since C# does not allow await inside a lock block.
    /// </summary>
    private readonly object _statusGate = new();
    /// <summary>
    /// Single mutable status written by all upload paths; callers never get this instance, only
    /// copies from CloneStatus.
    /// </summary>
    private CloudArchiveStatusDto _status = new();
    /// <summary>
    /// Kept newest first: RecordHistory inserts at index 0 and trims the tail.
    /// </summary>
    private readonly List<CloudArchiveUploadHistoryEntryDto> _history = [];
    /// <summary>
    /// Set when a background test is scheduled, even when the test is then skipped because another
    /// is already running.
    /// </summary>
    private DateTimeOffset? _lastScheduledConnectionTestUtc;
    /// <summary>
    /// Set only by AbortAbandonedMultipartUploadsIfDueAsync after it acquires _uploadGate, so a
    /// scan skipped for a busy gate is retried on the next queue drain.
    /// </summary>
    private DateTimeOffset? _lastAbandonedMultipartCheckUtc;
    /// <summary>
    /// 0/1 flag switched with Interlocked so that at most one background connection test runs.
    /// </summary>
    private int _connectionTestInFlight;
    /// <summary>
    /// One-slot semaphore for uploads: the queue worker waits for it, while UploadAllNowAsync and
    /// the abandoned-upload scan try it with a zero timeout and give up if it is taken.
    /// </summary>
    private readonly SemaphoreSlim _uploadGate = new(1, 1);
    /// <summary>
    /// 0/1 flag switched with Interlocked so that at most one ProcessQueueAsync loop runs.
    /// </summary>
    private int _queueWorkerRunning;
    private long _trafficBytes;
    private int _trafficObjects;
    /// <summary>
    /// Start of the current traffic window; set at construction and moved forward by every
    /// DrainTraffic.
    /// </summary>
    private DateTimeOffset _trafficSinceUtc = DateTimeOffset.UtcNow;

    public CloudArchiveUploadService(
        CloudArchiveConfigStore configStore,
        CloudArchiveQueueStore queue,
        MySqlBackupConfigStore mysqlStore,
        DiskImageConfigStore diskStore,
        KopiaRepoLocator repoLocator,
        KopiaApiClient kopia,
        ILogger<CloudArchiveUploadService> logger)
    {
        _configStore = configStore;
        _queue = queue;
        _mysqlStore = mysqlStore;
        _diskStore = diskStore;
        _repoLocator = repoLocator;
        _kopia = kopia;
        _logger = logger;
    }

    /// <summary>Upload traffic counted since the previous call; the count starts again.</summary>
    public CloudArchiveTrafficDto DrainTraffic()
    {
        // Read once so the same instant closes this window and opens the next one, leaving no gap.
        // Example: three 10,000,000-byte objects sent since the last drain yield UploadedObjects 3
        // and UploadedBytes 30,000,000, and the counters restart at zero.
        var now = DateTimeOffset.UtcNow;
        lock (_statusGate)
        {
            var traffic = new CloudArchiveTrafficDto
            {
                SinceUtc = _trafficSinceUtc,
                UntilUtc = now,
                UploadedBytes = _trafficBytes,
                UploadedObjects = _trafficObjects,
            };
            _trafficBytes = 0;
            _trafficObjects = 0;
            _trafficSinceUtc = now;
            return traffic;
        }
    }

    /// <summary>
    /// Called only after an object has actually been sent (single PUT, completed multipart or
    /// TransferUtility upload); skipped objects are not counted, and the byte count is the local
    /// file or archive size.
    /// </summary>
    private void CountTraffic(long bytes)
    {
        lock (_statusGate)
        {
            _trafficBytes += bytes;
            _trafficObjects++;
        }
    }

    /// <summary>
    /// Configuration fields are reread from the store on every call, so toggles saved since the
    /// previous call show up at once; progress, errors and connection results are whatever the
    /// upload and test methods last wrote.
    /// </summary>
    public CloudArchiveStatusDto GetStatus()
    {
        lock (_statusGate)
        {
            var opt = _configStore.GetEffective();
            _status.Configured = _configStore.IsConfigured();
            _status.Enabled = opt.Enabled;
            _status.MySqlEnabled = opt.MySqlEnabled;
            _status.DiskImageEnabled = opt.DiskImageEnabled;
            _status.RepositoryEnabled = opt.RepositoryEnabled;
            _status.SourcesDefaultEnabled = opt.SourcesDefaultEnabled;
            // Blank S3 settings are reported as null rather than as empty or whitespace strings.
            _status.Bucket = string.IsNullOrWhiteSpace(opt.S3.Bucket) ? null : opt.S3.Bucket;
            _status.Prefix = string.IsNullOrWhiteSpace(opt.S3.Prefix) ? null : opt.S3.Prefix;
            _status.Region = string.IsNullOrWhiteSpace(opt.S3.Region) ? null : opt.S3.Region;
            _status.StorageClass = string.IsNullOrWhiteSpace(opt.S3.StorageClass) ? null : opt.S3.StorageClass;
            // Only reports whether both key parts are non-blank; neither key value is copied into
            // the status.
            _status.AccessKeyConfigured =
                !string.IsNullOrWhiteSpace(opt.S3.AccessKeyId) && !string.IsNullOrWhiteSpace(opt.S3.SecretAccessKey);
            // Source rules are listed ordered by path, ignoring case, so the order is stable
            // across calls.
            _status.SourcePaths = opt.SourcePaths
                .OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .Select(p => new CloudArchiveSourceRuleDto { Path = p.Key, Enabled = p.Value })
                .ToList();
            // The history is sorted newest first and capped again here, and each entry is copied
            // so callers cannot change the stored list.
            _status.RecentUploads = _history
                .OrderByDescending(h => h.Utc)
                .Take(MaxHistoryEntries)
                .Select(CloneHistoryEntry)
                .ToList();

            // Returns a copy so that callers can read it after the lock is released while uploads
            // keep updating _status.
            return CloneStatus(_status);
        }
    }

    public CloudArchiveOptions Configure(CloudArchiveConfigurePayload payload)
    {
        // The store is told whether the payload carries a non-blank secret, so it can tell an
        // omitted secret from a supplied one.
        var secretSupplied = !string.IsNullOrWhiteSpace(payload.S3?.SecretAccessKey);

        return _configStore.Save(payload, secretSupplied);
    }

    /// <summary>
    /// Runs at most one lightweight test (bucket location only, no probe upload) per 15 minutes,
    /// fire-and-forget on the thread pool. When the archive is unconfigured or disabled, nothing
    /// happens and the interval timestamp is not advanced.
    /// </summary>
    public void ScheduleConnectionTestIfDue()
    {
        if (!_configStore.IsConfigured() || !_configStore.GetEffective().Enabled)
        {
            return;
        }

        lock (_statusGate)
        {
            if (_lastScheduledConnectionTestUtc is { } last &&
                DateTimeOffset.UtcNow - last < ConnectionTestInterval)
            {
                return;
            }

            // Written inside the lock before the test starts, so concurrent callers within the
            // interval return early; it is written even if the in-flight check below then skips
            // the run.
            _lastScheduledConnectionTestUtc = DateTimeOffset.UtcNow;
        }

        if (Interlocked.CompareExchange(ref _connectionTestInFlight, 1, 0) != 0)
        {
            return;
        }

        // The task is discarded on purpose; its failures are only logged at debug level, and the
        // finally block reopens the in-flight flag.
        _ = Task.Run(async () =>
        {
            try
            {
                await TestConnectionAsync(CancellationToken.None, uploadProbe: false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Test connessione S3 periodico fallito");
            }
            finally
            {
                Interlocked.Exchange(ref _connectionTestInFlight, 0);
            }
        });
    }

    /// <summary>
    /// The outcome is also stored through SetConnectionResult for GetStatus. With uploadProbe the
    /// test writes and deletes a small object using the configured storage class, which shows
    /// bucket policies that refuse that class; without it, only GetBucketLocation is called.
    /// </summary>
    public async Task<(bool Ok, string Message)> TestConnectionAsync(
        CancellationToken ct,
        bool uploadProbe = true)
    {
        if (!_configStore.IsConfigured())
        {
            SetConnectionResult(false,
                "Bucket S3 non configurato (bucket, credenziali o regione mancanti).");

            // Returns the message that SetConnectionResult has just stored in the status.
            return (false, _status.ConnectionError ?? "Non configurato");
        }

        var opt = _configStore.GetEffective();
        // Parsed before the try block so that both the success message and the access-denied hint
        // can name the class.
        var storageClass = ParseStorageClass(opt.S3.StorageClass);

        try
        {
            using var client = CreateClient(opt);

            // Checks credentials, region and access to the bucket without writing anything.
            await client.GetBucketLocationAsync(opt.S3.Bucket, ct);

            if (uploadProbe)
            {
                await UploadAndDeleteProbeAsync(client, opt, storageClass, ct);
            }

            const string okDetail = "Connessione OK";

            var message = uploadProbe
                ? $"{okDetail} — s3://{opt.S3.Bucket} · upload prova {storageClass.Value}"
                : $"{okDetail} — s3://{opt.S3.Bucket}";

            SetConnectionResult(true, null);

            _logger.LogInformation(
                "Test connessione S3 OK: bucket {Bucket} ({Region}, {Class})",
                opt.S3.Bucket,
                opt.S3.Region,
                storageClass.Value);

            return (true, message);
        }
        catch (Exception ex)
        {
            var message = AgentErrorFormatter.Format(ex, "Test connessione S3 fallito");

            // An AccessDenied error whose formatted text mentions an explicit deny gets a hint
            // naming the storage class just tried, because a bucket policy can reject uploads by
            // storage class.
            if (ex is AmazonS3Exception { ErrorCode: "AccessDenied" or "AccessDeniedException" } &&
                message.Contains("explicit deny", StringComparison.OrdinalIgnoreCase))
            {
                message += $" · il bucket rifiuta upload con classe {storageClass.Value}. Serve DEEP_ARCHIVE.";
            }

            SetConnectionResult(false, message);

            _logger.LogWarning(ex, "Test connessione S3 fallito per bucket {Bucket}", opt.S3.Bucket);

            return (false, message);
        }
    }

    /// <summary>
    /// Lists one level of the bucket using "/" as delimiter: sub-prefixes first, then objects, each
    /// group alphabetical. Failures come back in the result's Error field instead of being thrown.
    /// </summary>
    public async Task<CloudArchiveBrowseResult> BrowseAsync(string? prefix, CancellationToken ct)
    {
        if (!_configStore.IsConfigured())
        {
            return new CloudArchiveBrowseResult { Error = "Bucket S3 non configurato sul PC." };
        }

        var opt = _configStore.GetEffective();
        // Example: "\a\b" becomes "a/b/", while null or blank becomes "" (the bucket root).
        var current = NormalizePrefix(prefix);

        try
        {
            using var client = CreateClient(opt);

            var folders = new List<CloudArchiveBrowseEntryDto>();
            var files = new List<CloudArchiveBrowseEntryDto>();
            string? continuation = null;
            var truncated = false;

            do
            {
                // Requests pages of at most 200 keys; S3 counts both objects and common prefixes
                // toward that limit.
                var response = await client.ListObjectsV2Async(new ListObjectsV2Request
                {
                    BucketName = opt.S3.Bucket,
                    Prefix = string.IsNullOrEmpty(current) ? null : current,
                    Delimiter = "/",
                    ContinuationToken = continuation,
                    MaxKeys = 200
                }, ct);

                foreach (var p in response.CommonPrefixes ?? [])
                {
                    // Folder keys always end in exactly one "/". Example: with current "a/" and
                    // common prefix "a/x/", the key is "a/x/" and the shown name is "x".
                    var folderKey = p.TrimEnd('/') + "/";
                    var name = folderKey.Length > current.Length
                        ? folderKey[current.Length..].TrimEnd('/')
                        : folderKey.TrimEnd('/');

                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        folders.Add(new CloudArchiveBrowseEntryDto
                        {
                            Name = name,
                            Key = folderKey,
                            IsPrefix = true
                        });
                    }
                }

                foreach (var obj in response.S3Objects ?? [])
                {
                    var key = obj.Key ?? "";

                    // Keys ending in "/" are zero-byte folder placeholders and are not shown as
                    // files.
                    if (string.IsNullOrWhiteSpace(key) || key.EndsWith('/'))
                    {
                        continue;
                    }

                    // The name is the key relative to the current prefix; anything still
                    // containing "/" belongs to a deeper level and is left to the folder entries.
                    var relative = key.Length > current.Length ? key[current.Length..] : key;

                    if (relative.Contains('/'))
                    {
                        continue;
                    }

                    files.Add(new CloudArchiveBrowseEntryDto
                    {
                        Name = relative,
                        Key = key,
                        IsPrefix = false,
                        SizeBytes = obj.Size,
                        LastModifiedUtc = obj.LastModified != default
                            ? new DateTimeOffset(DateTime.SpecifyKind(obj.LastModified, DateTimeKind.Utc))
                            : null,
                        StorageClass = obj.StorageClass?.Value
                    });
                }

                // Continues only while S3 reports more pages.
                continuation = response.IsTruncated ? response.NextContinuationToken : null;

                // Stops early once at least 1,500 entries are collected and more pages remain. For
                // example, a page that brings the total to 1,600 while S3 reports more ends the
                // loop with Truncated set.
                if (folders.Count + files.Count >= 1500 && continuation != null)
                {
                    truncated = true;
                    break;
                }
            }
            while (continuation != null);

            // Sorting happens after all pages have been read, so names from different pages end up
            // in one case-insensitive order.
            folders.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            files.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            return new CloudArchiveBrowseResult
            {
                Bucket = opt.S3.Bucket,
                Prefix = current,
                ParentPrefix = ParentPrefix(current),
                Truncated = truncated,
                Entries = folders.Concat(files).ToList()
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Browse S3 fallito per bucket {Bucket}", opt.S3.Bucket);

            return new CloudArchiveBrowseResult
            {
                Bucket = opt.S3.Bucket,
                Prefix = current,
                ParentPrefix = ParentPrefix(current),
                Error = AgentErrorFormatter.Format(ex, "Lettura bucket S3 fallita")
            };
        }
    }

    /// <summary>
    /// A null toggle leaves the stored setting unchanged; the same rule holds for the other
    /// Apply*Toggle methods.
    /// </summary>
    public void ApplyMySqlToggle(bool? enabled)
    {
        if (enabled.HasValue)
        {
            _configStore.SetMySqlEnabled(enabled.Value);
        }
    }

    public void ApplyDiskImageToggle(bool? enabled)
    {
        if (enabled.HasValue)
        {
            _configStore.SetDiskImageEnabled(enabled.Value);
        }
    }

    public void ApplyRepositoryToggle(bool? enabled)
    {
        if (enabled.HasValue)
        {
            _configStore.SetRepositoryEnabled(enabled.Value);
        }
    }

    public void ApplySourceToggle(string path, bool? enabled)
    {
        if (enabled.HasValue)
        {
            _configStore.SetSourceEnabled(path, enabled.Value);
        }
    }

    public void QueueMySqlUpload(IReadOnlyList<string> zipFiles)
    {
        // Enablement is checked here and checked again when the queue item runs, so a setting
        // switched off in between still stops the upload.
        EnqueueFiles("mysql", zipFiles, _configStore.IsMySqlUploadEnabled);
    }

    public void QueueDiskImageUpload(IReadOnlyList<string> imageFiles)
    {
        EnqueueFiles("disk-image", imageFiles, _configStore.IsDiskImageUploadEnabled);
    }

    /// <summary>
    /// Mette la cartella in attesa del termine dello snapshot Kopia:
    /// l'upload parte in <see cref="QueueAfterSnapshotCompleted"/>, quando
    /// l'heartbeat segnala <c>lastSnapshotUtc</c> aggiornato (snapshot andato a
    /// buon fine) e nessun upload in corso — così il repository remoto verrà
    /// copiato a stato committato.
    /// </summary>
    public void QueueSourceUploadAfterSnapshot(string path, string userName, string host, DateTimeOffset requestedUtc)
    {
        // Recorded when either the folder upload or the repository upload is enabled, because a
        // completed snapshot can trigger both.
        if (!_configStore.IsSourceUploadEnabled(path) && !_configStore.IsRepositoryUploadEnabled())
        {
            return;
        }

        try
        {
            // Keyed by path: a newer request for the same folder replaces the older timestamp, so
            // the wait lasts until a snapshot dated after the latest request.
            _queue.Update(state => state.AfterSnapshot[path] = requestedUtc);
            _logger.LogInformation("Upload S3 di {Path} in attesa della fine dello snapshot", path);
        }
        catch (Exception ex)
        {
            ReportNotQueued(ex, "cartella " + path);
        }
    }

    /// <summary>Chiamato dal <c>ProcessHeartbeat</c>: scatta l'upload dopo snapshot appena uno completa.</summary>
    public void QueueAfterSnapshotCompleted(string path)
    {
        try
        {
            // The wait entry is removed first, so later heartbeats do not trigger the same folder
            // again; the repository is queued before the folder, and Enqueue drops a second copy
            // of either.
            _queue.Update(state => state.AfterSnapshot.Remove(path));

            if (_configStore.IsRepositoryUploadEnabled())
            {
                Enqueue(new CloudArchiveQueueItem { Kind = "repository" });
            }

            if (_configStore.IsSourceUploadEnabled(path))
            {
                Enqueue(new CloudArchiveQueueItem { Kind = "source", Path = path });
            }
        }
        catch (Exception ex)
        {
            ReportNotQueued(ex, "cartella " + path);
        }

        // Started even if queuing failed, so items already in the persistent queue are still
        // processed.
        StartQueueWorker();
    }

    /// <summary>
    /// Chiamato ad ogni heartbeat con lo stato delle sorgenti: per ogni
    /// cartella in attesa dello snapshot accoda l'upload non appena
    /// l'heartbeat segnala snapshot aggiornato (datato dopo la richiesta) e
    /// nessun upload della cartella in corso — a quel punto il repository
    /// remoto è a stato committato. Cartella non più presente nell'elenco
    /// (non vuoto) delle sorgenti: rimozione dalla coda di attesa.
    /// </summary>
    public void ProcessHeartbeat(IReadOnlyList<SourceStatusDto> sources)
    {
        try
        {
            // Works on a copy of the waiting entries, so the updates made inside the loop do not
            // change the collection being iterated.
            var waiting = _queue.Read(state => state.AfterSnapshot.ToList());

            foreach (var (path, requestedUtc) in waiting)
            {
                var src = sources.FirstOrDefault(s =>
                    string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase));

                if (src == null)
                {
                    // Con la lista vuota non c'e' prova che la cartella non sia
                    // piu' gestita: l'attesa resta.
                    if (sources.Count > 0)
                    {
                        _queue.Update(state => state.AfterSnapshot.Remove(path));
                    }
                }
                else if (!src.Uploading
                         && src.LastSnapshotUtc is { } snapshotUtc
                         && snapshotUtc >= requestedUtc)
                {
                    QueueAfterSnapshotCompleted(path);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors here are only logged; the worker below is still started for items already
            // queued.
            _logger.LogWarning(ex, "Coda upload S3 dopo snapshot non aggiornata");
        }

        StartQueueWorker();
    }

    private void EnqueueFiles(string category, IReadOnlyList<string> files, Func<bool> enabledCheck)
    {
        // An empty list, a disabled category or a list whose files no longer exist adds nothing to
        // the queue.
        if (files.Count == 0 || !enabledCheck())
        {
            return;
        }

        var existing = files.Where(File.Exists).ToList();

        if (existing.Count == 0)
        {
            return;
        }

        try
        {
            // All existing files of the call form one queue item; items of kind "files" are never
            // deduplicated.
            Enqueue(new CloudArchiveQueueItem { Kind = "files", Category = category, Files = existing });
        }
        catch (Exception ex)
        {
            // When the queue store cannot be written, the failure goes into the status and the
            // worker is not started by this call.
            ReportNotQueued(ex, category);
            return;
        }

        StartQueueWorker();
    }

    private void ReportNotQueued(Exception ex, string what)
    {
        // The message stays in LastError until a later SetProgress(false, …) or SetLastUpload
        // clears it.
        _logger.LogWarning(ex, "Upload S3 non accodato ({What}): coda su disco non scrivibile", what);

        lock (_statusGate)
        {
            _status.LastError = "Upload non accodato (" + what + "): " + ex.Message;
        }
    }

    private void Enqueue(CloudArchiveQueueItem item)
    {
        // The duplicate check and the add run inside one store update, so both see the same queue
        // state.
        _queue.Update(state =>
        {
            var duplicate = item.Kind switch
            {
                // Al massimo un upload in coda per il repository e per ogni
                // cartella: giri duplicati si accavallerebbero.
                "repository" => state.Items.Any(i => i.Kind == "repository"),
                "source" => state.Items.Any(i =>
                    i.Kind == "source" && string.Equals(i.Path, item.Path, StringComparison.OrdinalIgnoreCase)),
                _ => false
            };

            if (!duplicate)
            {
                state.Items.Add(item);
            }

            return duplicate;
        });
    }

    /// <summary>
    /// Starts the worker for items already in the persistent queue without adding any new ones.
    /// </summary>
    public void ResumeQueue()
    {
        StartQueueWorker();
    }

    private void StartQueueWorker()
    {
        // Only the caller that switches the flag from 0 to 1 starts a worker; the finally block
        // below switches it back when the loop ends or fails.
        if (Interlocked.CompareExchange(ref _queueWorkerRunning, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await ProcessQueueAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Elaborazione coda upload S3 interrotta");
            }
            finally
            {
                Interlocked.Exchange(ref _queueWorkerRunning, 0);
            }
        });
    }

    /// <summary>
    /// Processes items strictly in queue order, rereading the head each time, so items added during
    /// the loop are handled too. An item is removed after its run whether it succeeded or not, with
    /// a failure left in LastError, so this loop does not retry it.
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        while (true)
        {
            var item = _queue.Read(state => state.Items.FirstOrDefault());

            if (item == null)
            {
                break;
            }

            // Waits without a timeout, so the worker pauses while UploadAllNowAsync holds the
            // gate.
            await _uploadGate.WaitAsync();

            try
            {
                await RunQueueItemAsync(item);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Upload S3 ({Kind} {Detail}) fallito",
                    item.Kind, item.Category ?? item.Path);
                SetError(ex.Message);
            }
            finally
            {
                _uploadGate.Release();
            }

            // Removed by Id, not by position, because other callers may have added items to the
            // queue in the meantime.
            _queue.Update(state => state.Items.RemoveAll(i => i.Id == item.Id));
        }

        // Runs after the queue is empty, so the cleanup never competes with queued uploads.
        await AbortAbandonedMultipartUploadsIfDueAsync();
    }

    private async Task RunQueueItemAsync(CloudArchiveQueueItem item)
    {
        switch (item.Kind)
        {
            case "files":
                // Any category other than "mysql" follows the disk-image setting.
                var enabled = item.Category == "mysql"
                    ? _configStore.IsMySqlUploadEnabled()
                    : _configStore.IsDiskImageUploadEnabled();
                // Files deleted since the item was queued are dropped; if none remain, nothing is
                // uploaded.
                var files = item.Files.Where(File.Exists).ToList();
                if (enabled && files.Count > 0)
                {
                    await UploadFilesAsync(item.Category ?? "files", files, CancellationToken.None);
                }
                break;
            case "repository":
                // No enablement check here: UploadRepositoryAsync returns (0, 0) by itself when
                // repository upload is off.
                await UploadRepositoryAsync(CancellationToken.None);
                break;
            case "source":
                if (item.Path != null && _configStore.IsSourceUploadEnabled(item.Path))
                {
                    await UploadSourceDirectoryAsync(item.Path, CancellationToken.None);
                }
                break;
        }
    }

    public async Task<string> UploadAllNowAsync(CancellationToken ct)
    {
        if (!_configStore.IsConfigured() || !_configStore.GetEffective().Enabled)
        {
            return "Archivio cloud disabilitato o non configurato.";
        }

        // Uses a zero timeout, so a busy gate returns a message at once instead of waiting behind
        // the queue worker; the gate is released in the finally block on every path.
        var acquired = await _uploadGate.WaitAsync(0, ct);

        if (!acquired)
        {
            return "Upload S3 già in corso: attendi la fine e riprova.";
        }

        try
        {
            return await UploadAllNowCoreAsync(ct);
        }
        finally
        {
            _uploadGate.Release();
        }
    }

    /// <summary>
    /// Runs the categories in a fixed order (MySQL zips, disk images, repository, enabled Kopia
    /// sources) and builds a summary from the counts of each step.
    /// </summary>
    private async Task<string> UploadAllNowCoreAsync(CancellationToken ct)
    {
        var parts = new List<string>();

        if (_configStore.IsMySqlUploadEnabled())
        {
            // Only top-level "*.zip" files of the resolved MySQL output directory; a missing or
            // unset directory gives an empty list.
            var mysql = ListExistingFiles(_repoLocator.ResolveOutputDirectory(_mysqlStore.GetEffective()), "*.zip");

            if (mysql.Count > 0)
            {
                await UploadFilesAsync("mysql", mysql, ct);
                parts.Add($"{mysql.Count} zip MySQL");
            }
        }

        if (_configStore.IsDiskImageUploadEnabled())
        {
            // Same rule for disk images, matching "*.vhdx" files.
            var disks = ListExistingFiles(_repoLocator.ResolveOutputDirectory(_diskStore.GetEffective()), "*.vhdx");

            if (disks.Count > 0)
            {
                await UploadFilesAsync("disk-image", disks, ct);
                parts.Add($"{disks.Count} immagini disco");
            }
        }

        if (_configStore.IsRepositoryUploadEnabled())
        {
            var (uploaded, skipped) = await UploadRepositoryAsync(ct);

            if (uploaded + skipped > 0)
            {
                parts.Add($"repository Kopia ({uploaded} nuovi, {skipped} già presenti)");
            }
        }

        var uploadedSources = 0;

        try
        {
            // The source list comes from the Kopia API, and each source whose path is enabled is
            // uploaded in API order.
            var sources = await _kopia.GetSourcesAsync(ct);

            foreach (var src in sources)
            {
                ct.ThrowIfCancellationRequested();

                var path = src.Source?.Path;

                if (!string.IsNullOrWhiteSpace(path) && _configStore.IsSourceUploadEnabled(path))
                {
                    await UploadSourceDirectoryAsync(path, ct);
                    uploadedSources++;
                }
            }
        }
        catch (Exception ex) when (uploadedSources > 0 || parts.Count > 0)
        {
            // Già caricato qualcosa: errore parziale, messo in evidenza con
            // l'elenco di quanto completato.
            var done = parts.Count == 0 ? "" : string.Join(", ", parts);

            if (uploadedSources > 0)
            {
                done = string.IsNullOrEmpty(done) ? $"{uploadedSources} cartelle" : $"{done}, {uploadedSources} cartelle";
            }

            throw new InvalidOperationException("Upload parziale (" + done + "): " + ex.Message, ex);
        }

        if (uploadedSources > 0)
        {
            parts.Add($"{uploadedSources} cartelle");
        }

        if (parts.Count == 0)
        {
            return "Niente da caricare: nessun file MySQL, immagine, repository o cartella abilitata.";
        }

        var message = "Upload tutto completato: " + string.Join(", ", parts);

        // Ending with SetProgress(false, …) also clears any LastError left over from earlier runs.
        SetProgress(false, message);

        return message;
    }

    /// <summary>
    /// Keys are flat: each file goes to "{prefix}/{file name}", e.g. "PC01/mysql/db.zip".
    /// Comparison is by size only, so an object of equal length is skipped and SetLastUpload is not
    /// called for it.
    /// </summary>
    private async Task UploadFilesAsync(string category, IReadOnlyList<string> files, CancellationToken ct)
    {
        var opt = _configStore.GetEffective();
        using var client = CreateClient(opt);
        var prefix = BuildPrefix(opt, category);

        SetProgress(true, $"Upload S3 {category}: 0/{files.Count}");

        try
        {
            for (var i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();

                var local = files[i];
                var key = prefix + "/" + Path.GetFileName(local);
                SetProgress(true, $"Upload S3 {category}: {i + 1}/{files.Count} · {Path.GetFileName(local)}");
                var uploaded = await UploadFileAsync(client, opt, local, key, ct);

                if (uploaded)
                {
                    SetLastUpload(key);
                }
            }

            var done = $"Upload S3 {category} completato ({files.Count} file)";
            SetProgress(false, done);
            // The history entry counts all files of the batch, both sent and skipped.
            RecordHistory(category, true, prefix, files.Count, null, done);

            _logger.LogInformation(
                "Upload S3 {Category} completato: {Count} file → s3://{Bucket}/{Prefix}",
                category,
                files.Count,
                opt.S3.Bucket,
                prefix);
        }
        catch (Exception ex)
        {
            var error = AgentErrorFormatter.Format(ex, "Upload S3 " + category + " fallito");
            // A failure is recorded in the history with the formatted error and rethrown, so the
            // caller also sees it.
            RecordHistory(category, false, prefix, files.Count, error, null);

            throw;
        }
    }

    /// <summary>
    /// Mirrors a folder tree file by file under "{prefix}/{relative path}" with content comparison
    /// switched on. A missing folder throws; a single file that fails is counted and logged, while
    /// cancellation propagates.
    /// </summary>
    public async Task<(int Uploaded, int Skipped, int Failed, long Bytes, string Prefix)> UploadDirectoryToCategoryAsync(
        string sourcePath,
        string category,
        Action<int, int, string>? progress,
        CancellationToken ct)
    {
        if (!Directory.Exists(sourcePath))
        {
            throw new InvalidOperationException("Cartella non trovata: " + sourcePath);
        }

        var opt = _configStore.GetEffective();
        using var client = CreateClient(opt);
        var prefix = BuildPrefix(opt, category);

        var files = Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories).ToList();

        if (files.Count == 0)
        {
            // An empty folder returns all zeros together with the prefix that would have been
            // used.
            return (0, 0, 0, 0, prefix);
        }

        var uploaded = 0;
        var skipped = 0;
        var failed = 0;
        long bytes = 0;

        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var file = files[i];
            var relative = Path.GetRelativePath(sourcePath, file).Replace('\\', '/');
            // Example: "sub\a.txt" under the source becomes "{prefix}/sub/a.txt".
            var key = prefix + "/" + relative;

            progress?.Invoke(i + 1, files.Count, relative);

            try
            {
                var uploadedNow = await UploadFileAsync(client, opt, file, key, ct, compareContent: true);

                if (uploadedNow)
                {
                    uploaded++;
                }
                else
                {
                    skipped++;
                }

                try
                {
                    // Bytes count both uploaded and skipped files; if the size can no longer be
                    // read, that file simply adds nothing.
                    bytes += new FileInfo(file).Length;
                }
                catch
                {
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                failed++;
                _logger.LogWarning(ex, "Upload file S3 fallito: {File}", file);
            }
        }

        return (uploaded, skipped, failed, bytes, prefix);
    }

    /// <summary>
    /// Carica una cartella come archivi zip separati per cartella, sotto
    /// <c>{prefisso}/{percorso-relativo}/files_0001.zip</c>. Le cartelle vengono
    /// elaborate in ordine alfabetico di percorso e ogni archivio contiene solo i
    /// file diretti della cartella; le cartelle "@Recycle" sono escluse.
    /// Ogni archivio non supera 500 MiB e 5.000 file; un file oltre quella soglia
    /// riceve un archivio singolo. Di ogni archivio viene calcolato l'hash SHA256 e
    /// confrontato con l'oggetto S3 esistente: archivio identico saltato, altrimenti
    /// ricaricato. Gli oggetti non più attesi sotto il prefisso vengono cancellati
    /// solo se tutte le cartelle sono state lette e caricate senza errori.
    /// </summary>
    public async Task<(int Uploaded, int Skipped, int Failed, long Bytes, string Prefix, List<string> Errors, List<string> Unread)> UploadDirectoryAsZipBundlesAsync(
        string sourcePath,
        string category,
        Action<int, int, string>? progress,
        CancellationToken ct)
    {
        if (!Directory.Exists(sourcePath))
        {
            throw new InvalidOperationException("Cartella non trovata: " + sourcePath);
        }

        var opt = _configStore.GetEffective();
        using var client = CreateClient(opt);
        var prefix = BuildPrefix(opt, category);
        var errors = new List<string>();
        var unread = new List<string>();
        // Problems reading folders during enumeration go into unread, and any entry there prevents
        // the cleanup of obsolete objects at the end.
        var folders = EnumerateFolderDirectories(sourcePath, unread);
        // Files for every folder are listed up front so that the total count for progress is known
        // before the first archive is built.
        var filesByDirectory = folders.ToDictionary(
            path => path,
            path => EnumerateFolderFiles(path, unread),
            StringComparer.OrdinalIgnoreCase);
        var totalFiles = filesByDirectory.Values.Sum(files => files.Count);
        var processedFiles = 0;
        int uploaded = 0, skipped = 0, failed = 0;
        long bytes = 0;
        var allExpectedKeys = new HashSet<string>(StringComparer.Ordinal);
        var allDirectoriesSucceeded = unread.Count == 0;
        // A temporary folder unique to this call holds the archives being built; the outer finally
        // block removes it.
        var tempRoot = Path.Combine(Path.GetTempPath(), "KopiaCentral", "folder-s3", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);

        try
        {
            foreach (var directory in folders)
            {
                ct.ThrowIfCancellationRequested();

                var files = filesByDirectory[directory];
                // Percorso relativo alla cartella sorgente: la struttura originale
                // viene preservata sotto il prefisso S3.
                var relativeDirectory = Path.GetRelativePath(sourcePath, directory);
                // Archives of the source root go directly under the prefix, e.g.
                // "PC01/docs/files_0001.zip"; a subfolder "a\b" gives
                // "PC01/docs/a/b/files_0001.zip".
                var s3Directory = relativeDirectory == "."
                    ? prefix
                    : prefix + "/" + relativeDirectory.Replace('\\', '/');
                var directorySucceeded = true;
                var batches = BuildFolderZipBatches(files);
                var batchIndex = 0;

                foreach (var batch in batches)
                {
                    ct.ThrowIfCancellationRequested();

                    // Archive numbers restart at 0001 in each folder and follow batch order.
                    var archiveName = $"files_{++batchIndex:0000}.zip";
                    var key = s3Directory + "/" + archiveName;
                    var archivePath = Path.Combine(tempRoot, Guid.NewGuid().ToString("N") + ".zip");
                    // The key is recorded as expected before the attempt, so the cleanup never
                    // removes a key this run meant to write.
                    allExpectedKeys.Add(key);
                    progress?.Invoke(processedFiles, totalFiles, BuildFolderZipProgressLabel(relativeDirectory, archiveName));

                    try
                    {
                        var zipResult = await CreateFilesOnlyZipAsync(archivePath, batch, ct);
                        failed += zipResult.Failed.Count;
                        errors.AddRange(zipResult.Failed);
                        unread.AddRange(zipResult.Unread);

                        // An archive that ended up with no readable file is not hashed or
                        // uploaded.
                        if (zipResult.Uploaded.Count > 0)
                        {
                            var sha256 = await ComputeSha256Async(archivePath, ct);
                            var uploadedNow = await UploadArchiveAsync(
                                client,
                                opt,
                                archivePath,
                                key,
                                sha256,
                                ct);

                            if (uploadedNow)
                            {
                                uploaded += zipResult.Uploaded.Count;
                            }
                            else
                            {
                                skipped += zipResult.Uploaded.Count;
                            }

                            // Bytes are the sizes of the source files packed into the archive, not
                            // the compressed archive size.
                            bytes += zipResult.Uploaded.Sum(file => file.Length);
                        }

                        if (zipResult.Failed.Count > 0 || zipResult.Unread.Count > 0)
                        {
                            directorySucceeded = false;
                        }

                        processedFiles += batch.Count;
                        progress?.Invoke(processedFiles, totalFiles, BuildFolderZipProgressLabel(relativeDirectory, archiveName));
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failure to build or upload the archive counts every file of the batch
                        // as failed and marks the folder as unsuccessful.
                        directorySucceeded = false;
                        failed += batch.Count;
                        errors.Add($"{directory} / {archiveName}: {ex.Message}");
                        processedFiles += batch.Count;

                        _logger.LogWarning(ex,
                            "Creazione o upload ZIP S3 fallito: {Directory} / {Archive}",
                            directory,
                            archiveName);
                    }
                    finally
                    {
                        // The temporary archive is deleted after each batch, whatever the outcome,
                        // so disk use stays near one archive at a time.
                        TryDeleteFile(archivePath);
                    }
                }

                allDirectoriesSucceeded &= directorySucceeded;
            }

            // Obsolete objects are deleted only when every folder and every file was read and
            // uploaded without error.
            if (allDirectoriesSucceeded)
            {
                await DeleteObsoleteManagedObjectsAsync(
                    client,
                    opt.S3.Bucket,
                    prefix,
                    allExpectedKeys,
                    ct);
            }

            return (uploaded, skipped, failed, bytes, prefix, errors, unread);
        }
        finally
        {
            TryDeleteDirectory(tempRoot);
        }
    }

    private static List<string> EnumerateFolderDirectories(string sourcePath, List<string> errors)
    {
        var directories = new List<string>();
        var stack = new Stack<string>();
        stack.Push(sourcePath);

        while (stack.Count > 0)
        {
            var current = stack.Pop();

            if (IsRecyclePath(current))
            {
                continue;
            }

            directories.Add(current);

            try
            {
                foreach (var child in Directory.EnumerateDirectories(current, "*", SearchOption.TopDirectoryOnly))
                {
                    if (!IsRecyclePath(child))
                    {
                        stack.Push(child);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errors.Add($"{current}: impossibile leggere le sottocartelle: {ex.Message}");
            }
        }

        return directories.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static List<FileInfo> EnumerateFolderFiles(string directory, List<string> unread)
    {
        List<string> paths;

        try
        {
            paths = Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder contributes no files but is recorded, which also blocks the
            // final cleanup.
            unread.Add($"{directory}: impossibile leggere i file: {ex.Message}");
            return [];
        }

        var files = new List<FileInfo>();

        foreach (var path in paths.Where(p => !IsRecyclePath(p)))
        {
            try
            {
                var fi = new FileInfo(path);
                // Reading Length forces the file's attributes to load, so a file that vanished or
                // cannot be accessed is reported here instead of failing later inside the zip.
                _ = fi.Length;
                files.Add(fi);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                unread.Add($"{path}: {ex.Message}");
            }
        }

        // Sorted by name, ignoring case, so batches, and therefore archive contents, come out the
        // same on each run for an unchanged folder.
        return files.OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool IsRecyclePath(string path)
    {
        // True if any path segment equals "@Recycle", ignoring case. Example:
        // "D:\share\@recycle\x.txt" is excluded.
        return path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Any(part => string.Equals(part, "@Recycle", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Greedy batching in the given order. Example with sizes 300, 250, 600 and 10 MiB: 300 starts
    /// a batch; 250 would make 550, so it starts a new one; 600 gets a batch of its own; 10 would
    /// make 610, so it starts the last one. The result is four batches.
    /// </summary>
    private static List<List<FileInfo>> BuildFolderZipBatches(IReadOnlyList<FileInfo> files)
    {
        var batches = new List<List<FileInfo>>();
        var current = new List<FileInfo>();
        long currentBytes = 0;

        foreach (var file in files)
        {
            // The current.Count > 0 condition never closes an empty batch, so a file above the
            // byte cap still gets one.
            var wouldExceed = current.Count > 0
                              && (current.Count >= FolderZipMaxFiles
                                  || currentBytes + file.Length > FolderZipTargetBytes);

            if (wouldExceed)
            {
                batches.Add(current);
                current = [];
                currentBytes = 0;
            }

            current.Add(file);
            currentBytes += file.Length;
        }

        if (current.Count > 0)
        {
            batches.Add(current);
        }

        return batches;
    }

    /// <summary>
    /// Builds one zip with a flat entry per file, named by file name only, which cannot clash
    /// because all files come from one folder. It reports which files went in, which could not be
    /// opened and which failed while being copied.
    /// </summary>
    private static async Task<(List<FileInfo> Uploaded, List<string> Unread, List<string> Failed)> CreateFilesOnlyZipAsync(
        string archivePath,
        IReadOnlyList<FileInfo> files,
        CancellationToken ct)
    {
        var uploaded = new List<FileInfo>();
        var unread = new List<string>();
        var failed = new List<string>();

        // CreateNew fails if the file already exists; the GUID-based name given by the caller
        // keeps it unique.
        await using var archiveStream = new FileStream(
            archivePath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            useAsync: true);
        // Declared after the stream, so the using declarations dispose the archive first, writing
        // the zip directory, and only then the stream.
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create, leaveOpen: true);

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();

            FileStream input;

            try
            {
                input = new FileStream(
                    file.FullName,
                    FileMode.Open,
                    FileAccess.Read,
                    // Anche i file aperti in scrittura da altri processi vengono
                    // letti: un file in uso non deve saltare l'upload della cartella.
                    FileShare.ReadWrite | FileShare.Delete,
                    1024 * 1024,
                    useAsync: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A file that cannot be opened is listed as unread, not failed, and the next file
                // is tried.
                unread.Add($"{file.FullName}: {ex.Message}");
                continue;
            }

            ZipArchiveEntry? entry = null;

            try
            {
                await using (input)
                {
                    // An entry cannot be removed from a zip being created, so the file is read
                    // whole into a side file first: a read error leaves no partial entry behind.
                    await using var staged = new FileStream(archivePath + ".part", FileMode.Create, FileAccess.ReadWrite,
                        FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.DeleteOnClose);
                    // The file is copied whole into the staging file before the entry is created;
                    // a read error here therefore happens before anything is written to the
                    // archive.
                    await input.CopyToAsync(staged, 1024 * 1024, ct);
                    staged.Position = 0;
                    entry = archive.CreateEntry(file.Name, CompressionLevel.Optimal);
                    // The modification time stored in the entry is clamped to the range ZIP can
                    // represent.
                    entry.LastWriteTime = NormalizeZipTimestamp(file.LastWriteTimeUtc);
                    await using var destination = entry.Open();
                    await staged.CopyToAsync(destination, 1024 * 1024, ct);
                }

                // Listed as packed only after its whole content has been written into the entry.
                uploaded.Add(file);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The delete attempt has its own empty catch, so its failure cannot replace the
                // error recorded next.
                try { entry?.Delete(); } catch { }

                failed.Add($"{file.FullName}: {ex.Message}");
            }
        }

        return (uploaded, unread, failed);
    }

    // ZIP supporta timestamp tra gli anni 1980 e 2107. Una data corrotta fuori
    // dall'intervallo non deve impedire l'archiviazione del contenuto.
    private static DateTimeOffset NormalizeZipTimestamp(DateTime utc)
    {
        // Forza Kind=Utc prima della conversione in DateTimeOffset.
        var value = new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
        // Outside this range, values are clamped. Example: a modification time of 1970-01-01 is
        // stored as 1980-01-01.
        var minDate = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // The upper limit ends on an even second because ZIP timestamps count seconds in steps of
        // two.
        var maxDate = new DateTimeOffset(2107, 12, 31, 23, 59, 58, TimeSpan.Zero);

        if (value < minDate)
        {
            return minDate;
        }

        return value > maxDate ? maxDate : value;
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream, ct);

        // Lowercase hex, 64 characters for a SHA-256 hash, matching the text stored in the object
        // tag.
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Returns false without uploading when the object's stored SHA-256 tag equals the archive
    /// hash; a missing object is uploaded, and any other metadata error propagates. TransferUtility
    /// decides by itself between single and multipart upload, so no resume state is kept here.
    /// </summary>
    private async Task<bool> UploadArchiveAsync(
        IAmazonS3 client,
        CloudArchiveOptions opt,
        string archivePath,
        string key,
        string sha256,
        CancellationToken ct)
    {
        try
        {
            var head = await client.GetObjectMetadataAsync(opt.S3.Bucket, key, ct);
            var remoteSha = head.Metadata["x-amz-meta-sha256"];

            if (string.Equals(remoteSha, sha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        catch (AmazonS3Exception ex) when (
            ex.StatusCode == System.Net.HttpStatusCode.NotFound ||
            string.Equals(ex.ErrorCode, "NotFound", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ex.ErrorCode, "NoSuchKey", StringComparison.OrdinalIgnoreCase))
        {
        }

        var request = new TransferUtilityUploadRequest
        {
            BucketName = opt.S3.Bucket,
            Key = key,
            FilePath = archivePath,
            StorageClass = ParseStorageClass(opt.S3.StorageClass),
            AutoCloseStream = true
        };
        // Stored as user metadata; S3 returns it under the "x-amz-meta-" name read above on the
        // next run.
        request.Metadata["sha256"] = sha256;

        var transfer = new TransferUtility(client);

        try
        {
            await transfer.UploadAsync(request, ct);
            // Counts the compressed archive size, which is what was actually sent.
            CountTraffic(new FileInfo(archivePath).Length);
            return true;
        }
        finally
        {
            transfer.Dispose();
        }
    }

    /// <summary>
    /// Deletes every object under the prefix whose key is not in expectedKeys, paging through the
    /// listing; objects that this class did not create are removed too.
    /// </summary>
    private static async Task DeleteObsoleteManagedObjectsAsync(
        IAmazonS3 client,
        string bucket,
        string managedPrefix,
        IReadOnlySet<string> expectedKeys,
        CancellationToken ct)
    {
        string? continuation = null;

        do
        {
            var response = await client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = bucket,
                Prefix = managedPrefix.TrimEnd('/') + "/",
                ContinuationToken = continuation
            }, ct);

            foreach (var obj in response.S3Objects)
            {
                if (!expectedKeys.Contains(obj.Key))
                {
                    await client.DeleteObjectAsync(bucket, obj.Key, ct);
                }
            }

            continuation = response.IsTruncated ? response.NextContinuationToken : null;
        }
        while (!string.IsNullOrEmpty(continuation));
    }

    private static string BuildFolderZipProgressLabel(string relativeDirectory, string archiveName)
    {
        return relativeDirectory == "."
            ? archiveName
            : relativeDirectory + " / " + archiveName;
    }

    /// <summary>
    /// Best-effort removal: errors are swallowed so that temporary-file cleanup never hides the
    /// result of the upload.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>Carica tutto il contenuto di una cartella sorgente Kopia su S3 sotto <c>sources/</c>.</summary>
    private async Task UploadSourceDirectoryAsync(string sourcePath, CancellationToken ct)
    {
        // Example: "C:\Data\Docs" becomes category "sources/C__Data_Docs", because every character
        // that is not a letter or digit turns into "_".
        var category = "sources/" + SanitizeKeySegment(sourcePath);

        SetProgress(true, "Upload source S3: preparazione " + sourcePath);

        var result = await UploadDirectoryToCategoryAsync(
            sourcePath,
            category,
            (current, total, relative) => SetProgress(true, $"Upload source S3: {current}/{total} · {relative}"),
            ct);

        // No files at all means nothing is recorded in the history or as last upload.
        if (result.Uploaded + result.Skipped + result.Failed == 0)
        {
            SetProgress(false, "Source vuota, nessun file da caricare");

            return;
        }

        SetLastUpload(result.Prefix);

        var parts = new List<string>();

        if (result.Uploaded > 0 || result.Skipped > 0)
        {
            parts.Add($"{result.Uploaded} nuovi, {result.Skipped} già presenti");
        }

        if (result.Failed > 0)
        {
            parts.Add($"{result.Failed} saltati (bloccati o non accessibili)");
        }

        var message = "Upload source completato (" + string.Join("; ", parts) + ")";
        SetProgress(false, message);
        // The entry counts as successful only when no file failed, and its file count includes
        // both uploaded and skipped files.
        RecordHistory(
            "sources",
            result.Failed == 0,
            result.Prefix,
            result.Uploaded + result.Skipped,
            result.Failed > 0 ? $"{result.Failed} file non caricati" : null,
            message);

        _logger.LogInformation(
            "Upload S3 source {Path}: {Uploaded} nuovi, {Skipped} già presenti, {Failed} saltati → s3://{Bucket}/{Prefix}",
            sourcePath,
            result.Uploaded,
            result.Skipped,
            result.Failed,
            _configStore.GetEffective().S3.Bucket,
            result.Prefix);
    }

    /// <summary>
    /// Mirrors the Kopia repository folder under the "kopia-repo" category, comparing by size only,
    /// and returns how many files were sent and skipped. A missing repository folder throws.
    /// </summary>
    private async Task<(int Uploaded, int Skipped)> UploadRepositoryAsync(CancellationToken ct)
    {
        if (!_configStore.IsRepositoryUploadEnabled())
        {
            return (0, 0);
        }

        var root = _repoLocator.ResolveRepoRoot();

        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            throw new InvalidOperationException("Repository Kopia non trovato sul disco.");
        }

        var opt = _configStore.GetEffective();
        using var client = CreateClient(opt);
        var prefix = BuildPrefix(opt, "kopia-repo");
        // Esclusa dal caricamento solo la cartella "KopiaCentral" nella radice
        // del repository.
        var exclude = Path.GetFullPath(Path.Combine(root, "KopiaCentral")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        // Paths are made absolute so the prefix test against the excluded folder compares like
        // with like.
        var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(Path.GetFullPath)
            .Where(file => !file.StartsWith(exclude, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (files.Count == 0)
        {
            SetProgress(false, "Repository Kopia vuoto, niente da caricare");
            return (0, 0);
        }

        var uploaded = 0;
        var skipped = 0;

        SetProgress(true, $"Upload repository S3: 0/{files.Count}");

        try
        {
            for (var i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();

                var local = files[i];
                var relative = Path.GetRelativePath(root, local).Replace('\\', '/');
                var key = prefix + "/" + relative;

                SetProgress(true, $"Upload repository S3: {i + 1}/{files.Count} · {relative}");

                if (await UploadFileAsync(client, opt, local, key, ct))
                {
                    uploaded++;
                }
                else
                {
                    skipped++;
                }
            }

            SetLastUpload(prefix);
            var done = $"Upload repository completato ({uploaded} nuovi, {skipped} già presenti)";
            SetProgress(false, done);
            // The history file count is the number of files sent in this run only.
            RecordHistory("kopia-repo", true, prefix, uploaded, null, done);

            _logger.LogInformation(
                "Upload S3 repository: {Uploaded} nuovi, {Skipped} già presenti → s3://{Bucket}/{Prefix}",
                uploaded,
                skipped,
                opt.S3.Bucket,
                prefix);

            return (uploaded, skipped);
        }
        catch (Exception ex)
        {
            var error = AgentErrorFormatter.Format(ex, "Upload repository S3 fallito");
            // The history entry on failure records how many files had been sent before the error,
            // then the error is rethrown.
            RecordHistory("kopia-repo", false, prefix, uploaded, error, null);

            throw;
        }
    }

    /// <summary>
    /// Returns true when the file was sent and false when the bucket already holds it. Without
    /// compareContent, an object of equal length counts as present. With it, an equal-length object
    /// is still present when it has no tags, when its mtime tag matches, or when its SHA-256 tag
    /// matches the local hash.
    /// </summary>
    private async Task<bool> UploadFileAsync(
        IAmazonS3 client,
        CloudArchiveOptions opt,
        string localPath,
        string key,
        CancellationToken ct,
        bool compareContent = false)
    {
        var info = new FileInfo(localPath);
        var metadata = new Dictionary<string, string>();

        var head = await TryGetObjectMetadataAsync(client, opt.S3.Bucket, key, ct);

        if (head != null && head.ContentLength == info.Length)
        {
            if (!compareContent)
            {
                return false;
            }

            // A parità di dimensione: tag mtime (tick UTC) uguale o oggetto senza
            // tag significa file invariato; altrimenti decide l'hash SHA256.
            var remoteMtime = head.Metadata["x-amz-meta-mtime"];
            var remoteSha = head.Metadata["x-amz-meta-sha256"];

            // An equal-size object that carries neither tag (for example one written in size-only
            // mode) is treated as unchanged.
            if (string.IsNullOrEmpty(remoteMtime) && string.IsNullOrEmpty(remoteSha))
            {
                return false;
            }

            // A matching mtime tag skips the upload without reading the file, which avoids hashing
            // large unchanged files.
            if (remoteMtime == MtimeTag(info))
            {
                return false;
            }

            // The hash is computed only when sizes match and the mtime differs; it is kept in the
            // metadata so that a re-upload carries it.
            metadata["sha256"] = await ComputeSha256Async(localPath, ct);

            if (string.Equals(remoteSha, metadata["sha256"], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // In compare mode every upload carries the mtime tag, so the next run can skip through the
        // cheap check above; uploads after a size change carry no SHA-256 tag.
        if (compareContent)
        {
            metadata["mtime"] = MtimeTag(info);
        }

        if (info.Length >= MultipartThresholdBytes)
        {
            // Traffic is counted only after UploadMultipartAsync returns, i.e. after the multipart
            // upload has been completed.
            await UploadMultipartAsync(client, opt, localPath, key, info, metadata, ct);
            CountTraffic(info.Length);

            return true;
        }

        await using var stream = File.OpenRead(localPath);

        var request = new PutObjectRequest
        {
            BucketName = opt.S3.Bucket,
            Key = key,
            InputStream = stream,
            StorageClass = ParseStorageClass(opt.S3.StorageClass)
        };

        foreach (var (metaKey, metaValue) in metadata)
        {
            request.Metadata[metaKey] = metaValue;
        }

        await client.PutObjectAsync(request, ct);
        CountTraffic(info.Length);

        return true;
    }

    /// <summary>
    /// The UTC modification time in ticks, as culture-independent digits, so equal timestamps
    /// always give equal strings.
    /// </summary>
    private static string MtimeTag(FileInfo info)
    {
        return info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null only for a missing object; any other error, such as access denied, propagates
    /// to the caller.
    /// </summary>
    private static async Task<GetObjectMetadataResponse?> TryGetObjectMetadataAsync(
        IAmazonS3 client,
        string bucket,
        string key,
        CancellationToken ct)
    {
        try
        {
            return await client.GetObjectMetadataAsync(bucket, key, ct);
        }
        catch (AmazonS3Exception ex) when (
            ex.StatusCode == System.Net.HttpStatusCode.NotFound ||
            string.Equals(ex.ErrorCode, "NotFound", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ex.ErrorCode, "NoSuchKey", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
    }

    /// <summary>
    /// Saves the multipart state in the queue store right after the upload is started, so an
    /// interrupted upload of the same, unchanged file continues from the parts already on S3. The
    /// state is removed again after CompleteMultipartUpload.
    /// </summary>
    private async Task UploadMultipartAsync(
        IAmazonS3 client,
        CloudArchiveOptions opt,
        string localPath,
        string key,
        FileInfo info,
        IReadOnlyDictionary<string, string> metadata,
        CancellationToken ct)
    {
        var bucket = opt.S3.Bucket;

        // Riprendi un upload multipart interrotto se il file non è cambiato
        CloudArchiveMultipartState? saved = _queue.Read(state => state.Multipart.GetValueOrDefault(key));
        var parts = new Dictionary<int, PartETag>();

        // State saved for this key is reused only if bucket, local path, length and modification
        // time all still match; otherwise the old upload is aborted and a new one starts.
        if (saved != null && (saved.Bucket != bucket
            || !string.Equals(saved.FilePath, localPath, StringComparison.OrdinalIgnoreCase)
            || saved.Length != info.Length
            || saved.LastWriteUtc != info.LastWriteTimeUtc))
        {
            _logger.LogInformation("Upload S3 di {Key}: file cambiato dall'upload interrotto, riparto da zero", key);
            // Aborts using the saved bucket, which may differ from the current one; a failure is
            // only logged.
            await TryAbortMultipartAsync(client, saved.Bucket, key, saved.UploadId);
            _queue.Update(state => state.Multipart.Remove(key));
            saved = null;
        }

        if (saved != null)
        {
            try
            {
                var uploaded = await ListUploadedPartsAsync(client, bucket, key, saved.UploadId, ct);

                foreach (var part in uploaded)
                {
                    parts[part.PartNumber] = new PartETag(part.PartNumber, part.ETag);
                }
            }
            catch (AmazonS3Exception ex) when (string.Equals(ex.ErrorCode, "NoSuchUpload", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation(
                    "Upload S3 di {Key}: upload interrotto non più presente su S3, riparto da zero", key);
                _queue.Update(state => state.Multipart.Remove(key));
                saved = null;
                parts.Clear();
            }
        }

        if (saved == null)
        {
            // Tags are attached only when the upload is started, so a resumed upload keeps the
            // metadata of its first start.
            var initiateRequest = new InitiateMultipartUploadRequest
            {
                BucketName = bucket,
                Key = key,
                StorageClass = ParseStorageClass(opt.S3.StorageClass)
            };

            foreach (var (metaKey, metaValue) in metadata)
            {
                initiateRequest.Metadata[metaKey] = metaValue;
            }

            var initiate = await client.InitiateMultipartUploadAsync(initiateRequest, ct);

            // Parti grandi per evitare il limite di 10.000 parti
            var partSize = Math.Max(
                16L * 1024 * 1024,
                (info.Length / 9000L + (1024 * 1024)) / (1024 * 1024) * (1024 * 1024));

            saved = new CloudArchiveMultipartState
            {
                Bucket = bucket,
                UploadId = initiate.UploadId,
                FilePath = localPath,
                Length = info.Length,
                LastWriteUtc = info.LastWriteTimeUtc,
                PartSize = partSize,
                InitiatedUtc = DateTimeOffset.UtcNow
            };
            // Saved before any part is sent, so an interruption after any part can resume.
            _queue.Update(state => state.Multipart[key] = saved);
        }

        // Rounds up: a 100 MiB file with 16 MiB parts gives (100 + 15) / 16 = 7 parts, the last
        // one 4 MiB.
        var partCount = (int)((info.Length + saved!.PartSize - 1) / saved.PartSize);

        if (parts.Count > 0)
        {
            _logger.LogInformation(
                "Upload S3 ripreso: {Key}, parte {Next} di {Count} ({Done} già su S3)",
                key,
                parts.Count + 1,
                partCount,
                parts.Count);
        }

        // Le parti già presenti su S3 vengono saltate: si caricano solo quelle
        // mancanti.
        for (var partNumber = 1; partNumber <= partCount; partNumber++)
        {
            ct.ThrowIfCancellationRequested();

            if (parts.ContainsKey(partNumber))
            {
                continue;
            }

            var offset = (partNumber - 1) * saved.PartSize;
            SetProgress(true, $"Upload S3 {Path.GetFileName(localPath)}: parte {partNumber}/{partCount}");

            var part = await client.UploadPartAsync(new UploadPartRequest
            {
                BucketName = bucket,
                Key = key,
                UploadId = saved.UploadId,
                PartNumber = partNumber,
                FilePath = localPath,
                FilePosition = offset,
                PartSize = Math.Min(saved.PartSize, info.Length - offset)
            }, ct);

            parts[partNumber] = new PartETag(partNumber, part.ETag);
        }

        // The part list must be sent in ascending part-number order; the dictionary has no order
        // of its own, so it is sorted here.
        await client.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest
        {
            BucketName = bucket,
            Key = key,
            UploadId = saved.UploadId,
            PartETags = parts.Values.OrderBy(p => p.PartNumber).ToList()
        }, ct);

        _queue.Update(state => state.Multipart.Remove(key));
    }

    /// <summary>
    /// Follows PartNumberMarker pages until S3 reports no more, so uploads with more parts than one
    /// listing page returns are fully known.
    /// </summary>
    private static async Task<List<PartDetail>> ListUploadedPartsAsync(
        IAmazonS3 client,
        string bucket,
        string key,
        string uploadId,
        CancellationToken ct)
    {
        var result = new List<PartDetail>();
        int? marker = null;

        while (true)
        {
            var request = new ListPartsRequest { BucketName = bucket, Key = key, UploadId = uploadId };

            if (marker.HasValue)
            {
                request.PartNumberMarker = marker.Value.ToString(CultureInfo.InvariantCulture);
            }

            var response = await client.ListPartsAsync(request, ct);
            result.AddRange(response.Parts);

            if (!response.IsTruncated)
            {
                return result;
            }

            marker = response.NextPartNumberMarker;
        }
    }

    /// <summary>
    /// Runs without a cancellation token and only logs failures, so a failed abort never stops the
    /// caller.
    /// </summary>
    private async Task TryAbortMultipartAsync(IAmazonS3 client, string bucket, string key, string uploadId)
    {
        try
        {
            await client.AbortMultipartUploadAsync(bucket, key, uploadId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Annullamento upload S3 interrotto non riuscito: {Key}", key);
        }
    }

    /// <summary>
    /// Le parti si pagano per giorni di ritenzione: gli upload multipart interrotti
    /// vengono abortiti dopo <see cref="AbandonedMultipartAge"/>.
    /// </summary>
    private async Task AbortAbandonedMultipartUploadsIfDueAsync()
    {
        if (!_configStore.IsConfigured() || !_configStore.GetEffective().Enabled)
        {
            return;
        }

        // Runs at most once per 24 hours; the timestamp is read before the gate is taken.
        if (_lastAbandonedMultipartCheckUtc is { } last &&
            DateTimeOffset.UtcNow - last < AbandonedMultipartCheckInterval)
        {
            return;
        }

        // A busy gate means an upload is running, and the scan is skipped without updating the
        // timestamp.
        var acquired = await _uploadGate.WaitAsync(0);

        if (!acquired)
        {
            return;
        }

        try
        {
            _lastAbandonedMultipartCheckUtc = DateTimeOffset.UtcNow;
            var opt = _configStore.GetEffective();
            using var client = CreateClient(opt);
            // Limited to this machine's base prefix, e.g. "PC01/", so uploads under other prefixes
            // in the same bucket are left alone.
            var prefix = BuildPrefix(opt, "").TrimEnd('/') + "/";
            var cutoff = DateTime.UtcNow - AbandonedMultipartAge;
            string? keyMarker = null;
            string? uploadIdMarker = null;
            var aborted = 0;

            while (true)
            {
                var response = await client.ListMultipartUploadsAsync(new ListMultipartUploadsRequest
                {
                    BucketName = opt.S3.Bucket,
                    Prefix = prefix,
                    KeyMarker = keyMarker,
                    UploadIdMarker = uploadIdMarker
                });

                foreach (var upload in response.MultipartUploads.Where(u => u.Initiated.ToUniversalTime() < cutoff))
                {
                    await TryAbortMultipartAsync(client, opt.S3.Bucket, upload.Key, upload.UploadId);
                    // Lo stato salvato va tolto: una ripresa successiva userebbe
                    // un multipart ormai abortito.
                    _queue.Update(state =>
                    {
                        // The saved state is removed only if it refers to the same upload id;
                        // state for a newer upload of the same key stays.
                        if (state.Multipart.TryGetValue(upload.Key, out var saved) && saved.UploadId == upload.UploadId)
                        {
                            state.Multipart.Remove(upload.Key);
                        }

                        return 0;
                    });
                    aborted++;
                }

                if (!response.IsTruncated)
                {
                    break;
                }

                // Both markers are needed to continue the listing, since several uploads can share
                // one key.
                keyMarker = response.NextKeyMarker;
                uploadIdMarker = response.NextUploadIdMarker;
            }

            if (aborted > 0)
            {
                _logger.LogInformation(
                    "Annullati {Count} upload S3 interrotti da più di 7 giorni (prefisso {Prefix})",
                    aborted,
                    prefix);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Controllo upload S3 abbandonati non riuscito");
        }
        finally
        {
            _uploadGate.Release();
        }
    }

    /// <summary>
    /// Falls back to region eu-west-1 when none is set. Every caller disposes the returned client
    /// with using.
    /// </summary>
    private static IAmazonS3 CreateClient(CloudArchiveOptions opt)
    {
        var region = Amazon.RegionEndpoint.GetBySystemName(
            string.IsNullOrWhiteSpace(opt.S3.Region) ? "eu-west-1" : opt.S3.Region);

        return new AmazonS3Client(opt.S3.AccessKeyId, opt.S3.SecretAccessKey, region);
    }

    /// <summary>
    /// Builds "{base}/{category}" with forward slashes. Example: prefix
    /// "backup/{client}/{hostname}", client "Shop 1" and machine "PC01" give
    /// "backup/Shop_1/PC01/mysql"; an empty prefix gives "PC01/mysql". The placeholders are matched
    /// ignoring case, and only the client name is sanitized.
    /// </summary>
    private static string BuildPrefix(CloudArchiveOptions opt, string category)
    {
        var hostname = Environment.MachineName;
        var client = SanitizeKeySegment(string.IsNullOrWhiteSpace(opt.ClientName)
            ? "senza-cliente" : opt.ClientName.Trim());

        var basePrefix = string.IsNullOrWhiteSpace(opt.S3.Prefix)
            ? hostname
            : opt.S3.Prefix
                .Replace("{hostname}", hostname, StringComparison.OrdinalIgnoreCase)
                .Replace("{client}", client, StringComparison.OrdinalIgnoreCase)
                .Replace("{cliente}", client, StringComparison.OrdinalIgnoreCase);

        return (basePrefix.Trim('/') + "/" + category).Replace('\\', '/');
    }

    private async Task UploadAndDeleteProbeAsync(
        IAmazonS3 client,
        CloudArchiveOptions opt,
        S3StorageClass storageClass,
        CancellationToken ct)
    {
        // The probe goes under the "_connection-test" category of this machine's prefix, using the
        // same storage class as real uploads.
        var key = BuildPrefix(opt, "_connection-test") + "/kopiacentral-probe.txt";
        var body = $"kopia-central-probe {DateTimeOffset.UtcNow:o}";
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);

        await using var stream = new MemoryStream(bytes);

        await client.PutObjectAsync(new PutObjectRequest
        {
            BucketName = opt.S3.Bucket,
            Key = key,
            InputStream = stream,
            ContentType = "text/plain",
            StorageClass = storageClass
        }, ct);

        try
        {
            // Failing to delete the probe is only logged, so the connection test still counts as
            // passed.
            await client.DeleteObjectAsync(opt.S3.Bucket, key, ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Cancellazione file di prova S3 non riuscita: {Key}", key);
        }
    }

    private static S3StorageClass ParseStorageClass(string? value)
    {
        // Blank or "GLACIER" maps to DEEP_ARCHIVE; any other value is trimmed and uppercased, e.g.
        // "standard_ia" becomes "STANDARD_IA".
        if (string.IsNullOrWhiteSpace(value) ||
            string.Equals(value.Trim(), "GLACIER", StringComparison.OrdinalIgnoreCase))
        {
            return S3StorageClass.DeepArchive;
        }

        return new S3StorageClass(value.Trim().ToUpperInvariant());
    }

    private static string SanitizeKeySegment(string value)
    {
        // Every character that is not a letter or digit becomes "_"; the length never changes.
        return string.Concat(value.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_'));
    }

    private static string NormalizePrefix(string? prefix)
    {
        var p = (prefix ?? "").Replace('\\', '/').Trim().TrimStart('/');

        if (string.IsNullOrEmpty(p))
        {
            return "";
        }

        return p.EndsWith('/') ? p : p + "/";
    }

    /// <summary>
    /// Example: "a/b/" gives "a/", "a/" gives "" (the root), and "" gives null, meaning there is no
    /// parent.
    /// </summary>
    private static string? ParentPrefix(string prefix)
    {
        if (string.IsNullOrEmpty(prefix))
        {
            return null;
        }

        var trimmed = prefix.TrimEnd('/');
        var index = trimmed.LastIndexOf('/');

        if (index >= 0)
        {
            return trimmed[..(index + 1)];
        }

        return "";
    }

    /// <summary>
    /// Only the top level of the folder is searched; a null, blank or missing folder gives an empty
    /// list.
    /// </summary>
    private static List<string> ListExistingFiles(string? directory, string pattern)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return [];
        }

        return Directory.GetFiles(directory, pattern, SearchOption.TopDirectoryOnly).ToList();
    }

    private void SetProgress(bool inProgress, string text)
    {
        lock (_statusGate)
        {
            _status.UploadInProgress = inProgress;
            _status.ProgressText = text;

            // Finishing a step (inProgress false) also clears LastError, so a later success hides
            // an earlier failure.
            if (!inProgress)
            {
                _status.LastError = null;
            }
        }
    }

    /// <summary>
    /// A successful object or folder upload clears LastError as well.
    /// </summary>
    private void SetLastUpload(string key)
    {
        lock (_statusGate)
        {
            _status.LastUploadUtc = DateTimeOffset.UtcNow;
            _status.LastUploadKey = key;
            _status.LastError = null;
        }
    }

    /// <summary>
    /// Clears the progress text so that the status shows the error instead of a stale step.
    /// </summary>
    private void SetError(string message)
    {
        lock (_statusGate)
        {
            _status.UploadInProgress = false;
            _status.LastError = message;
            _status.ProgressText = null;
        }
    }

    private void SetConnectionResult(bool ok, string? error)
    {
        lock (_statusGate)
        {
            _status.ConnectionOk = ok;
            // The error text is kept only for failed tests; a successful test clears it.
            _status.ConnectionError = ok ? null : error;
            _status.ConnectionTestUtc = DateTimeOffset.UtcNow;
        }
    }

    private void RecordHistory(
        string category,
        bool success,
        string key,
        int fileCount,
        string? error,
        string? message)
    {
        lock (_statusGate)
        {
            _history.Insert(0, new CloudArchiveUploadHistoryEntryDto
            {
                Utc = DateTimeOffset.UtcNow,
                Category = category,
                Key = key,
                FileCount = fileCount,
                Success = success,
                Error = error,
                Message = message
            });

            // Trims from the tail, which holds the oldest entries because new ones are inserted at
            // index 0.
            if (_history.Count > MaxHistoryEntries)
            {
                _history.RemoveRange(MaxHistoryEntries, _history.Count - MaxHistoryEntries);
            }
        }
    }

    private static CloudArchiveUploadHistoryEntryDto CloneHistoryEntry(CloudArchiveUploadHistoryEntryDto h)
    {
        return new CloudArchiveUploadHistoryEntryDto
        {
            Utc = h.Utc,
            Category = h.Category,
            Key = h.Key,
            FileCount = h.FileCount,
            Success = h.Success,
            Error = h.Error,
            Message = h.Message
        };
    }

    /// <summary>
    /// Copies every field and rebuilds both lists, so the returned status shares no mutable object
    /// with _status.
    /// </summary>
    private static CloudArchiveStatusDto CloneStatus(CloudArchiveStatusDto s)
    {
        return new CloudArchiveStatusDto
        {
            Configured = s.Configured,
            Enabled = s.Enabled,
            MySqlEnabled = s.MySqlEnabled,
            DiskImageEnabled = s.DiskImageEnabled,
            RepositoryEnabled = s.RepositoryEnabled,
            SourcesDefaultEnabled = s.SourcesDefaultEnabled,
            Bucket = s.Bucket,
            Prefix = s.Prefix,
            Region = s.Region,
            StorageClass = s.StorageClass,
            AccessKeyConfigured = s.AccessKeyConfigured,
            LastUploadUtc = s.LastUploadUtc,
            LastUploadKey = s.LastUploadKey,
            LastError = s.LastError,
            UploadInProgress = s.UploadInProgress,
            ProgressText = s.ProgressText,
            ConnectionOk = s.ConnectionOk,
            ConnectionError = s.ConnectionError,
            ConnectionTestUtc = s.ConnectionTestUtc,
            SourcePaths = s.SourcePaths.Select(r => new CloudArchiveSourceRuleDto { Path = r.Path, Enabled = r.Enabled }).ToList(),
            RecentUploads = s.RecentUploads.Select(CloneHistoryEntry).ToList()
        };
    }
}
