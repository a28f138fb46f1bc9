using System.Text.Json;

namespace KopiaCentral.Contracts;

public sealed class DiskImageFileDto
{
    public string Path { get; set; } = "";

    public long SizeBytes { get; set; }

    public DateTimeOffset CreatedUtc { get; set; }

    /// <summary>
    /// Ultimo esito noto del run che ha prodotto questo file. Nullo per file
    /// creati prima dell'introduzione del metadata sidecar (gestito come
    /// "successo non verificato" lato UI).
    /// </summary>
    public bool? RunSuccess { get; set; }

    public bool RunCancelled { get; set; }

    public string? RunMessage { get; set; }

    public string? RunErrorDetail { get; set; }
}

/// <summary>
/// Elemento leggero della cronologia di run del diagnostic image dell'agent.
/// Permette di distinguere un'immagine "OK" da "cancellata", "fallita" o di
/// vedere lo stato di quella non ancora completata, senza dover aprire il
/// file .log associato.
/// </summary>
public sealed class DiskImageRunLogDto
{
    public DateTimeOffset StartedUtc { get; set; }

    /// <summary>
    /// Null while the run has not completed yet.
    /// </summary>
    public DateTimeOffset? FinishedUtc { get; set; }

    public bool Success { get; set; }

    public bool Cancelled { get; set; }

    public string? Message { get; set; }

    public string? ErrorDetail { get; set; }

    public long TotalSizeBytes { get; set; }

    public int ResumeCount { get; set; }

    /// <summary>
    /// True se l'immagine e' stata marcata come parziale.
    /// </summary>
    public bool Partial { get; set; }

    /// <summary>
    /// "manual" o "scheduled".
    /// </summary>
    public string Trigger { get; set; } = "manual";

    public List<string> Volumes { get; set; } = [];

    public List<string> ImageFiles { get; set; } = [];

    /// <summary>
    /// True se il run e' marcato come parziale e non e' ne' riuscito ne' cancellato.
    /// </summary>
    public bool IsPartial() => Partial && !Success && !Cancelled;
}

/// <summary>
/// Stima in un colpo solo del costo di una diagnostic image scegliendo uno o
/// più volumi: spazio libero a destinazione e un'occupazione per volume.
/// I valori sono approssimati e vanno letti come ordine di grandezza.
/// </summary>
public sealed class DiskImageEstimateDto
{
    public string Destination { get; set; } = "";

    public long FreeGb { get; set; }

    public DateTimeOffset MeasuredUtc { get; set; }

    public List<DiskImageVolumeEstimateDto> Volumes { get; set; } = [];
}

public sealed class DiskImageVolumeEstimateDto
{
    public string Volume { get; set; } = "";

    public long NeededGb { get; set; }

    public bool Missing { get; set; }
}

/// <summary>
/// Comunica all'agent l'URL dell'hub di destinazione.
/// </summary>
public sealed class AgentSetHubUrlPayload
{
    /// <summary>
    /// Marked required, so System.Text.Json rejects a payload that lacks this field.
    /// </summary>
    public required string HubUrl { get; set; }

    /// <summary>
    /// Token sostitutivo da usare al prossimo pairing. Serve a spostare un
    /// agent su un nuovo server senza ridistribuire il pacchetto di
    /// installazione ad ogni macchina.
    /// </summary>
    public string? EnrollmentToken { get; set; }
}

public sealed class DiskImageConfigurePayload
{
    public bool Enabled { get; set; }

    public List<string> Volumes { get; set; } = [];

    /// <summary>
    /// Intervallo di rinnovo dell'immagine di diagnostica (giorni).
    /// </summary>
    public int ScheduleEveryDays { get; set; } = 7;

    public string? ScheduleTime { get; set; }

    /// <summary>
    /// Ultime N immagini diagnostiche conservate (default 2).
    /// </summary>
    public int KeepCount { get; set; } = 2;

    /// <summary>
    /// Cartella di output forzata per le immagini.
    /// </summary>
    public string? OutputDirectoryOverride { get; set; }

    /// <summary>
    /// Sottocartella, sotto la radice di destinazione, in cui vengono scritte
    /// le immagini di diagnostica.
    /// </summary>
    public string RelativeSubfolder { get; set; } = "KopiaCentral\\DiskImages";

    /// <summary>
    /// Limite velocità robocopy (MB/s) quando la destinazione è UNC/NAS.
    /// 0 = nessun limite.
    /// </summary>
    public int RobocopyLimitMbps { get; set; } = 12;

    /// <summary>
    /// Credenziali SMB per percorsi UNC.
    /// </summary>
    public string? SmbUserName { get; set; }

    public string? SmbPassword { get; set; }

    /// <summary>
    /// Upload verso AWS S3 oltre all'output della destinazione primaria.
    /// </summary>
    public bool? CloudArchiveEnabled { get; set; }
}

public sealed class DiskImageRunPayload
{
    public List<string> Volumes { get; set; } = [];
}

