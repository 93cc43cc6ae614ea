namespace ERechnungsPruefer;

/// <summary>How the item was handed in — drives which icon the row shows.</summary>
public enum InputKind
{
    /// <summary>PDF with embedded ZUGFeRD/Factur-X.</summary>
    Pdf,

    /// <summary>XRechnung standalone XML.</summary>
    Xml,
}
