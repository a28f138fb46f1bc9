/*
 * Stores the cloud archive settings as a JSON file, seeded from the configured defaults until a
 * file exists. The file lives in the common application data folder on Windows and in a "state"
 * folder under the content root elsewhere. GetEffective serves a cached copy, runs two migrations
 * on it and writes the file back when either changed. Save and the Set methods reload from the
 * file, apply the change, write it and refresh the cache. Every public result is a clone, so
 * callers cannot alter the cache, and one lock serializes cache and file access within the
 * instance.
 */
using KopiaCentral.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace KopiaCentral.Agent;

public sealed class CloudArchiveConfigStore
{
    /// <summary>
    /// Only indentation is set, so JSON property names are the C# names and matching on read is
    /// case-sensitive.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _path;
    private readonly CloudArchiveOptions _defaults;
    /// <summary>
    /// Null until the first GetEffective or the first successful write; PersistUnlocked replaces it
    /// with a clone of whatever it wrote.
    /// </summary>
    private CloudArchiveOptions? _cached;
    private readonly object _gate = new();

    public CloudArchiveConfigStore(IOptions<CloudArchiveOptions> defaults, IHostEnvironment env)
    {
        // A private clone, so later changes to the options object or to the defaults handed out
        // never reach the other.
        _defaults = Clone(defaults.Value);
        var baseDir = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
            : Path.Combine(env.ContentRootPath, "state");
        Directory.CreateDirectory(baseDir);
        _path = Path.Combine(baseDir, "cloud-archive.json");
    }

    public CloudArchiveOptions GetEffective()
    {
        lock (_gate)
        {
            // LoadUnlocked returns null both for a missing file and for an unreadable one, so
            // either case falls back to the defaults here.
            if (_cached == null)
                _cached = LoadUnlocked() ?? Clone(_defaults);
            // The non-short-circuit | makes both migrations run, and the file is written when
            // either changed. Defaults left at OptionsVersion 0 make the first read write the
            // file, unless a file exists that could not be read: that one is left as it is.
            if ((MigrateLegacyGlacier(_cached) | MigrateUploadDefaults(_cached))
                && (!File.Exists(_path) || LoadUnlocked() is not null))
                PersistUnlocked(_cached);
            return Clone(_cached);
        }
    }

    /// <summary>
    /// Enabled is always overwritten. A null ClientName keeps the old one, while a blank one clears
    /// it. Blank S3 fields keep their old values. Prefix changes whenever it is non-null, so an
    /// empty Prefix is stored; " /backups/pc1/ " becomes "backups/pc1". The secret changes only
    /// when updateSecret is true and it is non-null. StorageClass "deep_archive " becomes
    /// "DEEP_ARCHIVE".
    /// </summary>
    public CloudArchiveOptions Save(CloudArchiveConfigurePayload payload, bool updateSecret)
    {
        lock (_gate)
        {
            // Starts from the file, not the cache. An unreadable file refuses the write.
            var current = LoadForWriteUnlocked();
            current.Enabled = payload.Enabled;
            if (payload.ClientName is not null)
                current.ClientName = string.IsNullOrWhiteSpace(payload.ClientName)
                    ? null
                    : payload.ClientName.Trim();
            if (payload.S3 != null)
            {
                if (!string.IsNullOrWhiteSpace(payload.S3.Bucket))
                    current.S3.Bucket = payload.S3.Bucket.Trim();
                if (payload.S3.Prefix is not null)
                    current.S3.Prefix = payload.S3.Prefix.Trim().Trim('/');
                if (!string.IsNullOrWhiteSpace(payload.S3.Region))
                    current.S3.Region = payload.S3.Region.Trim();
                if (!string.IsNullOrWhiteSpace(payload.S3.AccessKeyId))
                    current.S3.AccessKeyId = payload.S3.AccessKeyId.Trim();
                if (updateSecret && payload.S3.SecretAccessKey is not null)
                    current.S3.SecretAccessKey = payload.S3.SecretAccessKey;
                if (!string.IsNullOrWhiteSpace(payload.S3.StorageClass))
                    current.S3.StorageClass = payload.S3.StorageClass.Trim().ToUpperInvariant();
            }

            if (payload.MySqlEnabled.HasValue) current.MySqlEnabled = payload.MySqlEnabled.Value;
            if (payload.DiskImageEnabled.HasValue) current.DiskImageEnabled = payload.DiskImageEnabled.Value;
            if (payload.RepositoryEnabled.HasValue) current.RepositoryEnabled = payload.RepositoryEnabled.Value;
            if (payload.SourcesDefaultEnabled.HasValue) current.SourcesDefaultEnabled = payload.SourcesDefaultEnabled.Value;
            // Rules are only added or overwritten, never removed. "C:/Data/" and "c:\data" land on
            // the same key through NormalizePath and the case-insensitive comparer.
            if (payload.SourcePaths != null)
                foreach (var rule in payload.SourcePaths)
                    if (!string.IsNullOrWhiteSpace(rule.Path))
                        current.SourcePaths[NormalizePath(rule.Path)] = rule.Enabled;

            PersistUnlocked(current);
            return Clone(current);
        }
    }

