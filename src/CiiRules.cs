/*
 * Checks already-read invoice data against the EN 16931 business rules and the XRechnung rules,
 * and reports each finding as a German message. Validate checks the header fields itself, then
 * calls the line, totals, allowance and tax checks in a fixed order, and runs the XRechnung checks
 * only for that profile. The profile string decides which of these checks run and whether some
 * findings are errors or only warnings. Amounts are compared through Near, so differences of up to
 * about one cent are accepted. Nothing is returned: the result is whatever was appended to the
 * caller's error, warning and info lists.
 */
using System.Globalization;

namespace ERechnungsPruefer;

/// <summary>
/// Automatische Prüfung nach den Geschäftsregeln von EN 16931 für ein CII-Dokument.
/// Geprüft werden die Pflichtfelder, die Beträge im Abschluss, die Steuerpositionen
/// und die Regeln der XRechnung.
/// </summary>
public static class CiiRules
{
    /// <summary>
    /// Shared by Near and the tax-amount check, so 0.01 passes and 0.02 fails. This absorbs
    /// one-cent rounding differences between stated and recomputed amounts.
    /// </summary>
    private static readonly decimal Tolerance = 0.011m;

    /// <summary>
    /// Appends messages to the three lists without clearing them, so the caller should pass fresh
    /// lists to get a result for this invoice alone. Messages appear in check order: header, lines,
    /// totals, allowances, taxes, payment, XRechnung.
    /// </summary>
    public static void Validate(InvoiceData d, List<string> errors, List<string> warnings, List<string> infos)
    {
        // Das Profil ist bekannt - ein unbekanntes klärt das grundlegende Ergebnis
        // The empty profile is in the known set, so a missing BT-24 is reported below but line
        // checks still run. MINIMUM is not in the set, so for it line checks are skipped and
        // CheckSums gets false.
        bool bekannt = d.Profil is "BASIC" or "EN 16931" or "EXTENDED" or "XRECHNUNG" or "";
        // Unlike the known set, this excludes the empty profile, so an unrecognised invoice is not
        // held to the seller tax-number, IBAN and payment-means rules.
        bool profilMitPositionen = d.Profil is "EN 16931" or "EXTENDED" or "XRECHNUNG" or "BASIC";
        // Only an empty profile string triggers this error; a non-empty value outside the known
        // set produces no message here.
        if (d.Profil.Length == 0)
            errors.Add("Das Profil ist nicht erkennbar: Die Spezifikationskennung (BT-24) fehlt oder ist unbekannt.");

        // Whitespace-only values count as missing, see Required.
        Required(d.Nummer, "Die Rechnungsnummer fehlt (BT-1).", errors);
        if (!d.Datum.HasValue)
            errors.Add("Das Rechnungsdatum fehlt oder ist kein gültiges Datum im Format 102 (BT-2).");
        Required(d.Typ, "Der Rechnungstyp (TypeCode) fehlt (BT-3).", errors);
        // Only the length is checked, so any three-character string passes.
        if (d.Waehrung.Length != 3)
            errors.Add("Der Währungscode fehlt oder ist ungültig (BT-5).");

        Required(d.Verkaeufer.Name, "Der Name des Verkäufers fehlt (BT-27).", errors);
        Required(d.Verkaeufer.Land, "Das Land des Verkäufers fehlt (BT-40).", errors);
        Required(d.Kaeufer.Name, "Der Name des Käufers fehlt (BT-44).", errors);
        // For the MINIMUM profile the buyer country is optional; every other profile, including
        // unknown ones, requires it.
        if (d.Profil != "MINIMUM")
            Required(d.Kaeufer.Land, "Das Land des Käufers fehlt (BT-55).", errors);

        // Bei Steuerpflicht kann eine der Steuernummern fehlen, aber nicht beide
        bool keineSteuer = d.Steuern.Count > 0 && d.Steuern.All(t => t.Kategorie == "O");
        // An empty tax breakdown leaves the category-O exception false, so the invoice still needs
        // a VAT ID or a tax number.
        if (profilMitPositionen && !keineSteuer && d.Verkaeufer.UstId.Length == 0 && d.Verkaeufer.Steuernummer.Length == 0)
            errors.Add("Beim Verkäufer fehlt die USt-IdNr. oder die Steuernummer (BT-31/BT-32).");

        if (!d.Netto.HasValue) errors.Add("Der Gesamtbetrag ohne Umsatzsteuer fehlt (BT-109).");
        if (!d.Brutto.HasValue) errors.Add("Der Gesamtbetrag mit Umsatzsteuer fehlt (BT-112).");
        if (!d.Zahlbetrag.HasValue) errors.Add("Der fällige Zahlbetrag fehlt (BT-115).");
        // A missing tax total is only a warning, and for MINIMUM without any tax breakdown it is
        // not reported at all.
        if (!d.Steuer.HasValue && !(d.Profil == "MINIMUM" && d.Steuern.Count == 0))
            warnings.Add("Der Gesamtbetrag der Umsatzsteuer fehlt (BT-110).");

        // Totals, allowances and taxes are checked for every profile, but line fields only for
        // known ones. CheckSums receives the same flag so it does not compare line sums that were
        // never checked.
        if (bekannt)
            CheckLines(d, errors);
        CheckSums(d, errors, bekannt);
        CheckAllowances(d, errors);
        CheckTaxes(d, errors, warnings);

        // The pattern binds before &&, so this reads as: profile with lines, and code 58 or 30,
        // and no IBAN.
        if (profilMitPositionen && d.ZahlartCode is "58" or "30" && d.Iban.Length == 0)
            errors.Add("Bei Überweisung fehlt die IBAN des Zahlungsempfängers (BT-84).");
        if (d.ZahlartCode.Length == 0 && profilMitPositionen)
            warnings.Add("Es ist keine Zahlungsart angegeben (BT-81).");

        // Die deutsche Regel, nach der eine Rechnung das Liefer- oder Leistungsdatum angeben sollte
        if (d.Profil == "XRECHNUNG")
        {
            CheckXRechnung(d, errors, warnings);

            // Example: no delivery date or billing period, and three lines of which two have a
            // line period, gives the hint. If all three have one, it is suppressed. With no lines
            // at all the hint always appears.
            if (!d.Leistungsdatum.HasValue && !d.LeistungVon.HasValue && !d.LeistungBis.HasValue
                && (d.Positionen.Count == 0 || !d.Positionen.All(p => p.HatZeitraum)))
                infos.Add("Hinweis: Eine Rechnung sollte das Liefer- oder Leistungsdatum angeben, entweder als tatsächliches Lieferdatum (BT-72), als Abrechnungszeitraum (BG-14) oder in jeder Position als Positionszeitraum (BG-26) (BR-DE-TMP-32).");
        }
    }

