/*
 * Holds the data of one e-invoice as plain init-only objects: InvoiceData with its parties, lines,
 * allowances and charges, and tax breakdown. A parser fills it once, and nothing here computes
 * from it except two derived properties on Line. Amounts and dates are nullable, so a value that
 * was not read stays null instead of turning into zero.
 */
namespace ERechnungsPruefer;

/// <summary>Die Daten einer E-Rechnung, gelesen von <see cref="CiiParser"/> oder <see cref="UblParser"/>.</summary>
public sealed class InvoiceData
{
    /// <summary>"CII" oder "UBL".</summary>
    public string Syntax { get; init; } = "CII";
    /// <summary>Eine UBL-CreditNote.</summary>
    public bool IstUblGutschrift { get; init; }
    /// <summary>
    /// UblParser takes ProfilId from CustomizationID and derives Profil from it through
    /// CiiParser.ProfileOf.
    /// </summary>
    public string ProfilId { get; init; } = "";
    public string Profil { get; init; } = "";
    public string Nummer { get; init; } = "";
    public string Typ { get; init; } = "";
    public DateOnly? Datum { get; init; }
    public DateOnly? Leistungsdatum { get; init; }
    public DateOnly? LeistungVon { get; init; }
    public DateOnly? LeistungBis { get; init; }
    public DateOnly? Faelligkeit { get; init; }
    public string Waehrung { get; init; } = "";
    public string Kaeuferreferenz { get; init; } = "";
    public Party Verkaeufer { get; init; } = new();
    public Party Kaeufer { get; init; } = new();
    /// <summary>
    /// Both address strings are built by CiiParser.Address from the already read Party, so they
    /// follow its fields.
    /// </summary>
    public string VerkaeuferAdresse { get; init; } = "";
    public string KaeuferAdresse { get; init; } = "";
    public string ZahlartCode { get; init; } = "";
    public string Iban { get; init; } = "";
    public string Bic { get; init; } = "";
    public string LastschriftIban { get; init; } = "";
    public string Zahlungsbedingungen { get; init; } = "";
    /// <summary>
    /// StrukturZeilen, Skonto and Zahlungsbedingungen all come from SkontoReader over the same
    /// joined payment-terms text.
    /// </summary>
    public List<string> StrukturZeilen { get; init; } = [];
    public List<SkontoRegel> Skonto { get; init; } = [];
    public List<string> Bemerkungen { get; init; } = [];
    public List<Line> Positionen { get; init; } = [];
    public List<ZuAbschlag> ZuAbschlaege { get; init; } = [];
    public string Bezug { get; init; } = "";
    public List<TaxEntry> Steuern { get; init; } = [];
    /// <summary>
    /// In UBL each total is read from one element of LegalMonetaryTotal, except Steuer, which comes
    /// from the chosen TaxTotal amount.
    /// </summary>
    public decimal? SummePositionen { get; init; }
    public decimal? Zuschlaege { get; init; }
    public decimal? Nachlaesse { get; init; }
    public decimal? Netto { get; init; }
    public decimal? Steuer { get; init; }
    public decimal? Brutto { get; init; }
    public decimal? Angezahlt { get; init; }
    public decimal? Rundung { get; init; }
    public decimal? Zahlbetrag { get; init; }
}

/// <summary>Verkäufer oder Käufer.</summary>
public sealed class Party
{
    public string Name { get; init; } = "";
    public string Strasse { get; init; } = "";
    public string Plz { get; init; } = "";
    public string Ort { get; init; } = "";
    public string Land { get; init; } = "";
    public string UstId { get; init; } = "";
    public string Steuernummer { get; init; } = "";
    public string Email { get; init; } = "";
    public string Telefon { get; init; } = "";
    public string Kontakt { get; init; } = "";
    /// <summary>
    /// UblParser sets this whenever a Contact element exists, even when Telefon and Kontakt are
    /// empty.
    /// </summary>
    public bool HatKontakt { get; init; }
}

/// <summary>Eine Rechnungsposition.</summary>
public sealed class Line
{
    public string Pos { get; init; } = "";
    public string Text { get; init; } = "";
    public decimal? Menge { get; init; }
    public string Einheit { get; init; } = "";
    public decimal? Einzelpreis { get; init; }
    public decimal? Netto { get; init; }
    public decimal? Steuersatz { get; init; }
    public string Kategorie { get; init; } = "";
    /// <summary>
    /// Only tells whether the line has its own InvoicePeriod; the period dates themselves are not
    /// kept.
    /// </summary>
    public bool HatZeitraum { get; init; }
    public decimal? Bruttopreis { get; init; }
    /// <summary>Nachlass auf den Einzelpreis (Nachlässe positiv, Zuschläge negativ).</summary>
    public decimal Preisnachlass { get; init; }
    /// <summary>
    /// Positionsnachlass below sums these, with allowances counted positive, charges negative and a
    /// missing Betrag as 0. For example, an allowance of 10 and a charge of 3 give 7.
    /// </summary>
    public List<ZuAbschlag> ZuAbschlaege { get; init; } = [];
    public string Uebergeordnet { get; init; } = "";
    /// <summary>
    /// UblParser leaves Uebergeordnet and Status empty, so every UBL line counts as an amount line
    /// under IstBetragsposition.
    /// </summary>
    public string Status { get; init; } = "";

    /// <summary>Eine reine Informationsposition zählt nicht zu den Beträgen.</summary>
    public bool IstBetragsposition => Status != "INFORMATION";

    /// <summary>Nachlässe minus Zuschläge auf Positionsebene.</summary>
    public decimal Positionsnachlass => ZuAbschlaege.Sum(z => (z.IstZuschlag ? -1 : 1) * (z.Betrag ?? 0));
}

/// <summary>Nachlass oder Zuschlag (Dokument- oder Positionsebene).</summary>
public sealed class ZuAbschlag
{
    /// <summary>
    /// True for a charge and false for an allowance. The sign rules in Line.Positionsnachlass and
    /// Preisnachlass depend on it.
    /// </summary>
    public bool IstZuschlag { get; init; }
    public decimal? Betrag { get; init; }
    public decimal? Basis { get; init; }
    /// <summary>
    /// UblParser fills this from MultiplierFactorNumeric.
    /// </summary>
    public decimal? Prozent { get; init; }
    public string Grund { get; init; } = "";
    public string Kategorie { get; init; } = "";
    public decimal? Steuersatz { get; init; }
}

/// <summary>Eine Zeile der Umsatzsteueraufschlüsselung.</summary>
public sealed class TaxEntry
{
    /// <summary>
    /// One entry per TaxSubtotal; in UBL these come from the first TaxTotal only.
    /// </summary>
    public string Kategorie { get; init; } = "";
    public decimal? Satz { get; init; }
    public decimal? Basis { get; init; }
    public decimal? Betrag { get; init; }
    public string Grund { get; init; } = "";
}