    public void SetMySqlEnabled(bool enabled)
    {
        Update(current => current.MySqlEnabled = enabled);
    }

    public void SetDiskImageEnabled(bool enabled)
    {
        Update(current => current.DiskImageEnabled = enabled);
    }

    public void SetRepositoryEnabled(bool enabled)
    {
        Update(current => current.RepositoryEnabled = enabled);
    }

    public void SetSourceEnabled(string path, bool enabled)
    {
        Update(current => current.SourcePaths[NormalizePath(path)] = enabled);
    }

    /// <summary>
    /// Region and prefix are not checked; only bucket, access key id and secret must be non-blank.
    /// </summary>
    public bool IsConfigured()
    {
        var opt = GetEffective();
        return !string.IsNullOrWhiteSpace(opt.S3.Bucket)
               && !string.IsNullOrWhiteSpace(opt.S3.AccessKeyId)
               && !string.IsNullOrWhiteSpace(opt.S3.SecretAccessKey);
    }

    public bool IsMySqlUploadEnabled()
    {
        var opt = GetEffective();
        return opt is { Enabled: true, MySqlEnabled: true } && IsConfigured();
    }

    public bool IsDiskImageUploadEnabled()
    {
        var opt = GetEffective();
        return opt is { Enabled: true, DiskImageEnabled: true } && IsConfigured();
    }

    public bool IsRepositoryUploadEnabled()
    {
        var opt = GetEffective();
        return opt is { Enabled: true, RepositoryEnabled: true } && IsConfigured();
    }

    /// <summary>
    /// A path with no rule of its own follows SourcesDefaultEnabled. A stored "D:\Docs" = false
    /// answers false for "d:/docs/" even when the default is true.
    /// </summary>
    public bool IsSourceUploadEnabled(string path)
    {
        var opt = GetEffective();
        if (!opt.Enabled || !IsConfigured()) return false;
        var normalized = NormalizePath(path);
        return opt.SourcePaths.TryGetValue(normalized, out var flag)
            ? flag
            : opt.SourcesDefaultEnabled;
    }

    /// <summary>
    /// Follows the same load, change and persist steps as Save. It throws InvalidOperationException
    /// when the file exists but cannot be read.
    /// </summary>
    private void Update(Action<CloudArchiveOptions> mutate)
    {
        lock (_gate)
        {
            var current = LoadForWriteUnlocked();
            mutate(current);
            PersistUnlocked(current);
        }
    }