    // ------------------------------------------------------------------
    // Positionen
    // ------------------------------------------------------------------

    private static void CheckLines(InvoiceData d, List<string> errors)
    {
        // Returning here skips all per-line messages, because there is nothing to inspect.
        if (d.Positionen.Count == 0)
        {
            errors.Add("Die Rechnung hat keine Positionen (BR-16).");
            return;
        }

        // Die übergeordneten Positionen erklären einzelne Positionen, ihre Felder fehlen an ihnen
        var uebergeordnet = d.Positionen.Select(p => p.Uebergeordnet).Where(s => s.Length > 0).ToHashSet();

        foreach (var p in d.Positionen)
        {
            string kopf = "Position " + (p.Pos.Length > 0 ? p.Pos : "?");
            // The position number is checked for every line before the skip below, so grouping and
            // non-amount lines are still held to it.
            if (p.Pos.Length == 0)
                errors.Add(kopf + ": Die Positionsnummer fehlt (BT-126).");
            // Lines that do not carry an amount, and lines that act as a parent of others, need
            // none of the fields checked below.
            if (!p.IstBetragsposition || uebergeordnet.Contains(p.Pos))
                continue;
            if (p.Text.Length == 0) errors.Add(kopf + ": Die Bezeichnung fehlt (BT-153).");
            if (p.Menge == null) errors.Add(kopf + ": Die Menge fehlt (BT-129).");
            if (p.Einheit.Length == 0) errors.Add(kopf + ": Die Mengeneinheit fehlt (BT-130).");
            if (p.Einzelpreis == null) errors.Add(kopf + ": Der Nettopreis fehlt (BT-146).");
            if (p.Netto == null) errors.Add(kopf + ": Der Positionsbetrag fehlt (BT-131).");
            if (p.Kategorie.Length == 0) errors.Add(kopf + ": Die Umsatzsteuerkategorie fehlt (BT-151).");
        }
    }

