/*
 * Reads a UBL Invoice or CreditNote into InvoiceData. Parse walks the root once for header,
 * parties, payment, terms and totals. It hands each InvoiceLine or CreditNoteLine to ParseLine and
 * each allowance or charge to ParseAllowance, which serves the document, line and price levels
 * alike. Text and Dec pass every value lookup to CiiParser, so both syntaxes extract values the
 * same way. Only dates in the form yyyy-MM-dd are accepted.
 */
using System.Globalization;
using System.Xml.Linq;

namespace ERechnungsPruefer;

/// <summary>Liest eine Rechnung oder Gutschrift im UBL-Schema (Invoice, CreditNote).</summary>
public static class UblParser
{
    public static readonly XNamespace InvoiceNs = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    public static readonly XNamespace CreditNoteNs = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    public static InvoiceData Parse(XDocument doc)
    {
        // The ! only silences the compiler; Parse expects a document with a root element.
        var root = doc.Root!;
        var profileId = Text(root, Cbc + "CustomizationID");
        var seller = Party(CiiParser.Sel(root, Cac + "AccountingSupplierParty", Cac + "Party"));
        var buyer = Party(CiiParser.Sel(root, Cac + "AccountingCustomerParty", Cac + "Party"));
        var currency = Text(root, Cbc + "DocumentCurrencyCode");
        // Wie bei CII liefert nur die erste Zahlungsanweisung Zahlungsart und Konten.
        var paymentMeans = root.Element(Cac + "PaymentMeans");
        // Joins the Note of every PaymentTerms with line breaks and drops empty ones. For example,
        // the notes "A" and "" give "A". This one string feeds all three SkontoReader calls below.
        var terms = string.Join("\n", root.Elements(Cac + "PaymentTerms")
            .Select(t => Text(t, Cbc + "Note")).Where(t => t.Length > 0));
        var sum = root.Element(Cac + "LegalMonetaryTotal");
        // Used both as the invoice date and as the base date handed to SkontoReader.FromText.
        var issue = Date(root.Element(Cbc + "IssueDate"));
        // Kept as a list because the tax amount and Steuern both read it. On an EUR invoice whose
        // first TaxTotal is in USD and second in EUR, Steuer takes the EUR amount. Only when no
        // TaxAmount names the document currency does the first TaxTotal's amount serve.
        var taxTotals = root.Elements(Cac + "TaxTotal").ToList();
        // Die Steuersumme in Rechnungswährung, sonst die erste
        var tax = taxTotals.Select(t => t.Element(Cbc + "TaxAmount")).FirstOrDefault(a => string.Equals(
                (string?)a?.Attribute("currencyID"), currency, StringComparison.OrdinalIgnoreCase))
            ?? taxTotals.Select(t => t.Element(Cbc + "TaxAmount")).FirstOrDefault();
        // Typ falls back to CreditNoteTypeCode when InvoiceTypeCode is empty. Positions list
        // InvoiceLine elements before CreditNoteLine elements. Steuern always come from the first
        // TaxTotal, even when Steuer was taken from a later one.
        return new InvoiceData
        {
            Syntax = "UBL",
            IstUblGutschrift = root.Name == CreditNoteNs + "CreditNote",
            ProfilId = profileId,
            Profil = CiiParser.ProfileOf(profileId),
            Nummer = Text(root, Cbc + "ID"),
            Typ = Text(root, Cbc + "InvoiceTypeCode") is { Length: > 0 } typ ? typ : Text(root, Cbc + "CreditNoteTypeCode"),
            Datum = issue,
            Leistungsdatum = Date(CiiParser.Sel(root, Cac + "Delivery", Cbc + "ActualDeliveryDate")),
            LeistungVon = Date(CiiParser.Sel(root, Cac + "InvoicePeriod", Cbc + "StartDate")),
            LeistungBis = Date(CiiParser.Sel(root, Cac + "InvoicePeriod", Cbc + "EndDate")),
            Faelligkeit = Date(root.Element(Cbc + "DueDate")),
            Waehrung = currency,
            Kaeuferreferenz = Text(root, Cbc + "BuyerReference"),
            Verkaeufer = seller,
            Kaeufer = buyer,
            VerkaeuferAdresse = CiiParser.Address(seller),
            KaeuferAdresse = CiiParser.Address(buyer),
            ZahlartCode = Text(paymentMeans, Cbc + "PaymentMeansCode"),
            Iban = Text(paymentMeans, Cac + "PayeeFinancialAccount", Cbc + "ID"),
            Bic = Text(paymentMeans, Cac + "PayeeFinancialAccount", Cac + "FinancialInstitutionBranch", Cbc + "ID"),
            LastschriftIban = Text(paymentMeans, Cac + "PaymentMandate", Cac + "PayerFinancialAccount", Cbc + "ID"),
            Zahlungsbedingungen = SkontoReader.ReadableText(terms),
            StrukturZeilen = SkontoReader.StructuredLines(terms),
            Skonto = SkontoReader.FromText(terms, Dec(sum, Cbc + "PayableAmount"), issue),
            Bemerkungen = root.Elements(Cbc + "Note").Select(n => n.Value.Trim()).Where(t => t.Length > 0).ToList(),
            Positionen = root.Elements(Cac + "InvoiceLine").Concat(root.Elements(Cac + "CreditNoteLine"))
                .Select(ParseLine).ToList(),
            ZuAbschlaege = root.Elements(Cac + "AllowanceCharge").Select(ParseAllowance).ToList(),
            Bezug = Text(root, Cac + "BillingReference", Cac + "InvoiceDocumentReference", Cbc + "ID"),
            Steuern = taxTotals.FirstOrDefault()?.Elements(Cac + "TaxSubtotal").Select(t => new TaxEntry
            {
                Kategorie = Text(t, Cac + "TaxCategory", Cbc + "ID"),
                Satz = Dec(t, Cac + "TaxCategory", Cbc + "Percent"),
                Basis = Dec(t, Cbc + "TaxableAmount"),
                Betrag = Dec(t, Cbc + "TaxAmount"),
                Grund = Text(t, Cac + "TaxCategory", Cbc + "TaxExemptionReason")
            }).ToList() ?? [],
            SummePositionen = Dec(sum, Cbc + "LineExtensionAmount"),
            Zuschlaege = Dec(sum, Cbc + "ChargeTotalAmount"),
            Nachlaesse = Dec(sum, Cbc + "AllowanceTotalAmount"),
            Netto = Dec(sum, Cbc + "TaxExclusiveAmount"),
            Steuer = Dec(tax),
            Brutto = Dec(sum, Cbc + "TaxInclusiveAmount"),
            Angezahlt = Dec(sum, Cbc + "PrepaidAmount"),
            Rundung = Dec(sum, Cbc + "PayableRoundingAmount"),
            Zahlbetrag = Dec(sum, Cbc + "PayableAmount")
        };
    }