public sealed class DiskImageDeletePayload
{
    /// <summary>
    /// Required, so a delete payload without a path fails deserialization rather than reaching the
    /// agent with an empty value.
    /// </summary>
    public required string Path { get; set; }
}

public sealed class DiskImageSmbTestPayload
{
    public string? SmbUserName { get; set; }

    public string? SmbPassword { get; set; }
}

public sealed class FolderS3StatusDto
{
    public bool Enabled { get; set; }

    public int ScheduleEveryDays { get; set; } = 7;

    public string? ScheduleTime { get; set; }

    public List<FolderS3FolderDto> Folders { get; set; } = [];

    public List<FolderS3RunLogDto> RecentRuns { get; set; } = [];

    public bool Running { get; set; }

    /// <summary>
    /// Istante in cui il backup folder-to-S3 in corso è partito (per il timer
    /// "In esecuzione da X" nell'Hub). Null quando non c'è un run in corso.
    /// </summary>
    public DateTimeOffset? RunStartedUtc { get; set; }

    public bool S3Ready { get; set; }

    /// <summary>
    /// Riga testuale di avanzamento corrente (es. "3/10 · pdf/2026/sub/f.pdf ·
    /// verifica integrità"), usata dall'Hub per la barra di avanzamento.
    /// </summary>
    public string? ProgressText { get; set; }

    /// <summary>
    /// Percentuale di avanzamento (0–100).
    /// </summary>
    public int? ProgressPercent { get; set; }

    public DateTimeOffset? ProgressUpdatedUtc { get; set; }

    public string? Error { get; set; }

    /// <summary>
    /// Ultimo upload riuscito.
    /// </summary>
    public DateTimeOffset? LastUploadUtc { get; set; }

    /// <summary>
    /// Ultimo tentativo di run (successo o fallimento), distinto da LastUploadUtc.
    /// </summary>
    public DateTimeOffset? LastAttemptUtc { get; set; }

    public DateTimeOffset? NextUploadUtc { get; set; }

    public long? LastUploadSizeBytes { get; set; }

    public string? SmbUserName { get; set; }

    public bool SmbCredentialConfigured { get; set; }

    /// <summary>
    /// True se la configurazione dell'agent può essere modificata dall'Hub.
    /// </summary>
    public bool ConfigurableFromHub { get; set; } = true;

    /// <summary>
    /// True se esiste almeno una cartella configurata con un percorso non vuoto.
    /// </summary>
    public bool HasFolders() => Folders.Any(f => !string.IsNullOrWhiteSpace(f.Path));

    /// <summary>
    /// True se l'ultimo run noto non e' andato a buon fine. Cancellati e run
    /// con soli file non letti non contano qui.
    /// </summary>
    public bool LastRunFailed()
    {
        // A disabled feature, or one with no folder whose path is non-blank, never reports a
        // failure, whatever RecentRuns or Error hold.
        if (!Enabled || !HasFolders())
        {
            return false;
        }

        // This check must come before the failure test, because an unread-only run may carry
        // Success false. The early return also hides a non-blank Error for as long as the latest
        // run is unread-only.
        if (LastRunUnreadOnly())
        {
            return false;
        }

        var last = RecentRuns.FirstOrDefault();
        // RecentRuns[0] is treated as the latest run, so the list must be ordered newest first. A
        // run still in progress (no FinishedUtc) or a cancelled run does not count as failed. A
        // non-blank status Error does, even when RecentRuns is empty. Success here is the computed
        // value, so failed files or a legacy failure count in the run message also make the run
        // failed.
        return (last is { FinishedUtc: not null, Success: false, Cancelled: false }) ||
               !string.IsNullOrWhiteSpace(Error);
    }

    /// <summary>
    /// True se l'ultimo run si e' concluso con soli file non letti.
    /// </summary>
    public bool LastRunUnreadOnly()
    {
        // Same gate as LastRunFailed. A disabled feature, or one without a non-blank folder path,
        // is never reported as unread-only.
        if (!Enabled || !HasFolders())
        {
            return false;
        }

        // Relies on the same newest-first order of RecentRuns as LastRunFailed.
        var last = RecentRuns.FirstOrDefault();
        // An empty RecentRuns gives null here, which is not equal to true, so the result is false.
        return last?.OnlyUnreadFiles() == true;
    }
}

public sealed class FolderS3FolderDto
{
    public string Path { get; set; } = "";

    public DateTimeOffset? LastUploadUtc { get; set; }

    public string? LastError { get; set; }

    public int LastFileCount { get; set; }

    public long LastSizeBytes { get; set; }
}

/// <summary>
/// Entry della cronologia di run "folder to S3". Distingue "riuscito",
/// "fallito" e "cancellato" come per le altre feature.
/// </summary>
public sealed class FolderS3RunLogDto
{
    /// <summary>
    /// Holds the flag exactly as set. The Success getter combines it with the cancel, failure and
    /// error checks.
    /// </summary>
    private bool _success;
    /// <summary>
    /// Never negative, because the FailedFileCount setter clamps it. Zero means "not reported" to
    /// the getter.
    /// </summary>
    private int _failedFileCount;

