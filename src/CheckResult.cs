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
