namespace KopiaCentral.Agent;

/// <summary>
/// Bound values act as defaults for DiskImageConfigStore only while no saved disk-image.json can be
/// read. A saved file replaces them as a whole.
/// </summary>
public sealed class DiskImageOptions
{
    /// <summary>
    /// Name of the configuration section these defaults are read from.
    /// </summary>
    public const string SectionName = "DiskImage";

    /// <summary>Schedulazione automatica immagini disco abilitata dal pannello.</summary>
    public bool Enabled { get; set; }
    /// <summary>Volumi da immagazzinare, es. ["C:", "D:"]. Default principale C:.</summary>
    public List<string> Volumes { get; set; } = ["C:"];

    /// <summary>HH:mm locale; esecuzione quando i giorni si azzerano.</summary>
    public string ScheduleTime { get; set; } = "02:00";

    /// <summary>Cicli completi tra un run e il successivo (stesso di Kopia e database).</summary>
    public int ScheduleEveryDays { get; set; } = 7;

    /// <summary>Metri massimi generazioni: 1, 3 o 7 cicli completi conservati.</summary>
    public int KeepCount { get; set; } = 3;

    /// <summary>
    /// Limite robocopy in MB/s: 0 = senza limite, 1-1000 = cap esplicito.
    /// Maggiore valore = backup più veloce. Default 12 (2 MB/s troppo lento).
    /// </summary>
    public int RobocopyLimitMbps { get; set; } = 12;

    /// <summary>Cartella relativa sotto la radice shared (es. DiskImages).</summary>
    public string RelativeSubfolder { get; set; } = @"KopiaCentral\DiskImages";

    /// <summary>Percorso UNC completo opzionale (override totale).</summary>
    public string? OutputDirectoryOverride { get; set; }

    /// <summary>Utente DOMINIO\utente per accesso SMB alla share (password per-agent per enrollment).</summary>
    public string? SmbUserName { get; set; }

    /// <summary>
    /// Imaging tool run once per volume as «tool VOLUME TARGET.vhdx»; empty = volume-image(.exe)
    /// found on PATH. Read from appsettings only.
    /// </summary>
    public string? ImageToolPath { get; set; }
}