    public DateTimeOffset StartedUtc { get; set; }

    public DateTimeOffset? FinishedUtc { get; set; }

    /// <summary>
    /// Success is computed on each read, and the value passed to the setter is only one of its
    /// inputs. FailedFileCount also parses Message, so a message such as "3 file saltati per
    /// errore" is enough to turn a stored true into false. System.Text.Json writes this computed
    /// value, not the raw flag, and the getter runs after all properties are set, so the order in
    /// which they are read from JSON does not matter.
    /// </summary>
    public bool Success
    {
        get
        {
            // Il run conta come riuscito solo con zero file falliti e senza errori.
            return _success && !Cancelled && FailedFileCount == 0 && (FailedFiles?.Count ?? 0) == 0 &&
                   string.IsNullOrWhiteSpace(ErrorDetail);
        }
        // Stores the raw flag only. Reading Success right after setting it to true may still
        // return false.
        set => _success = value;
    }

    public bool Cancelled { get; set; }

    public string? Message { get; set; }

    public string? ErrorDetail { get; set; }

    /// <summary>
    /// True quando il run è finito senza file falliti ne' errori, ma alcuni
    /// file sono rimasti non letti. La UI lo mostra come warning, non come
    /// stato verde.
    /// </summary>
    public bool OnlyUnreadFiles()
    {
        // Success is not consulted, so a run whose stored flag is false can still be unread-only.
        // FileCount must be above zero: a run that lists unread files but counted no files is not
        // unread-only. FailedFileCount includes counts parsed from Message, so a legacy failure
        // text rules it out.
        return FinishedUtc != null &&
               !Cancelled &&
               UnreadFiles.Count > 0 &&
               FileCount > 0 &&
               FailedFileCount == 0 &&
               string.IsNullOrWhiteSpace(ErrorDetail);
    }

    public int FileCount { get; set; }

    public long TotalSizeBytes { get; set; }

    /// <summary>
    /// Returns the stored counter when it is positive. Otherwise it returns the largest of three
    /// values: the count parsed from Message, the count parsed from ErrorDetail, and the length of
    /// FailedFiles. For example, with the counter unset, Message "2 file non caricati" and three
    /// FailedFiles entries, the result is 3. A stored 0 cannot be told apart from an absent
    /// counter, so it never suppresses the fallback.
    /// </summary>
    public int FailedFileCount
    {
        get
        {
            if (_failedFileCount > 0)
            {
                return _failedFileCount;
            }

            // Compatibilità con log agent anteriori all'aggiunta del contatore:
            // il testo dell'errore aveva già il numero dei file usciti male.
            return Math.Max(
                ReadLegacyFailedFileCount(Message),
                Math.Max(ReadLegacyFailedFileCount(ErrorDetail), FailedFiles?.Count ?? 0));
        }

        // Negative values are stored as 0. Setting -4 therefore makes the getter fall back to the
        // legacy sources instead of returning a negative count.
        set => _failedFileCount = Math.Max(0, value);
    }

    private static int ReadLegacyFailedFileCount(string? text)
    {
        // Null, empty or whitespace-only text counts as zero failures.
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        // Only the first match in the text counts. Case is ignored, and any run of whitespace may
        // separate the words. The word must be exactly "file": "5 files non caricati" does not
        // match, because \s+ has to follow "file" directly. For example, "Fine: 12 File Non
        // Caricati" gives 12.
        var match = System.Text.RegularExpressions.Regex.Match(
            text,
            @"\b(\d+)\s+file\s+(?:saltati\s+per\s+errore|non\s+caricati)\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // A number too large for int fails TryParse and yields 0, the same as a text with no
        // match.
        return match.Success && int.TryParse(match.Groups[1].Value, out var n) ? n : 0;
    }

    /// <summary>
    /// File rimasti non letti durante il run.
    /// </summary>
    public List<string> UnreadFiles { get; set; } = [];

    public List<string> Folders { get; set; } = [];

    /// <summary>"manual" o "scheduled".</summary>
    public string Trigger { get; set; } = "manual";

    /// <summary>
    /// Percorsi completi dei file che non sono stati caricati. Usato dalla UI
    /// per mostrare il dettaglio per file.
    /// </summary>
    public List<string> FailedFiles { get; set; } = [];
}

public sealed class FolderS3ConfigurePayload
{
    public bool Enabled { get; set; }

    public List<string> Folders { get; set; } = [];

    /// <summary>
    /// Intervallo tra un backup folder-to-S3 e il successivo, in giorni.
    /// </summary>
    public int ScheduleEveryDays { get; set; } = 7;

    public string? ScheduleTime { get; set; }

    public string? SmbUserName { get; set; }

    public string? SmbPassword { get; set; }
}

public sealed class FolderS3SmbTestPayload
{
    public string? SmbUserName { get; set; }

