namespace KopiaCentral.Contracts;

/// <summary>
/// How many backups to keep for each retention period (Kopia policy keep lengths).
/// </summary>
public sealed class KopiaKeepOptions
{
    /// <summary>
    /// Null leaves a retention period unset. With no JsonPropertyName, the JSON names follow the
    /// serializer's naming policy.
    /// </summary>
    public int? Latest { get; set; }
    public int? Hourly { get; set; }
    public int? Daily { get; set; }
    public int? Weekly { get; set; }
    public int? Monthly { get; set; }
    public int? Annual { get; set; }
}
