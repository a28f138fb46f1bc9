namespace KopiaCentral.Contracts;

/// <summary>Kind of stable event in the Agent's day journal (BackupDayEventDto).</summary>
public enum BackupDayEventKind
{
    /// <summary>
    /// Numbers are explicit; Interrupted keeps 3 even though only Central produces it.
    /// </summary>
    Start = 0,
    End = 1,
    /// <summary>Issue #34: handle still open at the end of the day — carry-over del «corso».</summary>
    Running = 2,
    /// <summary>Issue #30: the Agent stopped before closing — inferred by Central, never stored.</summary>
    Interrupted = 3,
}