    public string? SmbPassword { get; set; }
}

public sealed class FolderS3RunPayload
{
    /// <summary>
    /// Percorsi completi (es. UNC \\server\share\cartella\file.pdf) da
    /// caricare con priorità, saltando il resto del backup. Vuoto = backup
    /// completo come sempre.
    /// </summary>
    public List<string> Folders { get; set; } = [];
}

public sealed class FilesystemBrowsePayload
{
    /// <summary>
    /// Percorso da elencare: vuoto/omesso = elenco top-level del filesystem
    /// (drive di sistema + radici UNC), UNC `\\server\share[\path]` o locale.
    /// </summary>
    public string? Path { get; set; }
}

public sealed class FilesystemBrowseResult
{
    public string? CurrentPath { get; set; }

    public string? ParentPath { get; set; }

    public string? Error { get; set; }

    public List<FilesystemEntryDto> Entries { get; set; } = [];
}

public sealed class FilesystemEntryDto
{
    public string Name { get; set; } = "";

    public string Path { get; set; } = "";

    public bool IsDirectory { get; set; }
}

public sealed class KopiaRepositoryConfigurePayload
{
    /// <summary>
    /// Password del repository kopia da impostare sull'agent.
    /// </summary>
    public string Password { get; set; } = "";

    /// <summary>
    /// Se true (default) l'agent termina anche il processo `kopia server
    /// start` locale dopo aver chiuso la connessione.
    /// </summary>
    public bool RestartKopiaServer { get; set; } = true;

    /// <summary>
    /// Se true (default) l'agent verifica la connessione al repository. Se
    /// false salva solo la password in locale.
    /// </summary>
    public bool TestConnection { get; set; } = true;
}

public sealed class KopiaManagementConfigurePayload
{
    /// <summary>
    /// True: l'agent cura repository, snapshot e policy su Kopia.
    /// False: l'agent non tocca la gestione locale di Kopia.
    /// </summary>
    public bool Enabled { get; set; }
}

public sealed class CloudArchiveS3ConfigureDto
{
    /// <summary>
    /// Bucket S3 (es. <c>bucket-me</c>).
    /// </summary>
    public string? Bucket { get; set; }

    public string? Prefix { get; set; }

    /// <summary>
    /// Regione AWS (es. <c>eu-west-3</c>).
    /// </summary>
    public string? Region { get; set; }

    public string? AccessKeyId { get; set; }

    /// <summary>
    /// Vuoto = mantieni la secret gia impostata sull'agent.
    /// </summary>
    public string? SecretAccessKey { get; set; }

    public string? StorageClass { get; set; }
}

/// <summary>
/// Regola di una sorgente da caricare sull'archivio cloud.
/// </summary>
public sealed class CloudArchiveSourceRuleDto
{
    public string Path { get; set; } = "";

    public bool Enabled { get; set; }
}

public sealed class CloudArchiveConfigurePayload
{
    public bool Enabled { get; set; }

    public CloudArchiveS3ConfigureDto? S3 { get; set; }

    /// <summary>
    /// Nome client usato nei percorsi di upload. Null = mantieni.
    /// </summary>
    public string? ClientName { get; set; }

    /// <summary>
    /// Null = non modificare.
    /// </summary>
    public bool? RepositoryEnabled { get; set; }

    /// <summary>
    /// Abilitazione per sorgente: dump MySQL, diagnostic image disco.
    /// Ogni flag null = lascia il valore attuale sull'agent.
    /// </summary>
    public bool? MySqlEnabled { get; set; }

    public bool? DiskImageEnabled { get; set; }

    /// <summary>
    /// Null = non modificare.
    /// </summary>
    public bool? SourcesDefaultEnabled { get; set; }

    /// <summary>
    /// Se non null, sostituisce tutte le regole delle sorgenti.
    /// </summary>
    public List<CloudArchiveSourceRuleDto>? SourcePaths { get; set; }
}

/// <summary>
/// Voce della cronologia upload AWS.
/// </summary>
public sealed class CloudArchiveUploadHistoryEntryDto
{
    public DateTimeOffset Utc { get; set; }

    public string Category { get; set; } = "";

    public string? Key { get; set; }

    public int FileCount { get; set; }

    public bool Success { get; set; }

    public string? Error { get; set; }

    public string? Message { get; set; }
}

public sealed class CloudArchiveStatusDto
{
    public bool Configured { get; set; }

    public bool Enabled { get; set; }

    /// <summary>
    /// Defaults to true, unlike the other flags in this status, so a payload that omits the field
    /// reads as enabled.
    /// </summary>
    public bool RepositoryEnabled { get; set; } = true;

    public bool MySqlEnabled { get; set; }

    public bool DiskImageEnabled { get; set; }

    public bool SourcesDefaultEnabled { get; set; }

    public string? Bucket { get; set; }

    public string? Prefix { get; set; }

    public string? Region { get; set; }

    public string? StorageClass { get; set; }

    public bool AccessKeyConfigured { get; set; }

    public DateTimeOffset? LastUploadUtc { get; set; }

    public string? LastUploadKey { get; set; }

    public string? LastError { get; set; }

    public List<CloudArchiveSourceRuleDto> SourcePaths { get; set; } = [];

