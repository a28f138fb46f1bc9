namespace KopiaCentral.Agent;

/// <summary>Settings for <c>mysqldump</c> + ZIP (configurable in mysql-backup.json after first run).</summary>
public sealed class MySqlBackupOptions
{
    /// <summary>
    /// Name of the configuration section for these settings. Once mysql-backup.json exists, its
    /// values take over. On save, the store always clears OutputDirectory and clamps
    /// ResumeMaxAgeDays to 1–30.
    /// </summary>
    public const string SectionName = "MySqlBackup";

    /// <summary>Master switch for MySQL dump→ZIP automation.</summary>
    public bool Enabled { get; set; }

    /// <summary>MySQL host.</summary>
    public string Host { get; set; } = "127.0.0.1";

    /// <summary>
    /// Save turns zero or negative ports into 3306. A negative KeepZipDays keeps the previous
    /// value, while 0 is stored as given.
    /// </summary>
    public int Port { get; set; } = 3306;

    /// <summary>MySQL account used for the dumps.</summary>
    public string User { get; set; } = "root";

    /// <summary>Password for <see cref="User"/>.</summary>
    public string Password { get; set; } = "";

    /// <summary>When empty, auto-discovered SHOW DATABASES excluding system DBs when enabled.</summary>
    public List<string> Databases { get; set; } = [];

    /// <summary>Legacy: full folder for ZIPs (prefer OutputDirectoryOverride). Empty → DataDrive + RelativeSubfolder.</summary>
    public string OutputDirectory { get; set; } = "";

    /// <summary>Subfolder under the data disk (e.g. KopiaCentral\MySqlBackups).</summary>
    public string RelativeSubfolder { get; set; } = @"KopiaCentral\MySqlBackups";

    /// <summary>Base backup path; must be absolute and outside the Kopia repository.</summary>
    public string? OutputDirectoryOverride { get; set; }

    /// <summary>Full path to mysqldump.exe when not already on PATH.</summary>
    public string? MysqlDumpPath { get; set; }

    /// <summary>Full path to mysql.exe (used to enumerate databases).</summary>
    public string? MysqlClientPath { get; set; }

    /// <summary>Delete local ZIP files older than this many days; 0 keeps files indefinitely.</summary>
    public int KeepZipDays { get; set; } = 14;

    /// <summary>Skip MySQL built‑ins and internal service schemas.</summary>
    public bool ExcludeSystemDatabases { get; set; } = true;

    /// <summary>
    /// Finished ZIPs newer than this many days skip the SQL dump when the backup resumes.
    /// Default 2: Sat (coordinator) → Mon resume sees Sat ZIPs (age ~2 UTC days) and skips.
    /// Old pauses beyond this age still trigger a fresh dump.
    /// </summary>
    public int ResumeMaxAgeDays { get; set; } = 2;

    /// <summary>Optional daily 24h HH:mm for scheduled SQL dump → ZIP (e.g. 03:30). Used by coordinator and standalone mode.</summary>
    public string? ScheduleTime { get; set; }
}
