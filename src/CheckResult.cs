namespace ERechnungsPruefer;

/// <summary>Can a file be sorted?</summary>
public enum CheckStatus
{
    /// <summary>No embedded XML — a PDF without a ZUGFeRD/Factur-X attachment,
    /// or a damaged one. Not sortable.</summary>
    KeinZugferd,

    /// <summary>Violations that weren't filtered out.</summary>
    Ungueltig,

    /// <summary>No violations.</summary>
    Gueltig,
}

/// <summary>How to resolve a name conflict at the target.</summary>
public enum ConflictChoice
{
    /// <summary>
    /// Member order fixes the underlying values 0, 1, 2, so reordering changes any stored numbers.
    /// </summary>
    Overwrite,
    Rename,
    Skip,
}

/// <summary>Das Ergebnis der Prüfung einer Datei.</summary>
public sealed class CheckResult
{
    public InputKind Art { get; init; }
    public CheckStatus Status { get; set; }
    /// <summary>Null, wenn die Datei keine E-Rechnung ist.</summary>
    public InvoiceData? Daten { get; set; }
    public List<string> Fehler { get; } = [];
    public List<string> Warnungen { get; } = [];
    public List<string> Infos { get; } = [];
    /// <summary>Hinweis auf eine Kleinbetragsrechnung; null, wenn keiner gilt.</summary>
    public string? Kleinbetragshinweis { get; set; }
    public List<BtFeld> Felder { get; set; } = [];
    public bool RegelnGeprueft { get; set; }
    public string RegelnVersion { get; set; } = "";
    public bool SchemaGeprueft { get; set; }
}