    public List<CloudArchiveUploadHistoryEntryDto> RecentUploads { get; set; } = [];

    public bool UploadInProgress { get; set; }

    public string? ProgressText { get; set; }

    /// <summary>
    /// Esito del test S3 per le impostazioni correnti.
    /// </summary>
    public bool? ConnectionOk { get; set; }

    public string? ConnectionError { get; set; }

    public DateTimeOffset? ConnectionTestUtc { get; set; }
}

public sealed class CloudArchiveBrowsePayload
{
    /// <summary>
    /// Prefisso da elencare; vuoto = radice.
    /// </summary>
    public string? Prefix { get; set; }
}

public sealed class CloudArchiveBrowseResult
{
    public string? Bucket { get; set; }

    public string? Prefix { get; set; }

    public string? ParentPrefix { get; set; }

    public string? Error { get; set; }

    /// <summary>
    /// True se l'elenco e' stato troncato: <c>Entries</c> non e' completo.
    /// </summary>
    public bool Truncated { get; set; }

    public List<CloudArchiveBrowseEntryDto> Entries { get; set; } = [];
}

public sealed class CloudArchiveBrowseEntryDto
{
    public string Name { get; set; } = "";

    public string Key { get; set; } = "";

    public bool IsPrefix { get; set; }

    public long? SizeBytes { get; set; }

    public DateTimeOffset? LastModifiedUtc { get; set; }

    public string? StorageClass { get; set; }
}

public sealed class MySqlConfigurePayload
{
    public bool Enabled { get; set; }

    public string Host { get; set; } = "127.0.0.1";

    public int Port { get; set; } = 3306;

    public string User { get; set; } = "root";

    public string? Password { get; set; }

    public List<string> Databases { get; set; } = [];

    public string? OutputDirectory { get; set; }

    public string? OutputDirectoryOverride { get; set; }

    /// <summary>
    /// Sottocartella sotto la radice di destinazione quando la cartella non è
    /// forzata per agent. Default: <c>KopiaCentral\MySqlBackups</c>.
    /// </summary>
    public string RelativeSubfolder { get; set; } = @"KopiaCentral\MySqlBackups";

    public int KeepZipDays { get; set; } = 14;

    public string? ScheduleTime { get; set; }

    public bool ExcludeSystemDatabases { get; set; } = true;

    /// <summary>
    /// Percorso esplicito di mysqldump.exe. Vuoto = ricerca automatica su disco.
    /// </summary>
    public string? MysqlDumpPath { get; set; }

    public string? MysqlClientPath { get; set; }

    /// <summary>
    /// Giorni di tolleranza del resume dei dump.
    /// </summary>
    public int? ResumeMaxAgeDays { get; set; }

    /// <summary>
    /// Upload verso AWS S3.
    /// </summary>
    public bool? CloudArchiveEnabled { get; set; }
}

public sealed class DailyBackupStatusDto
{
    public DateOnly Date { get; set; }

    public DayBackupOutcome Outcome { get; set; }

    public string? Detail { get; set; }

    /// <summary>
    /// Numero di file NON caricati nello snapshot del giorno. Usato dalla UI
    /// per mostrare, accanto all'esito del giorno, anche il numero dei file
    /// falliti.
    /// </summary>
    public int FailedFileCount { get; set; }
}

public sealed class HeartbeatResponse
{
    public required DateTimeOffset ServerTime { get; set; }

    /// <summary>
    /// Full Hash Check periodico. Null = nessun cambiamento.
    /// </summary>
    public bool? FullHashEnabled { get; set; }

    /// <summary>
    /// Intervallo in giorni per il full-hash periodico. Null = nessun cambiamento.
    /// </summary>
    public int? FullHashIntervalDays { get; set; }

    /// <summary>
    /// A response that omits the field deserializes to an empty list rather than null.
    /// </summary>
    public List<AgentCommandDto> Commands { get; set; } = [];
}

public sealed class SourceStatusDto
{
    public string Path { get; set; } = "";

    public string? UserName { get; set; }

    public string? Host { get; set; }

    public string? Status { get; set; }

    public DateTimeOffset? LastSnapshotUtc { get; set; }

    public DateTimeOffset? LastCompleteSnapshotUtc { get; set; }

    public DateTimeOffset? NextSnapshotUtc { get; set; }

    public string? LastSnapshotTriggeredBy { get; set; }

    public bool Uploading { get; set; }

    public bool Paused { get; set; }

    public string? LastError { get; set; }

    public long? LastSizeBytes { get; set; }

    public long? SnapshotIntervalSeconds { get; set; }

    /// <summary>
    /// Orari giornalieri (SnapshotTime) per la prossima stima.
    /// </summary>
    public string? SnapshotScheduleTimes { get; set; }

    /// <summary>
    /// True = snapshot solo manuali.
    /// </summary>
    public bool SnapshotScheduleManual { get; set; }

    public List<string>? IgnoreRules { get; set; }

    /// <summary>Policy retention Kopia lato agent. Null = non disponibile.</summary>
    public int? KeepLatest { get; set; }

