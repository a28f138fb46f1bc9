namespace KopiaCentral.Contracts;
/// <summary>Chi ha avviato uno snapshot: cosa lo distingue dal ritardo dell'Agent (issue #24).</summary>
public static class SnapshotTriggerKinds
{
    /// <summary>Avviato da Kopia con la sua pianificazione (StartedBy=Agent).</summary>
    public const string Kopia = "kopia";
    /// <summary>Avviato dall'Agent perché la cartella era in ritardo (piano B).</summary>
    public const string Recovery = "recovery";
    /// <summary>Avviato a mano: «Snapshot», «Esegui tutti gli snapshot».</summary>
    public const string Manual = "manual";
    /// <summary>Avviato a mano subito dopo il backup MySQL.</summary>
    public const string ManualAfterMySql = "manual-mysql";
    /// <summary>Rilettura completa dei file (ogni N giorni, solo destinazione che lo supporta).</summary>
    public const string FullHash = "full-hash";

    /// <summary>
    /// Kinds not listed here are shown as they arrive, and a null kind as empty text, so any value
    /// still displays.
    /// </summary>
    public static string Label(string kind) => kind switch
    {
        Kopia => "Kopia",
        Recovery => "Agent (recupero)",
        Manual => "Manuale",
        ManualAfterMySql => "Manuale (dopo MySQL)",
        FullHash => "Rilettura completa",
        _ => kind ?? "",
    };

    /// <summary>
    /// Longer description per kind; unknown kinds give an empty string, unlike Label, which echoes
    /// the kind.
    /// </summary>
    public static string Title(string kind) => kind switch
    {
        Kopia => "Avviato da Kopia con la sua pianificazione.",
        Recovery => "Avviato dall'Agent perché la cartella era in ritardo (piano B).",
        Manual => "Avviato a mano con «Snapshot» o «Esegui tutti gli snapshot».",
        ManualAfterMySql => "Avviato dopo un backup MySQL manuale.",
        FullHash => "Rilettura completa dei file (ogni N giorni).",
        _ => "",
    };
}