    // ------------------------------------------------------------------
    // Abschluss
    // ------------------------------------------------------------------

    private static void CheckSums(InvoiceData d, List<string> errors, bool positionenGeprueft)
    {
        // Only amount-bearing lines count towards the line sum, but parent lines that carry an
        // amount are included here.
        var betragspositionen = d.Positionen.Where(p => p.IstBetragsposition).ToList();
        if (positionenGeprueft && betragspositionen.Count > 0)
        {
            // If any amount line lacks its net amount, the sum comparison is skipped rather than
            // treating the gap as zero; CheckLines has already reported the missing amount.
            if (betragspositionen.All(p => p.Netto != null))
            {
                decimal summe = betragspositionen.Sum(p => p.Netto.Value);
                if (d.SummePositionen == null)
                    errors.Add("Die Summe der Positionsbeträge fehlt (BT-106).");
                else if (!Near(summe, d.SummePositionen.Value))
                    errors.Add($"Die Positionssumme ({Money(summe)}) weicht von der angegebenen Summe der Positionen ({Money(d.SummePositionen.Value)}) ab (BR-CO-10).");
            }
        }

        // Netto = Position + Zuschläge - Nachlässe
        if (d.Netto.HasValue)
        {
            decimal netto = d.Netto.Value;
            // Example: line sum 100.00, allowances 10.00, charges 5.00 gives 95.00, so a stated
            // net of 95.00 passes. Missing allowances or charges count as zero.
            decimal v = (d.SummePositionen ?? netto)
                - (d.Nachlaesse ?? 0)
                + (d.Zuschlaege ?? 0);
            // When BT-106 is missing, the fallback above makes v equal the net, so the condition
            // makes sure no error is reported in that case.
            if (d.SummePositionen != null && !Near(v, netto))
                errors.Add($"Der Gesamtbetrag ohne Umsatzsteuer ({Money(netto)}) ergibt sich nicht aus Positionssumme, Nachlässen und Zuschlägen ({Money(v)}) (BR-CO-13).");
        }

        if (d.Netto.HasValue && d.Brutto.HasValue)
        {
            decimal netto = d.Netto.Value, brutto = d.Brutto.Value;
            // A missing tax total counts as zero. Example: net 100.00, tax 19.00 must give gross
            // 119.00.
            decimal steuer = d.Steuer ?? 0;
            if (!Near(netto + steuer, brutto))
                errors.Add($"Der Gesamtbetrag mit Umsatzsteuer ({Money(brutto)}) ist nicht Netto plus Steuer ({Money(netto + steuer)}) (BR-CO-15).");
        }

        if (d.Brutto.HasValue && d.Zahlbetrag.HasValue)
        {
            decimal brutto = d.Brutto.Value, zahlbetrag = d.Zahlbetrag.Value;
            // Example: gross 119.00, prepaid 20.00, rounding 0.01 gives 99.01 as the expected
            // amount due.
            decimal v = brutto - (d.Angezahlt ?? 0) + (d.Rundung ?? 0);
            if (!Near(v, zahlbetrag))
                errors.Add($"Der Zahlbetrag ({Money(zahlbetrag)}) ergibt sich nicht aus Brutto, Anzahlung und Rundung ({Money(v)}) (BR-CO-16).");
        }
    }

    // ------------------------------------------------------------------
    // Nachlässe und Zuschläge
    // ------------------------------------------------------------------