    public int? KeepDaily { get; set; }

    /// <summary>
    /// Ultimo hash-check integrale completato.
    /// </summary>
    public DateTimeOffset? LastFullHashUtc { get; set; }

    /// <summary>
    /// Prossima esecuzione prevista; null = disabilitato.
    /// </summary>
    public DateTimeOffset? NextFullHashUtc { get; set; }

    /// <summary>
    /// Errore dell'ultimo tentativo di full-hash.
    /// </summary>
    public string? FullHashError { get; set; }

    /// <summary>
    /// UTC dell'ultimo tentativo del ciclo full-hash (successo o fallimento),
    /// distinto da LastFullHashUtc.
    /// </summary>
    public DateTimeOffset? LastFullHashAttemptUtc { get; set; }
}

public sealed class AgentCommandDto
{
    /// <summary>
    /// Id and Type are required, so a command missing either one fails deserialization as a whole.
    /// </summary>
    public required Guid Id { get; set; }

    public required string Type { get; set; }

    public JsonElement? Payload { get; set; }
}

public sealed class CommandResultRequest
{
    public required bool Success { get; set; }

    public string? Message { get; set; }

    public JsonElement? Details { get; set; }
}

public sealed class CommandProgressRequest
{
    /// <summary>Riga di avanzamento del job.</summary>
    public required string Message { get; set; }

    public int? Percent { get; set; }

    /// <summary>
    /// Log completo del job (multilinea), separato dal one-liner in <see cref="Message" />.
    /// </summary>
    public string? FullLog { get; set; }
}

public sealed class CreateSourcePayload
{
    public required string Path { get; set; }
}

public sealed class SourceActionPayload
{
    public required string Path { get; set; }

    public string? UserName { get; set; }

    public string? Host { get; set; }
}

public sealed class SetPolicyPayload
{
    public required string Path { get; set; }

    public string? UserName { get; set; }

    public string? Host { get; set; }

    public string? SnapshotInterval { get; set; }

    /// <summary>Schedule giornaliero (es. "23:00,04:30").</summary>
    public string? SnapshotTime { get; set; }

    public int? KeepLatest { get; set; }

    public int? KeepHourly { get; set; }

    public int? KeepDaily { get; set; }

    public int? KeepWeekly { get; set; }

    public int? KeepMonthly { get; set; }

    public int? KeepAnnual { get; set; }

    public List<string>? IgnoreRules { get; set; }

    public string? Compression { get; set; }

    /// <summary>Se nullo non modifica l'impostazione presente su agent.</summary>
    public bool? CloudArchiveEnabled { get; set; }
}

/// <summary>
/// Not sealed, because AgentDetailDto derives from it.
/// </summary>
public class AgentSummaryDto
{
    public required Guid Id { get; set; }

    public required string DisplayName { get; set; }

    /// <summary>
    /// Nome visibile nell'Hub (<see cref="Label" /> se presente, altrimenti <see cref="DisplayName" />).
    /// </summary>
    public string VisibleName =>
        !string.IsNullOrWhiteSpace(Label) ? Label.Trim() :
        DisplayName;

    /// <summary>
    /// "Nome agent (hostname)" per dropdown e conferme.
    /// </summary>
    public string MachineTitle => $"{DisplayName} ({Hostname})";

    public required string Hostname { get; set; }

    /// <summary>
    /// Cliente a cui appartiene questa macchina (opzionale; null = nessun cliente).
    /// </summary>
    public Guid? ClientId { get; set; }

    public string? ClientName { get; set; }

    public AgentHealth Health { get; set; }

    public DateTimeOffset? LastSeenUtc { get; set; }

    public DateTimeOffset? NextHeartbeatUtc { get; set; }

    public int HeartbeatSeconds { get; set; }

    /// <summary>
    /// True se non si hanno heartbeat validi oltre la soglia attesa.
    /// </summary>
    public bool CommunicationAlarm { get; set; }

    public TimeSpan? SilentFor { get; set; }

    public bool BackupFailureAlarm { get; set; }

    public int FailedBackupDays { get; set; }

    /// <summary>
    /// Somma dei file non caricati negli snapshot dell'agent (Kopia).
    /// </summary>
    public int FailedFileCount { get; set; }

    public bool KopiaConnected { get; set; }

    /// <summary>
    /// Defaults to true, so a summary that omits the field deserializes as enabled.
    /// </summary>
    public bool KopiaManagementEnabled { get; set; } = true;

    /// <summary>
    /// True se il processo Kopia risulta attivo sulla macchina (anche se l'endpoint non e' raggiungibile).
    /// </summary>
    public bool? KopiaProcessRunning { get; set; }

    public bool MySqlBackupEnabled { get; set; }

    public bool DiskImageBackupEnabled { get; set; }

    public bool FolderS3BackupEnabled { get; set; }

    public BackupConfigurationStatusDto KopiaConfiguration { get; set; } = new();

    public BackupConfigurationStatusDto MySqlConfiguration { get; set; } = new();

