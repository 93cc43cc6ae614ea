/*
 * Turns a Cross Industry Invoice XML document into an InvoiceData object by walking fixed element
 * paths under the rsm, ram and udt namespaces. Parse finds the header sections once and hands them
 * to small helpers. Sel follows an element path, Text and Dec read trimmed text or an
 * invariant-culture decimal from it, and Date reads the compact yyyyMMdd form. Every helper
 * accepts a null starting element, so a missing section yields empty strings, nulls or empty lists
 * instead of an exception. Party, ParseLine, ParseAllowance and TaxTotal map sub-trees to their
 * own result types, and ProfileOf classifies the guideline ID.
 */
using System.Globalization;
using System.Xml.Linq;

namespace ERechnungsPruefer;

/// <summary>Liest eine Rechnung im EN-16931-CII-Schema (Cross Industry Invoice).</summary>
public static class CiiParser
{
    /// <summary>
    /// Every XName lookup in this class combines one of these three namespaces with a local name; a
    /// wrong namespace makes every lookup miss silently.
    /// </summary>
    public static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    public static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    public static readonly XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
    /// <summary>
    /// Invariant culture makes Dec, TaxTotal and Date read '.' as the decimal point whatever the
    /// machine's locale; with NumberStyles.Number, "1,234.50" reads as 1234.50.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static InvoiceData Parse(XDocument doc)
    {
        // The null-forgiving operator assumes a root element. Every section below may be null, and
        // the helpers pass that null through, so absent sections give defaults.
        var root = doc.Root!;
        var ctx = root.Element(Rsm + "ExchangedDocumentContext");
        var ex = root.Element(Rsm + "ExchangedDocument");
        var trade = root.Element(Rsm + "SupplyChainTradeTransaction");
        var agreement = trade?.Element(Ram + "ApplicableHeaderTradeAgreement");
        var delivery = trade?.Element(Ram + "ApplicableHeaderTradeDelivery");
        var settlement = trade?.Element(Ram + "ApplicableHeaderTradeSettlement");
        var sum = settlement?.Element(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation");

        var profileId = Text(ctx, Ram + "GuidelineSpecifiedDocumentContextParameter", Ram + "ID");
        var seller = Party(agreement?.Element(Ram + "SellerTradeParty"));
        var buyer = Party(agreement?.Element(Ram + "BuyerTradeParty"));
        var currency = Text(settlement, Ram + "InvoiceCurrencyCode");
        var paymentMeans = settlement?.Elements(Ram + "SpecifiedTradeSettlementPaymentMeans").FirstOrDefault();
        var paymentTerms = settlement?.Element(Ram + "SpecifiedTradePaymentTerms");
        // Descriptions from all payment-terms elements are joined with newlines, and empty ones
        // are skipped; with no settlement section the ?? [] yields an empty string.
        var terms = string.Join("\n", settlement?.Elements(Ram + "SpecifiedTradePaymentTerms")
            .Select(t => Text(t, Ram + "Description")).Where(t => t.Length > 0) ?? []);
        var issue = Date(Sel(ex, Ram + "IssueDateTime", Udt + "DateTimeString"));
        var total = Dec(sum, Ram + "DuePayableAmount");
        // total and issue are computed before this call because both the text-derived discount
        // entries and the structured ones below receive them.
        var skonto = SkontoReader.FromText(terms, total, issue);
        // Strukturierte Angaben aus den Ram-Feldern
        foreach (var term in settlement?.Elements(Ram + "SpecifiedTradePaymentTerms") ?? [])
        {
            foreach (var d in term.Elements(Ram + "ApplicableTradePaymentDiscountTerms"))
            {
                var pct = Dec(d, Ram + "CalculationPercent");
                // A discount-terms element is skipped unless it carries a percent or an actual
                // discount amount. The days value may still be null, and the cast to int? drops
                // any fraction.
                if (pct is null && Dec(d, Ram + "ActualDiscountAmount") is null) continue;
                var tage = Dec(d, Ram + "BasisPeriodMeasure");
                // Structured entries are appended to the collection returned by FromText, so both
                // sources end up in Skonto.
                skonto.Add(SkontoReader.Build((int?)tage, pct,
                    Dec(d, Ram + "BasisAmount"), Dec(d, Ram + "ActualDiscountAmount"), total, issue));
            }
        }
        // The due date comes from the first payment-terms element only, whereas the terms text and
        // discounts cover every one. Logistics service charges are placed after the document-level
        // allowances and charges, and they are always flagged as surcharges with no basis or
        // percent.
        return new InvoiceData
        {
            ProfilId = profileId,
            Profil = ProfileOf(profileId),
            Nummer = Text(ex, Ram + "ID"),
            Typ = Text(ex, Ram + "TypeCode"),
            Datum = issue,
            Leistungsdatum = Date(Sel(delivery,
                Ram + "ActualDeliverySupplyChainEvent", Ram + "OccurrenceDateTime", Udt + "DateTimeString")),
            LeistungVon = Date(Sel(settlement,
                Ram + "BillingSpecifiedPeriod", Ram + "StartDateTime", Udt + "DateTimeString")),
            LeistungBis = Date(Sel(settlement,
                Ram + "BillingSpecifiedPeriod", Ram + "EndDateTime", Udt + "DateTimeString")),
            Faelligkeit = Date(Sel(paymentTerms,
                Ram + "DueDateDateTime", Udt + "DateTimeString")),
            Waehrung = currency,
            Kaeuferreferenz = Text(agreement, Ram + "BuyerReference"),
            Verkaeufer = seller,
            Kaeufer = buyer,
            VerkaeuferAdresse = Address(seller),
            KaeuferAdresse = Address(buyer),
            ZahlartCode = Text(paymentMeans, Ram + "TypeCode"),
            Iban = Text(paymentMeans, Ram + "PayeePartyCreditorFinancialAccount", Ram + "IBANID"),
            Bic = Text(paymentMeans, Ram + "PayeeSpecifiedCreditorFinancialInstitution", Ram + "BICID"),
            LastschriftIban = Text(paymentMeans, Ram + "PayerPartyDebtorFinancialAccount", Ram + "IBANID"),
            Zahlungsbedingungen = SkontoReader.ReadableText(terms),
            StrukturZeilen = SkontoReader.StructuredLines(terms),
            Skonto = skonto,
            Bemerkungen = ex?.Elements(Ram + "IncludedNote")
                .Select(n => Text(n, Ram + "Content")).Where(t => t.Length > 0).ToList() ?? [],
            Positionen = trade?.Elements(Ram + "IncludedSupplyChainTradeLineItem")
                .Select(ParseLine).ToList() ?? [],
            ZuAbschlaege = (settlement?.Elements(Ram + "SpecifiedTradeAllowanceCharge")
                    .Select(ParseAllowance) ?? [])
                .Concat(settlement?.Elements(Ram + "SpecifiedLogisticsServiceCharge")
                    .Select(l => new ZuAbschlag
                    {
                        IstZuschlag = true,
                        Betrag = Dec(l, Ram + "AppliedAmount"),
                        Grund = Text(l, Ram + "Description"),
                        Kategorie = Text(l, Ram + "AppliedTradeTax", Ram + "CategoryCode"),
                        Steuersatz = Dec(l, Ram + "AppliedTradeTax", Ram + "RateApplicablePercent")
                    }) ?? [])
                .ToList() ?? [],
            Bezug = Text(settlement, Ram + "InvoiceReferencedDocument", Ram + "IssuerAssignedID"),
            Steuern = settlement?.Elements(Ram + "ApplicableTradeTax").Select(t => new TaxEntry
            {
                Kategorie = Text(t, Ram + "CategoryCode"),
                Satz = Dec(t, Ram + "RateApplicablePercent"),
                Basis = Dec(t, Ram + "BasisAmount"),
                Betrag = Dec(t, Ram + "CalculatedAmount"),
                Grund = Text(t, Ram + "ExemptionReason")
            }).ToList() ?? [],
            SummePositionen = Dec(sum, Ram + "LineTotalAmount"),
            Zuschlaege = Dec(sum, Ram + "ChargeTotalAmount"),
            Nachlaesse = Dec(sum, Ram + "AllowanceTotalAmount"),
            Netto = Dec(sum, Ram + "TaxBasisTotalAmount"),
            Steuer = TaxTotal(sum, currency),
            Brutto = Dec(sum, Ram + "GrandTotalAmount"),
            Angezahlt = Dec(sum, Ram + "TotalPrepaidAmount"),
            Rundung = Dec(sum, Ram + "RoundingAmount"),
            Zahlbetrag = Dec(sum, Ram + "DuePayableAmount")
        };
    }

    /// <summary>Welches Profil steckt im CustomizationID? "" bei unbekanntem Profil.</summary>
    public static string ProfileOf(string id)
    {
        // The ID is lowered once, so matching ignores case. The first match wins, so the order of
        // the tests decides the result, and an empty id returns "".
        var low = id.ToLowerInvariant();
        if (low.Contains("xrechnung")) return "XRECHNUNG";
        // This is tested before the EN 16931 prefix, so an ID that begins with that prefix but
        // also contains ":extended" yields EXTENDED.
        if (low.Contains(":extended")) return "EXTENDED";
        // This must precede the ":basic" test because ":basic" is a substring of ":basicwl";
        // reversed, a BASIC WL id would map to BASIC.
        if (low.Contains(":basicwl") || low.Contains(":basic wl")) return "BASIC WL";
        if (low.Contains(":basic")) return "BASIC";
        if (low.Contains(":minimum")) return "MINIMUM";
        if (low.Contains(":comfort")) return "EN 16931";
        if (low.StartsWith("urn:cen.eu:en16931:2017", StringComparison.Ordinal)) return "EN 16931";
        return "";
    }

    /// <summary>Anzeigename je Profil.</summary>
    public static string ProfileLabel(string profile) => profile switch
    {
        "XRECHNUNG" => "XRechnung",
        "EXTENDED" => "Extended",
        "BASIC WL" => "Basic WL",
        "BASIC" => "Basic",
        "MINIMUM" => "Minimum",
        "EN 16931" => "EN 16931 (Comfort)",
        _ => "unbekannt"
    };

    private static Line ParseLine(XElement item)
    {
        // The quantity element is fetched on its own to read its unitCode attribute; Menge reads
        // the same path again as a decimal.
        var q = Sel(item, Ram + "SpecifiedLineTradeDelivery", Ram + "BilledQuantity");
        // Preisnachlass nets the allowances and charges on the gross price through Net.
        // HatZeitraum only records that a line-level billing period element exists. Status is
        // upper-cased, so "abc" becomes "ABC".
        return new Line
        {
            Pos = Text(item, Ram + "AssociatedDocumentLineDocument", Ram + "LineID"),
            Text = Text(item, Ram + "SpecifiedTradeProduct", Ram + "Name"),
            Menge = Dec(item, Ram + "SpecifiedLineTradeDelivery", Ram + "BilledQuantity"),
            Einheit = (string?)q?.Attribute("unitCode") ?? "",
            Einzelpreis = Dec(item, Ram + "SpecifiedLineTradeAgreement",
                Ram + "NetPriceProductTradePrice", Ram + "ChargeAmount"),
            Netto = Dec(item, Ram + "SpecifiedLineTradeSettlement",
                Ram + "SpecifiedTradeSettlementLineMonetarySummation", Ram + "LineTotalAmount"),
            Steuersatz = Dec(item, Ram + "SpecifiedLineTradeSettlement",
                Ram + "ApplicableTradeTax", Ram + "RateApplicablePercent"),
            Kategorie = Text(item, Ram + "SpecifiedLineTradeSettlement",
                Ram + "ApplicableTradeTax", Ram + "CategoryCode"),
            HatZeitraum = Sel(item, Ram + "SpecifiedLineTradeSettlement",
                Ram + "BillingSpecifiedPeriod") != null,
            Bruttopreis = Dec(item, Ram + "SpecifiedLineTradeAgreement",
                Ram + "GrossPriceProductTradePrice", Ram + "ChargeAmount"),
            Preisnachlass = Net(item.Element(Ram + "SpecifiedLineTradeAgreement")
                ?.Element(Ram + "GrossPriceProductTradePrice")
                ?.Elements(Ram + "AppliedTradeAllowanceCharge")),
            ZuAbschlaege = item.Element(Ram + "SpecifiedLineTradeSettlement")
                ?.Elements(Ram + "SpecifiedTradeAllowanceCharge")
                .Select(ParseAllowance).ToList() ?? [],
            Uebergeordnet = Text(item, Ram + "AssociatedDocumentLineDocument", Ram + "ParentLineID"),
            Status = Text(item, Ram + "AssociatedDocumentLineDocument", Ram + "LineStatusCode").ToUpperInvariant()
        };
    }

    /// <summary>
    /// Only the literal text "true", after trimming, marks a charge; any other value, including a
    /// missing indicator, gives an allowance.
    /// </summary>
    private static ZuAbschlag ParseAllowance(XElement a) => new()
    {
        IstZuschlag = Text(a, Ram + "ChargeIndicator", Udt + "Indicator") == "true",
        Betrag = Dec(a, Ram + "ActualAmount"),
        Basis = Dec(a, Ram + "BasisAmount"),
        Prozent = Dec(a, Ram + "CalculationPercent"),
        Grund = Text(a, Ram + "Reason"),
        Kategorie = Text(a, Ram + "CategoryTradeTax", Ram + "CategoryCode"),
        Steuersatz = Dec(a, Ram + "CategoryTradeTax", Ram + "RateApplicablePercent")
    };

    /// <summary>Summiert Nachlässe (positiv) und Zuschläge (negativ) zum Preisnachlass.</summary>
    private static decimal Net(IEnumerable<XElement>? items)
    {
        // A line without a gross price gives a discount of 0.
        if (items is null) return 0;
        // Allowances add and charges subtract, and a missing amount counts as 0. Example: an
        // allowance of 5.00 and a charge of 2.00 give 3.00.
        return items.Sum(a =>
            (Text(a, Ram + "ChargeIndicator", Udt + "Indicator") == "true" ? -1 : 1)
            * (Dec(a, Ram + "ActualAmount") ?? 0));
    }

    private static Party Party(XElement? p)
    {
        // Up to three address lines are kept, with empty ones dropped and the rest joined with ",
        // "; lines one and three present give "L1, L3".
        var street = new[]
        {
            Text(p, Ram + "PostalTradeAddress", Ram + "LineOne"),
            Text(p, Ram + "PostalTradeAddress", Ram + "LineTwo"),
            Text(p, Ram + "PostalTradeAddress", Ram + "LineThree")
        }.Where(s => s.Length > 0);
        var contact = p?.Element(Ram + "DefinedTradeContact");
        // HatKontakt is true whenever a DefinedTradeContact element exists, even if its phone and
        // name are empty. Email comes from the party's own URI element, not from the contact.
        return new Party
        {
            Name = Text(p, Ram + "Name"),
            Strasse = string.Join(", ", street),
            Plz = Text(p, Ram + "PostalTradeAddress", Ram + "PostcodeCode"),
            Ort = Text(p, Ram + "PostalTradeAddress", Ram + "CityName"),
            Land = Text(p, Ram + "PostalTradeAddress", Ram + "CountryID"),
            UstId = TaxReg(p, "VA"),
            Steuernummer = TaxReg(p, "FC"),
            Email = Text(p, Ram + "URIUniversalCommunication", Ram + "URIID"),
            Telefon = Text(contact, Ram + "TelephoneUniversalCommunication", Ram + "CompleteNumber"),
            Kontakt = Text(contact, Ram + "PersonName"),
            HatKontakt = contact != null
        };
    }

    private static string TaxReg(XElement? p, string scheme)
    {
        // Returns the first registration ID whose schemeID equals the scheme exactly: VA for the
        // VAT ID and FC for the tax number. No match or a null party gives "".
        return p?.Elements(Ram + "SpecifiedTaxRegistration")
            .Select(t => t.Element(Ram + "ID"))
            .FirstOrDefault(i => (string?)i?.Attribute("schemeID") == scheme)?.Value.Trim() ?? "";
    }

    internal static string Address(Party p)
    {
        // Trimming removes the stray space when the postcode or city is missing, and empty parts
        // are then dropped. Street S, postcode P, no city and country C give "S, P, C".
        var city = (p.Plz + " " + p.Ort).Trim();
        return string.Join(", ", new[] { p.Strasse, city, p.Land }.Where(s => s.Length > 0));
    }

    private static decimal? TaxTotal(XElement? sum, string currency)
    {
        // A summation may hold TaxTotalAmount in several currencies. The one whose currencyID
        // matches the invoice currency, ignoring case, wins; otherwise the first is used. Example:
        // EUR and USD totals with currency "usd" pick the USD value.
        var totals = sum?.Elements(Ram + "TaxTotalAmount").ToList() ?? [];
        var t = totals.FirstOrDefault(e => string.Equals(
                (string?)e.Attribute("currencyID"), currency, StringComparison.OrdinalIgnoreCase))
            ?? totals.FirstOrDefault();
        // Parsing follows Dec, so absent or unparsable text gives null.
        return t != null && decimal.TryParse(t.Value.Trim(), NumberStyles.Number, Inv, out var v) ? v : null;
    }

    /// <summary>Schreitet einen Elementpfad ab; null, sobald ein Glied fehlt.</summary>
    public static XElement? Sel(XElement? e, params XName[] path)
    {
        // Each step takes the first child with that name, and once e is null it stays null. An
        // empty path returns e unchanged.
        foreach (var name in path) e = e?.Element(name);
        return e;
    }

    /// <summary>
    /// A missing element gives "" rather than null, so callers can test Length or compare directly.
    /// </summary>
    internal static string Text(XElement? e, params XName[] path) =>
        Sel(e, path)?.Value.Trim() ?? "";

    /// <summary>
    /// Empty text from a missing element fails TryParse and yields null, which keeps absent amounts
    /// distinct from 0.
    /// </summary>
    internal static decimal? Dec(XElement? e, params XName[] path) =>
        decimal.TryParse(Text(e, path), NumberStyles.Number, Inv, out var v) ? v : null;

    /// <summary>udt-Datumsform format="102" = yyyyMMdd.</summary>
    private static DateOnly? Date(XElement? e)
    {
        // Only an exact eight-digit yyyyMMdd value parses. The format attribute is not checked,
        // and other shapes, such as dashed dates, give null.
        if (e is null) return null;
        return DateOnly.TryParseExact(e.Value.Trim(), "yyyyMMdd", Inv, DateTimeStyles.None, out var d) ? d : null;
    }
}