    private static void CheckAllowances(InvoiceData d, List<string> errors)
    {
        // Entries without an amount count as zero, and the flag decides whether an entry is an
        // allowance or a charge.
        decimal nachlässe = d.ZuAbschlaege.Where(z => !z.IstZuschlag).Sum(z => z.Betrag ?? 0);
        decimal zuschläge = d.ZuAbschlaege.Where(z => z.IstZuschlag).Sum(z => z.Betrag ?? 0);

        // The comparison runs only when the document states a total. An empty list against a
        // stated total of 5.00 therefore fails.
        if (d.Nachlaesse is decimal gesamtN && !Near(nachlässe, gesamtN))
            errors.Add($"Die Nachlässe auf Rechnungsebene ({Money(nachlässe)}) weichen vom Gesamtbetrag der Nachlässe ({Money(gesamtN)}) ab (BR-CO-11).");

        if (d.Zuschlaege is decimal gesamtZ && !Near(zuschläge, gesamtZ))
            errors.Add($"Die Zuschläge auf Rechnungsebene ({Money(zuschläge)}) weichen vom Gesamtbetrag der Zuschläge ({Money(gesamtZ)}) ab (BR-CO-12).");
    }

    // ------------------------------------------------------------------
    // Steuern
    // ------------------------------------------------------------------

    private static void CheckTaxes(InvoiceData d, List<string> errors, List<string> warnings)
    {
        if (d.Steuern.Count == 0)
        {
            // MINIMUM and an empty profile may omit the tax breakdown; the listed profiles may
            // not.
            if (d.Profil is "BASIC" or "EN 16931" or "EXTENDED" or "XRECHNUNG" or "BASIC WL")
                errors.Add("Die Umsatzsteueraufschlüsselung fehlt (BR-CO-18).");
            return;
        }

        foreach (var t in d.Steuern)
        {
            // Builds a label such as "Steuerposition S 19 %". The rate uses German formatting, so
            // 7.5 shows as "7,5".
            string kopf = "Steuerposition " + (t.Kategorie.Length > 0 ? t.Kategorie : "?") + (t.Satz is decimal ps ? " " + ps.ToString("0.##", CultureInfo.GetCultureInfo("de-DE")) + " %" : "");
            if (t.Kategorie.Length == 0)
                errors.Add(kopf + ": Die Steuerkategorie fehlt (BT-118).");
            if (t.Basis == null || t.Betrag == null)
            {
                errors.Add(kopf + ": Bemessungsgrundlage oder Steuerbetrag fehlt (BT-116/BT-117).");
                // Skips the rate and exemption checks for this entry; the sums further down still
                // count its missing values as zero.
                continue;
            }

            if (t.Kategorie == "S")
            {
                if (t.Satz == null)
                    errors.Add(kopf + ": Der Steuersatz fehlt (BT-119).");
                else
                {
                    // Example: basis 100.05 at 19 % gives 19.0095, rounded to 19.01. A stated
                    // 19.00 or 19.02 passes within the tolerance, but 18.99 fails.
                    decimal erwartet = Math.Round(t.Basis.Value * t.Satz.Value / 100, 2, MidpointRounding.AwayFromZero);
                    if (Math.Abs(erwartet - t.Betrag.Value) > Tolerance)
                        errors.Add(kopf + ": Der Steuerbetrag (" + Money(t.Betrag.Value) + ") passt nicht zu Basis und Satz (BR-S-08/BR-CO-17).");
                }
            }
            else if (t.Kategorie.Length > 0 && t.Betrag.Value != 0m)
            {
                // Applies to every non-empty category other than S, including the exempt ones
                // checked next. An empty category was already reported above.
                errors.Add(kopf + ": Bei dieser Steuerkategorie muss der Steuerbetrag 0 sein.");
            }

            // Eine steuerbefreite Kategorie braucht einen Grund
            if (t.Kategorie is "E" or "AE" or "K" or "G" or "O" && t.Grund.Length == 0)
                warnings.Add(kopf + ": Ein Befreiungsgrund (BT-120) ist nicht angegeben.");
        }

        // Compares the summed tax bases with the net total. Bases that are missing count as zero.
        if (d.Netto is decimal n)
        {
            decimal summe = d.Steuern.Sum(t => t.Basis ?? 0);
            if (!Near(summe, n))
                errors.Add($"Die Summe der Bemessungsgrundlagen ({Money(summe)}) weicht vom Gesamtbetrag ohne Umsatzsteuer ({Money(n)}) ab (BR-CO-13).");
        }

        if (d.Steuer is decimal s)
        {
            decimal summe = d.Steuern.Sum(t => t.Betrag ?? 0);
            if (!Near(summe, s))
                errors.Add($"Die Summe der Steuerbeträge ({Money(summe)}) weicht vom Gesamtsteuerbetrag ({Money(s)}) ab (BR-CO-14).");
        }
    }