    public BackupConfigurationStatusDto DiskImageConfiguration { get; set; } = new();

    public BackupConfigurationStatusDto FolderS3Configuration { get; set; } = new();

    public string? KopiaVersion { get; set; }

    public string? AgentVersion { get; set; }

    public string? StatusMessage { get; set; }

    /// <summary>
    /// Una riga per ogni problema attivo.
    /// </summary>
    public List<string> HealthReasons { get; set; } = [];

    public int SourceCount { get; set; }

    /// <summary>
    /// Spazio occupato dal repository snapshot sul disco della destinazione
    /// kopia, in byte. Null = non disponibile.
    /// </summary>
    public long? StorageTotalBytes { get; set; }

    /// <summary>
    /// Spazio libero sul volume della destinazione kopia dell'agent, in byte.
    /// Null = non disponibile.
    /// </summary>
    public long? DestinationVolumeFreeBytes { get; set; }

    /// <summary>
    /// Capienza totale, in byte, del volume di destinazione kopia dell'agent.
    /// Null se non disponibile o non applicabile.
    /// </summary>
    public long? DestinationVolumeTotalBytes { get; set; }

    public DateTimeOffset? OldestLastSnapshotUtc { get; set; }

    public bool OldestLastSnapshotIsCheckpoint { get; set; }

    /// <summary>
    /// Calendario backup degli ultimi giorni.
    /// </summary>
    public List<DailyBackupStatusDto>? BackupHistory { get; set; }

    /// <summary>
    /// True se l'operatore ha confermato gli errori snapshot su questo agent.
    /// </summary>
    public bool BackupErrorsAcknowledged { get; set; }

    /// <summary>
    /// Quando l'operatore ha confermato gli errori. Null se non attiva.
    /// </summary>
    public DateTimeOffset? BackupAcknowledgedUtc { get; set; }

    public string? BackupAcknowledgedBy { get; set; }

    /// <summary>
    /// URL dell'hub a cui l'agent deve puntare.
    /// </summary>
    public string? HubUrlTarget { get; set; }

    /// <summary>
    /// URL dell'hub attualmente configurato sull'agent. Quando diverso da
    /// <see cref="HubUrlTarget" /> il comando set-hub-url non ha ancora preso effetto.
    /// </summary>
    public string? HubUrlConfigured { get; set; }

    /// <summary>
    /// VisibleName uses this only when it holds non-whitespace text, and then trims it.
    /// </summary>
    public string? Label { get; set; }

    public string? Notes { get; set; }

    public string? HubEnrollmentTokenOverride { get; set; }

    public string? HubEnrollmentTokenTarget { get; set; }

    /// <summary>
    /// Comandi supportati dall'agent. Null = inventario non disponibile.
    /// </summary>
    public List<string>? SupportedCommands { get; set; }

    /// <summary>
    /// Stato live dell'agent: cosa sta eseguendo adesso e la sua coda di
    /// comandi. Null = non disponibile.
    /// </summary>
    public AgentActivityDto? Activity { get; set; }
}

/// <summary>
/// Stato di una infrastruttura di backup (MySQL-dump, diagnostic image,
/// folder-S3, Kopia) con l'esito dell'ultima esecuzione in un
/// <see cref="BackupConfigurationOutcome" />.
/// </summary>
public sealed class BackupConfigurationStatusDto
{
    /// <summary>True se la feature e' abilitata.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Esito dell'ultima esecuzione che ha toccato la feature.
    /// </summary>
    public BackupConfigurationOutcome Outcome { get; set; }

    public DateTimeOffset? LastRunUtc { get; set; }

    /// <summary>Riga di stato mostrabile cosi' com'e'.</summary>
    public string? Detail { get; set; }
}

/// <summary>
/// Problema attivo di un agent, esposto all'operatore: qualcosa non va su
/// quel server o sul suo backup.
/// </summary>
public sealed class AgentProblemDto
{
    /// <summary>
    /// Identificativo stabile del problema.
    /// </summary>
    public required string Key { get; set; }

    public required string Category { get; set; }

    public required string Title { get; set; }

    public required string Description { get; set; }

    public AgentProblemSeverity Severity { get; set; }

    /// <summary>
    /// Pannello dell'agent da aprire per risolvere il problema; nullo quando
    /// non e' legato a un pannello specifico (es. "agent offline").
    /// </summary>
    public string? NavigatePanel { get; set; }

    /// <summary>
    /// Firma del problema rilevato.
    /// </summary>
    public string Fingerprint { get; set; } = "";

    public bool IsAcknowledged { get; set; }

    public DateTimeOffset? AcknowledgedUtc { get; set; }

    public string? AcknowledgedBy { get; set; }

    public DateTimeOffset? DetectedUtc { get; set; }
}

/// <summary>
/// Storico delle conferme degli errori backup, una riga per conferma.
/// </summary>
public sealed class BackupAckHistoryDto
{
    public required Guid Id { get; set; }

    public required Guid AgentId { get; set; }

    public required string AgentDisplayName { get; set; }

    public string? AgentHostname { get; set; }