    private void PersistUnlocked(CloudArchiveOptions current)
    {
        // Recreates the folder at write time, so a folder removed after construction does not make
        // the write fail.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The file holds the S3 secret access key.
        KopiaRepositoryPasswordStore.RestrictToAdministrators(_path);
        File.WriteAllText(_path, JsonSerializer.Serialize(current, JsonOptions));
        // The cache is replaced only after the write returns, so a failed write leaves the old
        // cached value in place.
        _cached = Clone(current);
    }

    /// <summary>
    /// An empty StorageClass, or GLACIER in any case with surrounding spaces, becomes DEEP_ARCHIVE
    /// and reports a change. Other values such as STANDARD are left alone.
    /// </summary>
    private static bool MigrateLegacyGlacier(CloudArchiveOptions opt)
    {
        // GLACIER è una classe retrieval-oriented; per archivio a freddo si vuole DEEP_ARCHIVE.
        var sc = opt.S3.StorageClass?.Trim();
        if (string.IsNullOrWhiteSpace(sc) || string.Equals(sc, "GLACIER", StringComparison.OrdinalIgnoreCase))
        {
            opt.S3.StorageClass = "DEEP_ARCHIVE";
            return true;
        }

        return false;
    }

    /// <summary>
    /// v1 → v2: abilita l'upload del repository e, se l'archivio cloud è attivo, anche quello
    /// dell'immagine disco.
    /// </summary>
    private static bool MigrateUploadDefaults(CloudArchiveOptions opt)
    {
        // Versions 0 and 1 are upgraded. For example, a file at version 1 with Enabled true and
        // both upload flags false ends at version 2 with RepositoryEnabled and DiskImageEnabled
        // true.
        if (opt.OptionsVersion >= 2)
            return false;

        opt.RepositoryEnabled = true;
        if (opt.Enabled)
            opt.DiskImageEnabled = true;

        opt.OptionsVersion = 2;
        return true;
    }

    /// <summary>
    /// Every exception is swallowed, whether from I/O or JSON, and a file that holds JSON null also
    /// yields null. Callers cannot tell "missing" from "broken" without File.Exists.
    /// </summary>
    private CloudArchiveOptions? LoadUnlocked()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            return JsonSerializer.Deserialize<CloudArchiveOptions>(File.ReadAllText(_path), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The defaults when there is no file yet; a file that exists but cannot be read throws.</summary>
    private CloudArchiveOptions LoadForWriteUnlocked() =>
        LoadUnlocked() ?? (File.Exists(_path)
            ? throw new InvalidOperationException($"Config archivio cloud non leggibile: {_path}")
            : Clone(_defaults));

    /// <summary>
    /// Copies S3 into a new object and SourcePaths into a new dictionary, always with the
    /// case-insensitive comparer whatever the source dictionary used.
    /// </summary>
    private static CloudArchiveOptions Clone(CloudArchiveOptions o)
    {
        return new CloudArchiveOptions
        {
            Enabled = o.Enabled,
            S3 = new CloudArchiveS3Options
            {
                Bucket = o.S3.Bucket,
                Prefix = o.S3.Prefix,
                Region = o.S3.Region,
                AccessKeyId = o.S3.AccessKeyId,
                SecretAccessKey = o.S3.SecretAccessKey,
                StorageClass = o.S3.StorageClass
            },
            MySqlEnabled = o.MySqlEnabled,
            DiskImageEnabled = o.DiskImageEnabled,
            RepositoryEnabled = o.RepositoryEnabled,
            SourcesDefaultEnabled = o.SourcesDefaultEnabled,
            OptionsVersion = o.OptionsVersion,
            SourcePaths = new Dictionary<string, bool>(o.SourcePaths, StringComparer.OrdinalIgnoreCase),
            ClientName = o.ClientName
        };
    }

    /// <summary>
    /// Trims, turns slashes into backslashes and drops trailing backslashes: " D:/Backup/Docs/ "
    /// gives "D:\Backup\Docs". A drive root "C:\" gives "C:".
    /// </summary>
    private static string NormalizePath(string path)
    {
        return path.Trim().Replace('/', '\\').TrimEnd('\\');
    }
}