    /// <summary>
    /// Covers both line kinds: the quantity comes from InvoicedQuantity or else CreditedQuantity,
    /// and the unit from its unitCode attribute, or "" when there is none.
    /// </summary>
    private static Line ParseLine(XElement item)
    {
        var q = item.Element(Cbc + "InvoicedQuantity") ?? item.Element(Cbc + "CreditedQuantity");
        // When the line has no Price, Preisnachlass falls to 0 through the ?? 0. Otherwise every
        // price-level AllowanceCharge counts: an allowance of 2.00 and a charge of 0.50 give 1.50.
        var price = item.Element(Cac + "Price");
        return new Line
        {
            Pos = Text(item, Cbc + "ID"),
            Text = Text(item, Cac + "Item", Cbc + "Name"),
            Menge = Dec(q),
            Einheit = (string?)q?.Attribute("unitCode") ?? "",
            Einzelpreis = Dec(price, Cbc + "PriceAmount"),
            Netto = Dec(item, Cbc + "LineExtensionAmount"),
            Steuersatz = Dec(item, Cac + "Item", Cac + "ClassifiedTaxCategory", Cbc + "Percent"),
            Kategorie = Text(item, Cac + "Item", Cac + "ClassifiedTaxCategory", Cbc + "ID"),
            HatZeitraum = item.Element(Cac + "InvoicePeriod") != null,
            Bruttopreis = Dec(price, Cac + "AllowanceCharge", Cbc + "BaseAmount"),
            // Nachlässe auf den Preis positiv, Zuschläge negativ
            Preisnachlass = price?.Elements(Cac + "AllowanceCharge").Select(ParseAllowance)
                .Sum(a => (a.IstZuschlag ? -1 : 1) * (a.Betrag ?? 0)) ?? 0,
            ZuAbschlaege = item.Elements(Cac + "AllowanceCharge").Select(ParseAllowance).ToList()
        };
    }