    /// <summary>
    /// Nome cliente al momento della conferma. Null per agent senza cliente.
    /// </summary>
    public string? ClientName { get; set; }

    public DateTimeOffset AcknowledgedUtc { get; set; }

    public required string AcknowledgedBy { get; set; }

    public string? Note { get; set; }

    /// <summary>Valori al momento della conferma.</summary>
    public int FailedDaysAtAck { get; set; }

    public int FailedFilesAtAck { get; set; }
}

/// <summary>
/// Gruppo cliente per raggruppare visivamente le macchine (agent) nella
/// lista.
/// </summary>
public sealed class ClientDto
{
    public required Guid Id { get; set; }

    public required string Name { get; set; }

    /// <summary>
    /// Codice cliente ("#01", "#02", ...). Solo marker visivo in lista.
    /// </summary>
    public string? Code { get; set; }

    public string? Notes { get; set; }

    public DateTimeOffset CreatedUtc { get; set; }

    /// <summary>
    /// Macchine (agent) attualmente assegnate a questo cliente.
    /// </summary>
    public int AgentCount { get; set; }
}

/// <summary>
/// Payload per create/update di un cliente.
/// </summary>
public sealed class UpsertClientRequest
{
    public required string Name { get; set; }

    public string? Code { get; set; }

    public string? Notes { get; set; }
}

/// <summary>
/// When an instance is serialized through a variable typed AgentSummaryDto, System.Text.Json writes
/// only the summary members, not the detail ones.
/// </summary>
public sealed class AgentDetailDto : AgentSummaryDto
{
    public string? OsDescription { get; set; }

    public string? RepositoryDescription { get; set; }

    public MySqlStatusDto? MySql { get; set; }

    public DiskImageStatusDto? DiskImage { get; set; }

    public KopiaRepositoryStatusDto? KopiaRepository { get; set; }

    /// <summary>
    /// Spazio occupato dal repository snapshot sul disco della destinazione
    /// kopia.
    /// </summary>
    public StorageUsageDto? Storage { get; set; }

    public UpdatePackagesStatusDto? UpdatePackages { get; set; }

    public CloudArchiveStatusDto? CloudArchive { get; set; }

    public FolderS3StatusDto? FolderS3 { get; set; }

    public List<SourceStatusDto> Sources { get; set; } = [];

    public List<SnapshotInfoDto> Snapshots { get; set; } = [];

    public List<string> Errors { get; set; } = [];

    /// <summary>
    /// Eventi backup degli ultimi giorni (ordinamento deciso dalla UI).
    /// </summary>
    public List<BackupDayEventDto> BackupEvents { get; set; } = [];

    /// <summary>
    /// Ultimi comandi inoltrati verso questo agent e loro esito, anche se non
    /// ancora consegnati o ancora in corso.
    /// </summary>
    public List<CommandHistoryDto> RecentCommands { get; set; } = [];
}

public sealed class CommandHistoryDto
{
    public required Guid Id { get; set; }

    public required string Type { get; set; }

    /// <summary>
    /// CompletedUtc and ResultMessage may still be null, because the list also holds commands not
    /// yet delivered or still running.
    /// </summary>
    public CommandStatus Status { get; set; }

    public DateTimeOffset CreatedUtc { get; set; }

    public DateTimeOffset? CompletedUtc { get; set; }

    public string? ResultMessage { get; set; }

    public string? RequestedBy { get; set; }
}

/// <summary>
/// Voce leggera della cronologia globale dell'Hub (tutti gli agent). Le stesse
/// colonne di CommandHistoryDto più quelle minime dell'agent per poter capire
/// di quale macchina si tratta senza un secondo giro di richieste.
/// </summary>
public sealed class HubCommandListItemDto
{
    public required Guid Id { get; set; }

    public required Guid AgentId { get; set; }

    public required string AgentDisplayName { get; set; }

    public string? AgentLabel { get; set; }

    public required string AgentHostname { get; set; }

    public string? RequestedBy { get; set; }

    public required string Type { get; set; }

    public CommandStatus Status { get; set; }

    public DateTimeOffset CreatedUtc { get; set; }

    public DateTimeOffset? CompletedUtc { get; set; }

    public string? ResultMessage { get; set; }

    /// <summary>
    /// A Label that is empty or only whitespace falls back to AgentDisplayName; otherwise the
    /// trimmed label is used. Both this and MachineTitle are get-only, so System.Text.Json writes
    /// them out but ignores them when reading.
    /// </summary>
    public string AgentVisibleName =>
        !string.IsNullOrWhiteSpace(AgentLabel) ? AgentLabel.Trim() : AgentDisplayName;

    /// <summary>
    /// Uses the display name, never the label. For example, display name "Ufficio" and hostname
    /// "PC-01" give "Ufficio (PC-01)".
    /// </summary>
    public string MachineTitle => $"{AgentDisplayName} ({AgentHostname})";
}

public sealed class CreateCommandRequest
{
    public required string Type { get; set; }

    public JsonElement? Payload { get; set; }
}
