namespace KopiaCentral.Agent;

/// <summary>Archivio cloud riservato all'agent (S3 Glacier / Glacier Deep Archive).</summary>
public sealed class CloudArchiveOptions
{
    public const string SectionName = "CloudArchive";

    public bool Enabled { get; set; }
    public CloudArchiveS3Options S3 { get; set; } = new();
    public bool MySqlEnabled { get; set; }
    public bool DiskImageEnabled { get; set; }
    /// <summary>
    /// Only RepositoryEnabled defaults to on; the other switches start off.
    /// </summary>
    public bool RepositoryEnabled { get; set; } = true;
    public bool SourcesDefaultEnabled { get; set; }
    /// <summary>Versione schema opzioni cloud; usata per migrare v1→v2 (vedi CloudArchiveConfigStore).</summary>
    public int OptionsVersion { get; set; }

    /// <summary>
    /// Opzionale: nome client personalizzato (null se non impostato).
    /// </summary>
    public string? ClientName { get; set; }

    /// <summary>
    /// Override per sorgente: percorso normalizzato → abilitato; se assente vale
    /// <see cref="SourcesDefaultEnabled"/>.
    /// </summary>

    // Filled into the instance above, so the comparer survives a reload.
    [System.Text.Json.Serialization.JsonObjectCreationHandling(System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public Dictionary<string, bool> SourcePaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class CloudArchiveS3Options
{
    /// <summary>
    /// An empty bucket, key id or secret makes CloudArchiveConfigStore.IsConfigured false.
    /// </summary>
    public string Bucket { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string Region { get; set; } = "eu-west-1";
    public string AccessKeyId { get; set; } = "";
    public string SecretAccessKey { get; set; } = "";
    /// <summary>
    /// The default class matches the migration target, so the Glacier migration leaves it
    /// unchanged.
    /// </summary>
    public string StorageClass { get; set; } = "DEEP_ARCHIVE";
}
