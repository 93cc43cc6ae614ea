/*
 * Builds a one-page-template QuestPDF document from an InvoiceData model and renders it either as
 * a PDF byte array or as one PNG per page. Both public entry points go through Create, which lays
 * out the buyer and meta header, the line table, the totals block, the tax notes, payment and
 * discount terms, and remarks, plus a seller footer. Small static helpers format money, dates,
 * units and discounts with German culture and return empty strings for missing values, and callers
 * such as Meta use that to skip those rows entirely.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ERechnungsPruefer;

/// <summary>
/// Erzeugt aus einem InvoiceData-Modell eine lesbare Darstellung.
/// </summary>
public static class InvoicePreview
{
    /// <summary>
    /// German culture for all number and date formatting, so decimals use a comma and thousands a
    /// dot.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Runs before the first use of any static member, so the license and font settings are in
    /// place before ToPdf or ToImages builds a document.
    /// </summary>
    static InvoicePreview()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.UseSystemFonts = true;
        // With this off, a missing "Segoe UI" font falls back to another font instead of failing
        // generation.
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
    }

    /// <summary>
    /// Creates a fresh Document on every call, so repeated calls with the same data render
    /// independently.
    /// </summary>
    public static byte[] ToPdf(InvoiceData d) => Create(d).GeneratePdf();

    /// <summary>Seitenweise als PNG (für die Vorschau im Programm).</summary>
    public static IReadOnlyList<byte[]> ToImages(InvoiceData d, int dpi = 110)
        => Create(d).GenerateImages(new ImageGenerationSettings { ImageFormat = ImageFormat.Png, RasterDpi = dpi }).ToList();

    /// <summary>
    /// Describes the layout only; nothing is rendered until GeneratePdf or GenerateImages is called
    /// on the result.
    /// </summary>
    private static Document Create(InvoiceData d)
    {
        return Document.Create(container =>
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(40);
                page.DefaultTextStyle(t => t.FontFamily("Segoe UI").FontSize(9.5f));

                page.Content().Column(col =>
                {
                    col.Spacing(14);

                    // Kopf: Käufer links, Daten rechts
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text(d.Kaeufer.Name).Bold();
                            foreach (var z in AddressLines(d.Kaeufer)) c.Item().Text(z);
                        });
                        // The fixed 210-point right column holds label/value pairs, and the buyer
                        // block on the left takes the remaining width.
                        row.ConstantItem(210).Column(c =>
                        {
                            Meta(c, DocTitle(d.Typ) + "-Nr.", d.Nummer);
                            Meta(c, "Datum", Date(d.Datum));
                            // Shows a range only when both start and end are present; otherwise it
                            // falls back to the single service date, and Meta drops the row if
                            // that is null too.
                            Meta(c, "Leistungsdatum", d.LeistungVon.HasValue && d.LeistungBis.HasValue
                                ? $"{Date(d.LeistungVon)} – {Date(d.LeistungBis)}" : Date(d.Leistungsdatum));
                            Meta(c, "Käuferreferenz", d.Kaeuferreferenz);
                            Meta(c, "Bezug auf Rechnung", d.Bezug);
                            Meta(c, "Fällig am", Date(d.Faelligkeit));
                        });
                    });

                    // The same DocTitle mapping as the meta label, so the heading and the number
                    // label always agree.
                    col.Item().Text($"{DocTitle(d.Typ)} {d.Nummer}").FontSize(15).Bold();

                    // Positionen
                    if (d.Positionen.Count > 0)
                    {
                        col.Item().Table(table =>
                        {
                            // Eight columns, so each position below must add exactly eight cells;
                            // QuestPDF fills cells left to right and wraps rows by count.
                            table.ColumnsDefinition(c =>
                            {
                                c.ConstantColumn(26);     // Pos
                                c.RelativeColumn();       // Bezeichnung
                                c.ConstantColumn(48);     // Menge
                                c.ConstantColumn(56);     // Preis
                                c.ConstantColumn(74);     // Rabatt
                                c.ConstantColumn(56);     // Nettopreis
                                c.ConstantColumn(34);     // USt
                                c.ConstantColumn(62);     // Betrag
                            });
                            table.Header(h =>
                            {
                                h.Cell().Element(Head).Text("Pos.");
                                h.Cell().Element(Head).Text("Bezeichnung");
                                h.Cell().Element(Head).AlignRight().Text("Menge");
                                h.Cell().Element(Head).AlignRight().Text("Preis");
                                h.Cell().Element(Head).AlignRight().Text("Rabatt");
                                h.Cell().Element(Head).AlignRight().Text("Nettopreis");
                                h.Cell().Element(Head).AlignRight().Text("USt");
                                h.Cell().Element(Head).AlignRight().Text("Betrag");
                            });

                            foreach (var p in d.Positionen)
                            {
                                table.Cell().Element(Body).Text(p.Pos);
                                table.Cell().Element(Body).Text(p.Text);
                                // For example, 2.5 with unit "HUR" gives "2,5 Std."; with no
                                // quantity the cell holds a leading space and only the unit.
                                table.Cell().Element(Body).AlignRight().Text(
                                    (p.Menge.HasValue ? p.Menge.Value.ToString("0.####", De) : "") + " " + Unit(p.Einheit));
                                // Shows the gross price when one is set, otherwise the net unit
                                // price, so without a gross price the Preis and Nettopreis columns
                                // match.
                                table.Cell().Element(Body).AlignRight().Text(Money(p.Bruttopreis ?? p.Einzelpreis));
                                table.Cell().Element(Body).AlignRight().Text(Discount(p));
                                table.Cell().Element(Body).AlignRight().Text(Money(p.Einzelpreis));
                                // Falls back to the tax category text when no rate is set.
                                table.Cell().Element(Body).AlignRight().Text(
                                    p.Steuersatz.HasValue ? p.Steuersatz.Value.ToString("0.##", De) + " %" : p.Kategorie);
                                table.Cell().Element(Body).AlignRight().Text(Money(p.Netto));
                            }
                        });
                    }

                    // Summenblock
                    col.Item().AlignRight().Width(240).Column(c =>
                    {
                        // Rows run from the line total through surcharges or allowances, net, each
                        // tax, and gross to an optional payment amount.
                        Sum(c, "Summe Positionen", d.SummePositionen);
                        foreach (var a in d.ZuAbschlaege)
                        {
                            // For example, an allowance of 10 % with reason "Treue" gives
                            // "Nachlass 10 % (Treue)".
                            var label = (a.IstZuschlag ? "Zuschlag" : "Nachlass") +
                                        (a.Prozent is not null ? $" {a.Prozent.Value.ToString("0.##", De)} %" : "") +
                                        (a.Grund.Length > 0 ? " (" + a.Grund + ")" : "");
                            // Allowances are stored as positive amounts and shown negated here; a
                            // null amount stays null and prints as an empty value.
                            Sum(c, label, a.IstZuschlag ? a.Betrag : (a.Betrag.HasValue ? -a.Betrag.Value : null));
                        }
                        Sum(c, "Netto", d.Netto);
                        foreach (var s in d.Steuern)
                            Sum(c, $"USt {(s.Satz.HasValue ? s.Satz.Value.ToString("0.##", De) + " %" : s.Kategorie)} " +
                                   $"auf {Money(s.Basis)}", s.Betrag);
                        Sum(c, "Brutto", d.Brutto, bold: true);
                        // The pattern is false for null, so only a positive prepayment adds a row,
                        // shown as a negative amount.
                        if (d.Angezahlt is > 0)
                            Sum(c, "Angezahlt", -d.Angezahlt);
                        // The payable amount gets its own bold row only when it differs from the
                        // gross total.
                        if (d.Zahlbetrag != d.Brutto)
                            Sum(c, "Zahlbetrag", d.Zahlbetrag, bold: true);
                    });

                    // Steuerbefreiungsgründe
                    foreach (var s in d.Steuern.Where(t => t.Grund.Length > 0))
                        col.Item().Text($"Steuerhinweis ({s.Kategorie}): {s.Grund}").Italic();

                    // Zahlung / Skonto
                    if (d.Zahlungsbedingungen.Length > 0 || d.Iban.Length > 0 || d.LastschriftIban.Length > 0)
                    {
                        col.Item().Column(c =>
                        {
                            c.Item().Text("Zahlung").Bold();
                            if (d.Zahlungsbedingungen.Length > 0) c.Item().Text(d.Zahlungsbedingungen);
                            if (d.Iban.Length > 0) c.Item().Text($"IBAN {d.Iban}" + (d.Bic.Length > 0 ? $", BIC {d.Bic}" : ""));
                            if (d.LastschriftIban.Length > 0) c.Item().Text($"Lastschrift von IBAN {d.LastschriftIban}");
                        });
                    }
                    // For example, no date, 14 days, no percent and 20 € gives "Skonto: bei
                    // Zahlung (14 Tage)  = 20,00 €", and Replace collapses the double space left
                    // by the empty percent part.
                    foreach (var s in d.Skonto)
                        col.Item().Text(($"Skonto: bei Zahlung{(s.Bis is { } b ? " bis " + b.ToString("dd.MM.yyyy", De) : "")}" +
                            $"{(s.Tage is { } t ? $" ({t} Tage)" : "")} " +
                            $"{(s.Prozent is { } pr ? pr.ToString("0.##", De) + " %" : "")} = {Money(s.Betrag)}").Replace("  ", " "));

                    foreach (var b in d.Bemerkungen)
                        col.Item().Text(b);
                });

                page.Footer().Column(c =>
                {
                    c.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);
                    // Empty parts are filtered out before joining, so missing tax numbers leave no
                    // dangling separators.
                    c.Item().PaddingTop(4).Text(string.Join(" · ", new[]
                    {
                        d.Verkaeufer.Name,
                        d.VerkaeuferAdresse,
                        Prefixed("USt-IdNr. ", d.Verkaeufer.UstId),
                        Prefixed("Steuernr. ", d.Verkaeufer.Steuernummer),
                    }.Where(s => s.Length > 0))).FontSize(8).FontColor(Colors.Grey.Darken1);
                    c.Item().Text("Lesbare Darstellung der Daten aus der E-Rechnung (XML). Maßgeblich ist die XML-Datei.")
                     .FontSize(7.5f).FontColor(Colors.Grey.Medium);
                });
            }));
    }

    // --- Bausteine ---

    private static IContainer Head(IContainer c) =>
        c.BorderBottom(1).PaddingVertical(3).DefaultTextStyle(t => t.Bold());

    /// <summary>
    /// Thin grey bottom rule per cell, lighter than the header rule in Head.
    /// </summary>
    private static IContainer Body(IContainer c) =>
        c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten1).PaddingVertical(3);

    /// <summary>
    /// Rows with an empty value are skipped, and Date returns "" for null, so missing dates never
    /// leave a bare label.
    /// </summary>
    private static void Meta(ColumnDescriptor c, string label, string value)
    {
        if (value.Length == 0) return;
        c.Item().Row(r =>
        {
            r.ConstantItem(95).Text(label).FontColor(Colors.Grey.Darken1);
            r.RelativeItem().AlignRight().Text(value);
        });
    }

    /// <summary>
    /// The value column is fixed at 75 points and right-aligned so the amounts line up; bold is
    /// applied to both spans.
    /// </summary>
    private static void Sum(ColumnDescriptor c, string label, decimal? value, bool bold = false)
    {
        c.Item().Row(r =>
        {
            r.RelativeItem().Text(t => { var s = t.Span(label); if (bold) s.Bold(); });
            r.ConstantItem(75).AlignRight().Text(t => { var s = t.Span(Money(value)); if (bold) s.Bold(); });
        });
    }

    /// <summary>
    /// For example, a gross price of 100 with a price discount of 15 and a line discount of 5 gives
    /// "15 % −5,00 €"; a negative line discount is shown with "+".
    /// </summary>
    private static string Discount(Line p)
    {
        var parts = new List<string>();
        if (p.Preisnachlass != 0)
            parts.Add(p.Bruttopreis is > 0
                ? (p.Preisnachlass / p.Bruttopreis.Value * 100).ToString("0.##", De) + " %"
                : "−" + Money(p.Preisnachlass));
        if (p.Positionsnachlass != 0)
            parts.Add((p.Positionsnachlass > 0 ? "−" : "+") + Money(Math.Abs(p.Positionsnachlass)));
        return string.Join(" ", parts);
    }

    private static IEnumerable<string> AddressLines(Party p)
    {
        if (p.Strasse.Length > 0) yield return p.Strasse;
        // Trim removes the joining space when either postcode or city is empty, so "" plus
        // "Berlin" yields "Berlin".
        var ort = (p.Plz + " " + p.Ort).Trim();
        if (ort.Length > 0) yield return ort;
        if (p.Land.Length > 0) yield return p.Land;
    }

    private static string Prefixed(string prefix, string value) => value.Length == 0 ? "" : prefix + value;

    /// <summary>
    /// For example, 1234.5 becomes "1.234,50 €"; null becomes "", which callers treat as absent.
    /// </summary>
    private static string Money(decimal? v) => v.HasValue ? v.Value.ToString("N2", De) + " €" : "";

    private static string Date(DateOnly? d) => d?.ToString("dd.MM.yyyy", De) ?? "";

    /// <summary>
    /// Maps the document type code to a German title; any code not listed, including an empty one,
    /// yields "Rechnung".
    /// </summary>
    public static string DocTitle(string typeCode) => typeCode switch
    {
        "381" or "261" or "262" or "296" or "308" => "Gutschrift",
        "384" => "Korrekturrechnung",
        "326" or "386" => "Teilrechnung",
        "389" => "Gutschriftsverfahren",
        _ => "Rechnung",
    };

    /// <summary>
    /// Unlisted unit codes are shown as the raw code itself.
    /// </summary>
    public static string Unit(string code) => code switch
    {
        "C62" or "H87" => "Stk.",
        "HUR" => "Std.",
        "DAY" => "Tage",
        "MON" => "Mon.",
        "ANN" => "Jahr",
        "KGM" => "kg",
        "MTR" => "m",
        "LTR" => "l",
        "KWH" => "kWh",
        "SET" => "Satz",
        _ => code,
    };
}
