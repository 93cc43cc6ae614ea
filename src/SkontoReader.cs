using System.Globalization;
using System.Text.RegularExpressions;

namespace ERechnungsPruefer;

/// <summary>Ein Skonto-Satz aus BT-20.</summary>
public sealed class SkontoRegel
{
    public int? Tage { get; init; }
    public decimal? Prozent { get; init; }
    public decimal? Basis { get; init; }
    public decimal? Betrag { get; init; }
    public DateOnly? Bis { get; init; }
}

/// <summary>Zeilen aus BT-20 lesen, strukturiert im Format
/// <c>#SKONTO#TAGE=10#PROZENT=3.00#BASISBETRAG=500.00#</c> bzw. die Verzugszeile.</summary>
public static class SkontoReader
{
    /// <summary>Strukturierte Zeilen aus dem BT-20-Text.</summary>
    public static List<string> StructuredLines(string? text) =>
        Lines(text).Where(l => l.StartsWith('#')).ToList();

    /// <summary>Der frei formulierte Teil des BT-20-Textes (z. B. der "Verzug: …"-Satz); strukturierte Zeilen bleiben draußen.</summary>
    public static string ReadableText(string? text) =>
        string.Join(" ", Lines(text).Where(l => !l.StartsWith('#')));

    /// <summary>Strukturierte Zeile gültig im vorgegebenen Format?</summary>
    public static bool IsValidLine(string line) => Format.IsMatch(line);

    public static List<SkontoRegel> FromText(string? text, decimal? defaultBasis, DateOnly? invoiceDate)
    {
        var result = new List<SkontoRegel>();
        foreach (var line in StructuredLines(text))
        {
            var m = Format.Match(line);
            // VERZUG lines and lines that fail the format are skipped without notice.
            if (!m.Success || m.Groups["typ"].Value != "SKONTO") continue; // Verzug ≠ Skonto
            result.Add(Build(
                int.Parse(m.Groups["tage"].Value, Inv),
                decimal.Parse(m.Groups["prozent"].Value, Inv),
                m.Groups["basis"].Success ? decimal.Parse(m.Groups["basis"].Value, Inv) : null,
                null, defaultBasis, invoiceDate));
        }
        return result;
    }

    /// <summary>Fehlende Basis und fehlender Betrag ergänzen; <c>Bis</c> aus Datum und Tagen.</summary>
    public static SkontoRegel Build(int? days, decimal? percent, decimal? basis, decimal? amount,
        decimal? defaultBasis, DateOnly? invoiceDate)
    {
        // An explicit BASISBETRAG overrides the default basis.
        var b = basis ?? defaultBasis;
        // Example: basis 500.00 at 3.00% gives 15.00. Basis 12.50 at 1% gives 0.125, which rounds
        // to 0.13 (banker's rounding would give 0.12).
        var betrag = amount ?? (b is { } bb && percent is { } p ? (decimal?)Math.Round(bb * p / 100m, 2, MidpointRounding.AwayFromZero) : null);
        // Bis is the invoice date plus the days, e.g. ten days after it. With no days it equals
        // the invoice date; with no invoice date it is null.
        return new SkontoRegel { Tage = days, Prozent = percent, Basis = b, Betrag = betrag, Bis = invoiceDate?.AddDays(days ?? 0) };
    }

    private static IEnumerable<string> Lines(string? text) =>
        (text ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0);

    /// <summary>
    /// The pattern is case-sensitive, uses a decimal point with at most two decimals, fixes the key
    /// order, and requires the closing '#'.
    /// </summary>
    private static readonly Regex Format = new(
        @"^#(?<typ>SKONTO|VERZUG)#TAGE=(?<tage>\d+)#PROZENT=(?<prozent>\d+(?:\.\d{1,2})?)#(?:BASISBETRAG=(?<basis>\d+(?:\.\d{1,2})?)#)?$",
        RegexOptions.CultureInvariant);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