    /// <summary>
    /// The same mapping serves document, line and price level. A charge is recognised only when the
    /// ChargeIndicator text equals "true".
    /// </summary>
    private static ZuAbschlag ParseAllowance(XElement a) => new()
    {
        IstZuschlag = Text(a, Cbc + "ChargeIndicator") == "true",
        Betrag = Dec(a, Cbc + "Amount"),
        Basis = Dec(a, Cbc + "BaseAmount"),
        Prozent = Dec(a, Cbc + "MultiplierFactorNumeric"),
        Grund = Text(a, Cbc + "AllowanceChargeReason"),
        Kategorie = Text(a, Cac + "TaxCategory", Cbc + "ID"),
        Steuersatz = Dec(a, Cac + "TaxCategory", Cbc + "Percent")
    };

    /// <summary>
    /// Street joins the non-empty values of StreetName, AdditionalStreetName and AddressLine with
    /// ", ". For example, "Hauptstr. 1" and "Hof" give "Hauptstr. 1, Hof".
    /// </summary>
    private static Party Party(XElement? p)
    {
        var address = p?.Element(Cac + "PostalAddress");
        var street = new[]
        {
            Text(address, Cbc + "StreetName"),
            Text(address, Cbc + "AdditionalStreetName"),
            Text(address, Cac + "AddressLine", Cbc + "Line")
        }.Where(s => s.Length > 0);
        // USt-IdNr. im Schema VAT, die Steuernummer in jedem anderen
        var schemes = p?.Elements(Cac + "PartyTaxScheme").ToList() ?? [];
        // With vat true it looks only at schemes whose TaxScheme ID is "VAT", and with false at
        // all the others. It takes the first non-empty CompanyID, or "" if there is none. For
        // example, a VAT scheme with DE1 and an FC scheme with 12/345 give UstId DE1 and
        // Steuernummer 12/345.
        string TaxId(bool vat) => schemes.Where(s => (Text(s, Cac + "TaxScheme", Cbc + "ID") == "VAT") == vat)
            .Select(s => Text(s, Cbc + "CompanyID")).FirstOrDefault(t => t.Length > 0) ?? "";
        var contact = p?.Element(Cac + "Contact");
        // Email takes the party's EndpointID value, and HatKontakt only reflects whether a Contact
        // element exists.
        return new Party
        {
            Name = Text(p, Cac + "PartyLegalEntity", Cbc + "RegistrationName"),
            Strasse = string.Join(", ", street),
            Plz = Text(address, Cbc + "PostalZone"),
            Ort = Text(address, Cbc + "CityName"),
            Land = Text(address, Cac + "Country", Cbc + "IdentificationCode"),
            UstId = TaxId(true),
            Steuernummer = TaxId(false),
            Email = Text(p, Cbc + "EndpointID"),
            Telefon = Text(contact, Cbc + "Telephone"),
            Kontakt = Text(contact, Cbc + "Name"),
            HatKontakt = contact != null
        };
    }

    /// <summary>
    /// Short forms so that UBL and CII values are read by the same CiiParser helpers.
    /// </summary>
    private static string Text(XElement? e, params XName[] path) => CiiParser.Text(e, path);
    private static decimal? Dec(XElement? e, params XName[] path) => CiiParser.Dec(e, path);

    /// <summary>UBL-Datum yyyy-MM-dd.</summary>
    private static DateOnly? Date(XElement? e) =>
        e != null && DateOnly.TryParseExact(e.Value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;
}