    // ------------------------------------------------------------------
    // XRechnung (KoSIT-Regeln DE-R)
    // ------------------------------------------------------------------

    private static void CheckXRechnung(InvoiceData d, List<string> errors, List<string> warnings)
    {
        if (d.Kaeuferreferenz.Length == 0)
            errors.Add("XRechnung: Die Käuferreferenz (Leitweg-ID) fehlt (BR-DE-15).");
        // Without a seller contact only BR-DE-2 is reported, not the name and phone rules in the
        // else branch.
        if (!d.Verkaeufer.HatKontakt)
            errors.Add("XRechnung: Der Verkäuferkontakt fehlt (BR-DE-2).");
        else
        {
            if (d.Verkaeufer.Kontakt.Length == 0) errors.Add("XRechnung: Der Ansprechpartner des Verkäufers fehlt (BR-DE-5).");
            if (d.Verkaeufer.Telefon.Length == 0) errors.Add("XRechnung: Die Telefonnummer des Verkäufers fehlt (BR-DE-6).");
        }
        if (d.Verkaeufer.Ort.Length == 0 || d.Verkaeufer.Plz.Length == 0)
            errors.Add("XRechnung: Ort oder Postleitzahl des Verkäufers fehlt (BR-DE-3/BR-DE-4).");
        // The same missing buyer address is an error when the profile identifier contains
        // "xrechnung_3" (case is ignored), and only a warning otherwise.
        if (d.Kaeufer.Email.Length == 0)
            (d.ProfilId.Contains("xrechnung_3", StringComparison.OrdinalIgnoreCase) ? errors : warnings)
                .Add("XRechnung: Die elektronische Adresse des Käufers fehlt (BT-49).");

        // BR-DE-18: Zahlungsbedingungen folgen einer vorgeschriebenen Struktur
        foreach (var zeile in d.StrukturZeilen.Where(l => !SkontoReader.IsValidLine(l)))
            errors.Add("XRechnung: Die Zahlungsbedingung „" + zeile + "“ entspricht nicht dem vorgeschriebenen Format, z. B. #SKONTO#TAGE=14#PROZENT=2.00# (BR-DE-18).");

        // BR-CO-25: Fälligkeit (BT-9) oder Zahlungsbedingungen (BT-20) sind bei Zahlbetrag > 0 Pflicht
        if (!d.IstUblGutschrift && d.Zahlbetrag is decimal za && za > 0
            && d.Faelligkeit == null && d.Zahlungsbedingungen.Length == 0 && d.StrukturZeilen.Count == 0)
            errors.Add("XRechnung: Fälligkeitsdatum (BT-9) und Zahlungsbedingungen (BT-20) fehlen. Bei positivem Zahlbetrag ist eines von beiden Pflicht (BR-CO-25).");
    }

    // ------------------------------------------------------------------
    // Hilfen
    // ------------------------------------------------------------------

    private static void Required(string? wert, string meldung, List<string> errors)
    {
        // Null, empty and whitespace-only values are all treated as missing.
        if (string.IsNullOrWhiteSpace(wert))
            errors.Add(meldung);
    }

    /// <summary>
    /// The bound is inclusive. Example: 100.00 against 100.01 differs by 0.01 and passes.
    /// </summary>
    private static bool Near(decimal a, decimal b) => Math.Abs(a - b) <= Tolerance;

    /// <summary>
    /// Uses German formatting with two decimals, so 1234.5 becomes "1.234,50 €".
    /// </summary>
    public static string Money(decimal v) => v.ToString("N2", CultureInfo.GetCultureInfo("de-DE")) + " €";
}
