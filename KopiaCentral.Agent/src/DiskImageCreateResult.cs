namespace KopiaCentral.Agent;

/// <summary>Esito di una creazione immagine disco (path assoluto su NAS o UNC).</summary>
public sealed class DiskImageCreateResult
{
    /// <summary>
    /// Defaults to empty, not null, so callers can read it without a null check.
    /// </summary>
    public string OutputDirectory { get; set; } = "";
    public long TotalSizeBytes { get; set; }
    /// <summary>
    /// Empty lists by default, so a result with nothing imaged still serialises as empty arrays.
    /// </summary>
    public List<string> ImageFiles { get; set; } = [];
    public List<string> Volumes { get; set; } = [];
    public List<string> SkippedVolumes { get; set; } = [];
    public string? Detail { get; set; }
}
