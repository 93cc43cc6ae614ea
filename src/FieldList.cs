/*
 * Builds the field inventory table for the check report from one parsed invoice in either CII or
 * UBL syntax. Groups declares, for each business term, a path per syntax, and PartyGroup and
 * AllowanceGroup generate the repeated party and allowance/charge blocks. Emit walks the groups
 * recursively against the root element and adds one row per non-empty value, using Values to read
 * and shorten it. Build then parses each validation message with ParseFinding and attaches it to
 * rows by line number or by BT, restricted by InScope; where nothing matches it adds "fehlt" rows
 * from Meta or a catch-all row. Finally it sorts the rows by SectionOrder. Ns supplies the prefix
 * mapping that every path in Groups relies on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace ERechnungsPruefer;

/// <summary>
/// Die Felderinventur für die Prüfprotokoll-PDF: für jede Geschäftsregel-Stelle (BT-x)
/// der EN 16931 der Wert in der geprüften Instanz (CII oder UBL), dazu die Meldungen
/// der Prüfung, die sich auf diese Stelle beziehen.
/// </summary>
public static class FieldList
{
    private const string Ctx = "rsm:ExchangedDocumentContext/";
    private const string Doc = "rsm:ExchangedDocument/";
    private const string Trx = "rsm:SupplyChainTradeTransaction/";
    private const string Agr = "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/";
    private const string Del = "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeDelivery/";
    private const string Set = "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/";
    private const string Sum = "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/";
    private const string Pay = "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans/";

    /// <summary>
    /// Der Parteienblock für Rechnungssteller und Rechnungsempfänger. Die Steuernummer
    /// steht nur, wenn ihr BT angegeben ist; die zusätzlichen rechtlichen Angaben (BT-33)
    /// gibt es nur beim Rechnungssteller.
    /// </summary>
    private static Group PartyGroup(string area, string cii, string ubl, string name,
        string trading, string id, string register, string vat, string tax, string endpoint,
        string line1, string line2, string line3, string city, string zip, string sub,
        string country, string contact, string phone, string mail, bool seller)
    {
        // Feldname mit der Rolle der Partei
        string Role(string text) => seller
            ? text + " des Rechnungsstellers"
            : text + " des Rechnungsempfängers";
        // The fixed part of the block comes first, so within the party section rows follow this
        // order: name, trading name, identifier, register number, VAT ID, then the optional
        // entries, then endpoint, address and contact. A union path such as "ram:ID |
        // ram:GlobalID" yields one row per matching node, so a party with both gets two rows under
        // the same BT.
        var fields = new List<Fld>
        {
            new(name, Role("Name"), "ram:Name", "cac:PartyLegalEntity/cbc:RegistrationName"),
            new(trading, Role("Handelsname"), "ram:SpecifiedLegalOrganization/ram:TradingBusinessName",
                "cac:PartyName/cbc:Name"),
            new(id, Role("Kennung"), "ram:ID | ram:GlobalID", "cac:PartyIdentification/cbc:ID"),
            new(register, Role("Registernummer"), "ram:SpecifiedLegalOrganization/ram:ID",
                "cac:PartyLegalEntity/cbc:CompanyID"),
            new(vat, Role("USt-IdNr."), "ram:SpecifiedTaxRegistration/ram:ID[@schemeID='VA']",
                "cac:PartyTaxScheme[cac:TaxScheme/cbc:ID='VAT']/cbc:CompanyID")
        };
        // The buyer call passes null here, so only the seller block gets a tax-number row. On the
        // CII side it is told apart from the VAT ID by schemeID FC versus VA, and on the UBL side
        // by the TaxScheme ID not being VAT.
        if (tax is not null) fields.Add(new(tax, Role("Steuernummer"),
            "ram:SpecifiedTaxRegistration/ram:ID[@schemeID='FC']",
            "cac:PartyTaxScheme[not(cac:TaxScheme/cbc:ID='VAT')]/cbc:CompanyID"));
        // BT-33 is written in directly instead of being passed in, because only the seller block
        // has this row.
        if (seller) fields.Add(new("BT-33", Role("Zusätzliche rechtliche Angaben"),
            "ram:Description", "cac:PartyLegalEntity/cbc:CompanyLegalForm"));
        // The scheme row reuses the endpoint BT with a "-1" suffix: BT-34 gives BT-34-1 for the
        // seller and BT-49 gives BT-49-1 for the buyer. ParseFinding's BT pattern keeps such
        // suffixes whole, so messages naming BT-34-1 land on this row and not on BT-34.
        fields.AddRange(new Fld[]
        {
            new(endpoint, Role("Elektronische Adresse"), "ram:URIUniversalCommunication/ram:URIID", "cbc:EndpointID"),
            new(endpoint + "-1", Role("Schema der elektronischen Adresse"),
                "ram:URIUniversalCommunication/ram:URIID/@schemeID", "cbc:EndpointID/@schemeID"),
            new(line1, Role("Adresszeile 1"), "ram:PostalTradeAddress/ram:LineOne", "cac:PostalAddress/cbc:StreetName"),
            new(line2, Role("Adresszeile 2"), "ram:PostalTradeAddress/ram:LineTwo", "cac:PostalAddress/cbc:AdditionalStreetName"),
            new(line3, Role("Adresszeile 3"), "ram:PostalTradeAddress/ram:LineThree", "cac:PostalAddress/cac:AddressLine/cbc:Line"),
            new(city, Role("Ort"), "ram:PostalTradeAddress/ram:CityName", "cac:PostalAddress/cbc:CityName"),
            new(zip, Role("Postleitzahl"), "ram:PostalTradeAddress/ram:PostcodeCode", "cac:PostalAddress/cbc:PostalZone"),
            new(sub, Role("Land (Untergliederung)"), "ram:PostalTradeAddress/ram:CountrySubDivisionName", "cac:PostalAddress/cbc:CountrySubentity"),
            new(country, Role("Ländercode"), "ram:PostalTradeAddress/ram:CountryID", "cac:PostalAddress/cac:Country/cbc:IdentificationCode"),
            new(contact, Role("Ansprechpartner"), "ram:DefinedTradeContact/ram:PersonName", "cac:Contact/cbc:Name"),
            new(phone, Role("Telefonnummer des Ansprechpartners"), "ram:DefinedTradeContact/ram:TelephoneUniversalCommunication/ram:CompleteNumber", "cac:Contact/cbc:Telephone"),
            new(mail, Role("E-Mail-Adresse des Ansprechpartners"), "ram:DefinedTradeContact/ram:EmailURIUniversalCommunication/ram:URIID", "cac:Contact/cbc:ElectronicMail")
        });
        // The area argument becomes the section heading and the area label stays empty. As a
        // result, party rows carry no numbering and Meta indexes the group as top level.
        return new Group(area, "", cii, ubl, fields.ToArray());
    }

    /// <summary>
    /// Der Block für Nachlässe und Zuschläge auf Dokument- und Positionsebene.
    /// Steuerkategorie und Steuersatz stehen nur, wenn für beide ein BT angegeben ist
    /// (auf Positionsebene null).
    /// </summary>
    private static Group AllowanceGroup(string section, string area, string cii, string ubl,
        string genitive, string amount, string basis, string percent,
        string category, string rate, string reason, string reasonCode, string suffix)
    {
        // Field names are composed from the genitive noun and the level suffix. For example,
        // genitive "Nachlasses" with suffix " auf Dokumentenebene" gives "Betrag des Nachlasses
        // auf Dokumentenebene".
        var fields = new List<Fld>
            {
                new(amount, "Betrag des " + genitive + suffix, "ram:ActualAmount", "cbc:Amount"),
                new(basis, "Grundbetrag des " + genitive + suffix, "ram:BasisAmount", "cbc:BaseAmount"),
                new(percent, "Prozentsatz des " + genitive + suffix, "ram:CalculationPercent", "cbc:MultiplierFactorNumeric")
            };
        // Both values must be non-null. The line-level calls pass null for both, so line allowance
        // and charge groups have no tax-category or rate rows. Passing only one of the two also
        // leaves both out.
        if (category is not null && rate is not null)
        {
            fields.Add(new(category, "Code der Steuerkategorie des " + genitive + suffix,
                "ram:CategoryTradeTax/ram:CategoryCode", "cac:TaxCategory/cbc:ID"));
            fields.Add(new(rate, "Steuersatz des " + genitive + suffix,
                "ram:CategoryTradeTax/ram:RateApplicablePercent", "cac:TaxCategory/cbc:Percent"));
        }
        // Reason and reason code are added after the optional tax pair, so at both levels the rows
        // run amount, basis, percent, tax, reason, code.
        fields.Add(new(reason, "Grund des " + genitive + suffix, "ram:Reason", "cbc:AllowanceChargeReason"));
        fields.Add(new(reasonCode, "Code für den Grund des " + genitive + suffix, "ram:ReasonCode", "cbc:AllowanceChargeReasonCode"));
        // The group has no children and no id paths, so Emit numbers its occurrences only by
        // position. With area "Nachlass {n}", two document-level allowances appear as "Nachlass 1"
        // and "Nachlass 2", while a single one gets an empty area.
        return new Group(section, area, cii, ubl, fields.ToArray());
    }

    /// <summary>
    /// Die Tabellenzeilen der PDF. Die Pfade gelten relativ zum Wurzelelement (".") bzw.
    /// zum Element der Gruppe, je für CII und UBL. Jedes gefundene Vorkommen ergibt eine
    /// eigene Zeile; eingebettete Anhänge erscheinen nur mit ihrer Länge.
    /// </summary>
    private static readonly Group[] Groups =
    {
        new("Rechnungsdetails", "", ".", ".", new[]
        {
            new Fld("BT-1", "Rechnungsnummer", "rsm:ExchangedDocument/ram:ID", "cbc:ID"),
            new("BT-2", "Rechnungsdatum", "rsm:ExchangedDocument/ram:IssueDateTime/udt:DateTimeString", "cbc:IssueDate"),
            new("BT-9", "Fälligkeitsdatum der Zahlung", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradePaymentTerms/ram:DueDateDateTime/udt:DateTimeString", "cbc:DueDate"),
            new("BT-3", "Code der Rechnungsart", "rsm:ExchangedDocument/ram:TypeCode", "cbc:InvoiceTypeCode | cbc:CreditNoteTypeCode"),
            new("BT-5", "Code der Rechnungswährung", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:InvoiceCurrencyCode", "cbc:DocumentCurrencyCode"),
            new("BT-6", "Code der Steuerwährung", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:TaxCurrencyCode", "cbc:TaxCurrencyCode"),
            new("BT-7", "Steuerliches Lieferdatum", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:ApplicableTradeTax/ram:TaxPointDate/udt:DateString", "cbc:TaxPointDate"),
            new("BT-8", "Code des Datums der Steuerfälligkeit", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:ApplicableTradeTax/ram:DueDateTypeCode", "cac:InvoicePeriod/cbc:DescriptionCode"),
            new("BT-24", "Spezifikationskennung", "rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID", "cbc:CustomizationID"),
            new("BT-23", "Geschäftsprozess", "rsm:ExchangedDocumentContext/ram:BusinessProcessSpecifiedDocumentContextParameter/ram:ID", "cbc:ProfileID"),
            new("BT-10", "Käuferreferenz", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:BuyerReference", "cbc:BuyerReference"),
            new("BT-11", "Projektreferenz", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:SpecifiedProcuringProject/ram:ID", "cac:ProjectReference/cbc:ID"),
            new("BT-12", "Vertragsreferenz", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:ContractReferencedDocument/ram:IssuerAssignedID", "cac:ContractDocumentReference/cbc:ID"),
            new("BT-13", "Bestellnummer", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:BuyerOrderReferencedDocument/ram:IssuerAssignedID", "cac:OrderReference/cbc:ID"),
            new("BT-14", "Auftragsnummer", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:SellerOrderReferencedDocument/ram:IssuerAssignedID", "cac:OrderReference/cbc:SalesOrderID"),
            new("BT-15", "Wareneingangsmeldung", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeDelivery/ram:ReceivingAdviceReferencedDocument/ram:IssuerAssignedID", "cac:ReceiptDocumentReference/cbc:ID"),
            new("BT-16", "Lieferavis", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeDelivery/ram:DespatchAdviceReferencedDocument/ram:IssuerAssignedID", "cac:DespatchDocumentReference/cbc:ID"),
            new("BT-17", "Ausschreibung oder Los", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:AdditionalReferencedDocument[ram:TypeCode='50']/ram:IssuerAssignedID", "cac:OriginatorDocumentReference/cbc:ID"),
            new("BT-18", "Objektkennung", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:AdditionalReferencedDocument[ram:TypeCode='130']/ram:IssuerAssignedID", "cac:AdditionalDocumentReference[cbc:DocumentTypeCode='130']/cbc:ID"),
            new("BT-19", "Buchungskonto des Käufers", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:ReceivableSpecifiedTradeAccountingAccount/ram:ID", "cbc:AccountingCost"),
            new("BT-25", "Referenz auf die vorausgegangene Rechnung", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:InvoiceReferencedDocument/ram:IssuerAssignedID", "cac:BillingReference/cac:InvoiceDocumentReference/cbc:ID"),
            new("BT-26", "Rechnungsdatum der vorausgegangenen Rechnung", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:InvoiceReferencedDocument/ram:FormattedIssueDateTime/qdt:DateTimeString", "cac:BillingReference/cac:InvoiceDocumentReference/cbc:IssueDate"),
            new("BT-21", "Code des Betreffs der Bemerkung", "rsm:ExchangedDocument/ram:IncludedNote/ram:SubjectCode", "cbc:Note/@subjectCode"),
            new("BT-22", "Bemerkung", "rsm:ExchangedDocument/ram:IncludedNote/ram:Content", "cbc:Note")
        }),
        new("Lieferung", "", ".", ".", new[]
        {
            new Fld("BT-72", "Tatsächliches Lieferdatum", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeDelivery/ram:ActualDeliverySupplyChainEvent/ram:OccurrenceDateTime/udt:DateTimeString", "cac:Delivery/cbc:ActualDeliveryDate"),
            new("BT-73", "Beginn des Abrechnungszeitraums", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:BillingSpecifiedPeriod/ram:StartDateTime/udt:DateTimeString", "cac:InvoicePeriod/cbc:StartDate"),
            new("BT-74", "Ende des Abrechnungszeitraums", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:BillingSpecifiedPeriod/ram:EndDateTime/udt:DateTimeString", "cac:InvoicePeriod/cbc:EndDate")
        }),
        new("Zahlung", "", ".", ".", new[]
        {
            new Fld("BT-81", "Code der Zahlungsart", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans/ram:TypeCode", "cac:PaymentMeans/cbc:PaymentMeansCode"),
            new("BT-82", "Text zur Zahlungsart", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans/ram:Information", "cac:PaymentMeans/cbc:PaymentMeansCode/@name"),
            new("BT-83", "Verwendungszweck", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:PaymentReference", "cac:PaymentMeans/cbc:PaymentID"),
            new("BT-84", "Kennung des Zahlungskontos", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans/ram:PayeePartyCreditorFinancialAccount/ram:IBANID | rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans/ram:PayeePartyCreditorFinancialAccount/ram:ProprietaryID", "cac:PaymentMeans/cac:PayeeFinancialAccount/cbc:ID"),
            new("BT-85", "Name des Zahlungskontos", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans/ram:PayeePartyCreditorFinancialAccount/ram:AccountName", "cac:PaymentMeans/cac:PayeeFinancialAccount/cbc:Name"),
            new("BT-86", "BIC des Zahlungsdienstleisters", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans/ram:PayeeSpecifiedCreditorFinancialInstitution/ram:BICID", "cac:PaymentMeans/cac:PayeeFinancialAccount/cac:FinancialInstitutionBranch/cbc:ID"),
            new("BT-87", "Kartennummer", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans/ram:ApplicableTradeSettlementFinancialCard/ram:ID", "cac:PaymentMeans/cac:CardAccount/cbc:PrimaryAccountNumberID"),
            new("BT-88", "Name des Karteninhabers", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans/ram:ApplicableTradeSettlementFinancialCard/ram:CardholderName", "cac:PaymentMeans/cac:CardAccount/cbc:HolderName"),
            new("BT-89", "Mandatsreferenz", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradePaymentTerms/ram:DirectDebitMandateID", "cac:PaymentMeans/cac:PaymentMandate/cbc:ID"),
            new("BT-90", "Gläubiger-ID", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:CreditorReferenceID", "cac:AccountingSupplierParty/cac:Party/cac:PartyIdentification/cbc:ID[@schemeID='SEPA']"),
            new("BT-91", "Konto des Zahlungspflichtigen (Lastschrift)", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans/ram:PayerPartyDebtorFinancialAccount/ram:IBANID", "cac:PaymentMeans/cac:PaymentMandate/cac:PayerFinancialAccount/cbc:ID"),
            new("BT-20", "Zahlungsbedingungen", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradePaymentTerms/ram:Description", "cac:PaymentTerms/cbc:Note")
        }),
        new("Summen", "", ".", ".", new[]
        {
            new Fld("BT-106", "Summe der Nettobeträge aller Positionen", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:LineTotalAmount", "cac:LegalMonetaryTotal/cbc:LineExtensionAmount"),
            new("BT-107", "Summe der Nachlässe auf Dokumentenebene", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:AllowanceTotalAmount", "cac:LegalMonetaryTotal/cbc:AllowanceTotalAmount"),
            new("BT-108", "Summe der Zuschläge auf Dokumentenebene", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:ChargeTotalAmount", "cac:LegalMonetaryTotal/cbc:ChargeTotalAmount"),
            new("BT-109", "Gesamtbetrag ohne Umsatzsteuer", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:TaxBasisTotalAmount", "cac:LegalMonetaryTotal/cbc:TaxExclusiveAmount"),
            new("BT-110", "Gesamtbetrag der Umsatzsteuer", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:TaxTotalAmount[1]", "cac:TaxTotal[1]/cbc:TaxAmount"),
            new("BT-111", "Gesamtbetrag der Umsatzsteuer in Abrechnungswährung", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:TaxTotalAmount[2]", "cac:TaxTotal[2]/cbc:TaxAmount"),
            new("BT-112", "Gesamtbetrag mit Umsatzsteuer", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:GrandTotalAmount", "cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount"),
            new("BT-113", "Bereits gezahlter Betrag", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:TotalPrepaidAmount", "cac:LegalMonetaryTotal/cbc:PrepaidAmount"),
            new("BT-114", "Rundungsbetrag", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:RoundingAmount", "cac:LegalMonetaryTotal/cbc:PayableRoundingAmount"),
            new("BT-115", "Fälliger Betrag", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:DuePayableAmount", "cac:LegalMonetaryTotal/cbc:PayableAmount")
        }),
        PartyGroup("Rechnungssteller", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:SellerTradeParty", "cac:AccountingSupplierParty/cac:Party", "BT-27", "BT-28", "BT-29", "BT-30", "BT-31", "BT-32", "BT-34", "BT-35", "BT-36", "BT-162", "BT-37", "BT-38", "BT-39", "BT-40", "BT-41", "BT-42", "BT-43", seller: true),
        PartyGroup("Rechnungsempfänger", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:BuyerTradeParty", "cac:AccountingCustomerParty/cac:Party", "BT-44", "BT-45", "BT-46", "BT-47", "BT-48", null, "BT-49", "BT-50", "BT-51", "BT-163", "BT-52", "BT-53", "BT-54", "BT-55", "BT-56", "BT-57", "BT-58", seller: false),
        new("Zahlungsempfänger", "", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:PayeeTradeParty", "cac:PayeeParty", new[]
        {
            new Fld("BT-59", "Name des Zahlungsempfängers", "ram:Name", "cac:PartyName/cbc:Name"),
            new("BT-60", "Kennung des Zahlungsempfängers", "ram:ID | ram:GlobalID", "cac:PartyIdentification/cbc:ID"),
            new("BT-61", "Registernummer des Zahlungsempfängers", "ram:SpecifiedLegalOrganization/ram:ID", "cac:PartyLegalEntity/cbc:CompanyID")
        }),
        new("Steuervertreter", "", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:SellerTaxRepresentativeTradeParty", "cac:TaxRepresentativeParty", new[]
        {
            new Fld("BT-62", "Name des Steuervertreters", "ram:Name", "cac:PartyName/cbc:Name"),
            new("BT-63", "USt-IdNr. des Steuervertreters", "ram:SpecifiedTaxRegistration/ram:ID", "cac:PartyTaxScheme/cbc:CompanyID"),
            new("BT-64", "Adresszeile 1 des Steuervertreters", "ram:PostalTradeAddress/ram:LineOne", "cac:PostalAddress/cbc:StreetName"),
            new("BT-65", "Adresszeile 2 des Steuervertreters", "ram:PostalTradeAddress/ram:LineTwo", "cac:PostalAddress/cbc:AdditionalStreetName"),
            new("BT-164", "Adresszeile 3 des Steuervertreters", "ram:PostalTradeAddress/ram:LineThree", "cac:PostalAddress/cac:AddressLine/cbc:Line"),
            new("BT-66", "Ort des Steuervertreters", "ram:PostalTradeAddress/ram:CityName", "cac:PostalAddress/cbc:CityName"),
            new("BT-67", "Postleitzahl des Steuervertreters", "ram:PostalTradeAddress/ram:PostcodeCode", "cac:PostalAddress/cbc:PostalZone"),
            new("BT-68", "Land (Untergliederung) des Steuervertreters", "ram:PostalTradeAddress/ram:CountrySubDivisionName", "cac:PostalAddress/cbc:CountrySubentity"),
            new("BT-69", "Ländercode des Steuervertreters", "ram:PostalTradeAddress/ram:CountryID", "cac:PostalAddress/cac:Country/cbc:IdentificationCode")
        }),
        new("Lieferung", "", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeDelivery/ram:ShipToTradeParty", "cac:Delivery", new[]
        {
            new Fld("BT-70", "Name des Waren- oder Dienstleistungsempfängers", "ram:Name", "cac:DeliveryParty/cac:PartyName/cbc:Name"),
            new("BT-71", "Kennung des Lieferorts", "ram:ID", "cac:DeliveryLocation/cbc:ID"),
            new("BT-75", "Adresszeile 1 des Lieferorts", "ram:PostalTradeAddress/ram:LineOne", "cac:DeliveryLocation/cac:Address/cbc:StreetName"),
            new("BT-76", "Adresszeile 2 des Lieferorts", "ram:PostalTradeAddress/ram:LineTwo", "cac:DeliveryLocation/cac:Address/cbc:AdditionalStreetName"),
            new("BT-165", "Adresszeile 3 des Lieferorts", "ram:PostalTradeAddress/ram:LineThree", "cac:DeliveryLocation/cac:Address/cac:AddressLine/cbc:Line"),
            new("BT-77", "Ort des Lieferorts", "ram:PostalTradeAddress/ram:CityName", "cac:DeliveryLocation/cac:Address/cbc:CityName"),
            new("BT-78", "Postleitzahl des Lieferorts", "ram:PostalTradeAddress/ram:PostcodeCode", "cac:DeliveryLocation/cac:Address/cbc:PostalZone"),
            new("BT-79", "Land (Untergliederung) des Lieferorts", "ram:PostalTradeAddress/ram:CountrySubDivisionName", "cac:DeliveryLocation/cac:Address/cbc:CountrySubentity"),
            new("BT-80", "Ländercode des Lieferorts", "ram:PostalTradeAddress/ram:CountryID", "cac:DeliveryLocation/cac:Address/cac:Country/cbc:IdentificationCode")
        }),
        AllowanceGroup("Nachlässe und Zuschläge", "Nachlass {n}", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeAllowanceCharge[ram:ChargeIndicator/udt:Indicator='false']", "cac:AllowanceCharge[cbc:ChargeIndicator='false']", "Nachlasses", "BT-92", "BT-93", "BT-94", "BT-95", "BT-96", "BT-97", "BT-98", " auf Dokumentenebene"),
        AllowanceGroup("Nachlässe und Zuschläge", "Zuschlag {n}", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeAllowanceCharge[ram:ChargeIndicator/udt:Indicator='true']", "cac:AllowanceCharge[cbc:ChargeIndicator='true']", "Zuschlags", "BT-99", "BT-100", "BT-101", "BT-102", "BT-103", "BT-104", "BT-105", " auf Dokumentenebene"),
        new("Umsatzsteueraufschlüsselung", "Steuer {n}", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:ApplicableTradeTax", "cac:TaxTotal[1]/cac:TaxSubtotal", new[]
        {
            new Fld("BT-116", "Bemessungsgrundlage der Steuerkategorie", "ram:BasisAmount", "cbc:TaxableAmount"),
            new("BT-117", "Steuerbetrag der Steuerkategorie", "ram:CalculatedAmount", "cbc:TaxAmount"),
            new("BT-118", "Code der Steuerkategorie", "ram:CategoryCode", "cac:TaxCategory/cbc:ID"),
            new("BT-119", "Steuersatz der Steuerkategorie", "ram:RateApplicablePercent", "cac:TaxCategory/cbc:Percent"),
            new("BT-120", "Grund der Steuerbefreiung", "ram:ExemptionReason", "cac:TaxCategory/cbc:TaxExemptionReason"),
            new("BT-121", "Code für den Grund der Steuerbefreiung", "ram:ExemptionReasonCode", "cac:TaxCategory/cbc:TaxExemptionReasonCode")
        }),
        new("Rechnungspositionen", "Position {n}", "rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem", "cac:InvoiceLine | cac:CreditNoteLine", new[]
        {
            new Fld("BT-126", "Kennung der Rechnungsposition", "ram:AssociatedDocumentLineDocument/ram:LineID", "cbc:ID"),
            new("BT-127", "Anmerkung zur Position", "ram:AssociatedDocumentLineDocument/ram:IncludedNote/ram:Content", "cbc:Note"),
            new("BT-128", "Objektkennung der Position", "ram:SpecifiedLineTradeSettlement/ram:AdditionalReferencedDocument/ram:IssuerAssignedID", "cac:DocumentReference/cbc:ID"),
            new("BT-129", "Abgerechnete Menge", "ram:SpecifiedLineTradeDelivery/ram:BilledQuantity", "cbc:InvoicedQuantity | cbc:CreditedQuantity"),
            new("BT-130", "Mengeneinheit der abgerechneten Menge", "ram:SpecifiedLineTradeDelivery/ram:BilledQuantity/@unitCode", "cbc:InvoicedQuantity/@unitCode | cbc:CreditedQuantity/@unitCode"),
            new("BT-131", "Nettobetrag der Rechnungsposition", "ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount", "cbc:LineExtensionAmount"),
            new("BT-132", "Referenz auf die Bestellposition", "ram:SpecifiedLineTradeAgreement/ram:BuyerOrderReferencedDocument/ram:LineID", "cac:OrderLineReference/cbc:LineID"),
            new("BT-133", "Buchungskonto der Position", "ram:SpecifiedLineTradeSettlement/ram:ReceivableSpecifiedTradeAccountingAccount/ram:ID", "cbc:AccountingCost"),
            new("BT-134", "Beginn des Positionszeitraums", "ram:SpecifiedLineTradeSettlement/ram:BillingSpecifiedPeriod/ram:StartDateTime/udt:DateTimeString", "cac:InvoicePeriod/cbc:StartDate"),
            new("BT-135", "Ende des Positionszeitraums", "ram:SpecifiedLineTradeSettlement/ram:BillingSpecifiedPeriod/ram:EndDateTime/udt:DateTimeString", "cac:InvoicePeriod/cbc:EndDate"),
            new("BT-146", "Nettopreis des Artikels", "ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:ChargeAmount", "cac:Price/cbc:PriceAmount"),
            new("BT-147", "Nachlass auf den Artikelpreis", "ram:SpecifiedLineTradeAgreement/ram:GrossPriceProductTradePrice/ram:AppliedTradeAllowanceCharge/ram:ActualAmount", "cac:Price/cac:AllowanceCharge/cbc:Amount"),
            new("BT-148", "Bruttopreis des Artikels", "ram:SpecifiedLineTradeAgreement/ram:GrossPriceProductTradePrice/ram:ChargeAmount", "cac:Price/cac:AllowanceCharge/cbc:BaseAmount"),
            new("BT-149", "Anzahl der Einheiten, auf die sich der Preis bezieht", "ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:BasisQuantity", "cac:Price/cbc:BaseQuantity"),
            new("BT-150", "Mengeneinheit dieser Preisbasis", "ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:BasisQuantity/@unitCode", "cac:Price/cbc:BaseQuantity/@unitCode"),
            new("BT-151", "Code der Steuerkategorie des Artikels", "ram:SpecifiedLineTradeSettlement/ram:ApplicableTradeTax/ram:CategoryCode", "cac:Item/cac:ClassifiedTaxCategory/cbc:ID"),
            new("BT-152", "Steuersatz des Artikels", "ram:SpecifiedLineTradeSettlement/ram:ApplicableTradeTax/ram:RateApplicablePercent", "cac:Item/cac:ClassifiedTaxCategory/cbc:Percent"),
            new("BT-153", "Artikelname", "ram:SpecifiedTradeProduct/ram:Name", "cac:Item/cbc:Name"),
            new("BT-154", "Artikelbeschreibung", "ram:SpecifiedTradeProduct/ram:Description", "cac:Item/cbc:Description"),
            new("BT-155", "Artikelkennung des Rechnungsstellers", "ram:SpecifiedTradeProduct/ram:SellerAssignedID", "cac:Item/cac:SellersItemIdentification/cbc:ID"),
            new("BT-156", "Artikelkennung des Rechnungsempfängers", "ram:SpecifiedTradeProduct/ram:BuyerAssignedID", "cac:Item/cac:BuyersItemIdentification/cbc:ID"),
            new("BT-157", "Standardkennung des Artikels", "ram:SpecifiedTradeProduct/ram:GlobalID", "cac:Item/cac:StandardItemIdentification/cbc:ID"),
            new("BT-158", "Klassifikationskennung des Artikels", "ram:SpecifiedTradeProduct/ram:DesignatedProductClassification/ram:ClassCode", "cac:Item/cac:CommodityClassification/cbc:ItemClassificationCode"),
            new("BT-159", "Ursprungsland des Artikels", "ram:SpecifiedTradeProduct/ram:OriginTradeCountry/ram:ID", "cac:Item/cac:OriginCountry/cbc:IdentificationCode"),
            new("BT-160", "Name des Artikelattributs", "ram:SpecifiedTradeProduct/ram:ApplicableProductCharacteristic/ram:Description", "cac:Item/cac:AdditionalItemProperty/cbc:Name"),
            new("BT-161", "Wert des Artikelattributs", "ram:SpecifiedTradeProduct/ram:ApplicableProductCharacteristic/ram:Value", "cac:Item/cac:AdditionalItemProperty/cbc:Value")
        }, new[]
        {
            AllowanceGroup("Rechnungspositionen", "Nachlass", "ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeAllowanceCharge[ram:ChargeIndicator/udt:Indicator='false']", "cac:AllowanceCharge[cbc:ChargeIndicator='false']", "Nachlasses", "BT-136", "BT-137", "BT-138", null, null, "BT-139", "BT-140", " auf Positionsebene"),
            AllowanceGroup("Rechnungspositionen", "Zuschlag", "ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeAllowanceCharge[ram:ChargeIndicator/udt:Indicator='true']", "cac:AllowanceCharge[cbc:ChargeIndicator='true']", "Zuschlags", "BT-141", "BT-142", "BT-143", null, null, "BT-144", "BT-145", " auf Positionsebene")
        }, "ram:AssociatedDocumentLineDocument/ram:LineID", "cbc:ID"),
        new("Anhänge", "Anhang {n}", "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:AdditionalReferencedDocument[ram:TypeCode='916']", "cac:AdditionalDocumentReference[not(cbc:DocumentTypeCode='130')]", new[]
        {
            new Fld("BT-122", "Kennung des Anhangs", "ram:IssuerAssignedID", "cbc:ID"),
            new("BT-123", "Beschreibung des Anhangs", "ram:Name", "cbc:DocumentDescription"),
            new("BT-124", "Adresse (URL) des Anhangs", "ram:URIID", "cac:Attachment/cac:ExternalReference/cbc:URI"),
            new("BT-125", "Eingebetteter Anhang", "ram:AttachmentBinaryObject", "cac:Attachment/cbc:EmbeddedDocumentBinaryObject", Binary: true),
            // MIME-Typ und Dateiname stehen als Attribute am Element des eingebetteten Anhangs.
            new("BT-125-1", "MIME-Typ des Anhangs", "ram:AttachmentBinaryObject/@mimeCode", "cac:Attachment/cbc:EmbeddedDocumentBinaryObject/@mimeCode"),
            new("BT-125-2", "Dateiname des Anhangs", "ram:AttachmentBinaryObject/@filename", "cac:Attachment/cbc:EmbeddedDocumentBinaryObject/@filename")
        })
    };

    /// <summary>Regeln, deren Meldungen die betroffenen BTs nicht selbst nennen, und die
    /// Tabellenzeilen, denen sie zugeordnet werden.</summary>
    private static readonly Dictionary<string, string[]> RuleFields = new(StringComparer.Ordinal)
    {
        ["BR-CO-10"] = ["BT-106"], ["BR-CO-11"] = ["BT-107"], ["BR-CO-12"] = ["BT-108"],
        ["BR-CO-13"] = ["BT-109"], ["BR-CO-14"] = ["BT-110"], ["BR-CO-15"] = ["BT-112"],
        ["BR-CO-16"] = ["BT-115"], ["BR-CO-17"] = ["BT-117"], ["BR-CO-25"] = ["BT-9", "BT-20"],
        ["BR-S-08"] = ["BT-116", "BT-117"],
        ["BR-DE-2"] = ["BT-41"], ["BR-DE-3"] = ["BT-37"], ["BR-DE-4"] = ["BT-38"],
        ["BR-DE-5"] = ["BT-41"], ["BR-DE-6"] = ["BT-42"],
        ["BR-DE-15"] = ["BT-10"], ["BR-DE-18"] = ["BT-20"]
    };

    /// <summary>
    /// Build sorts rows by their index in this array. Both "Lieferung" groups in Groups therefore
    /// end up together at this slot even though they are declared apart. A section name not listed
    /// here would get index -1 from Array.IndexOf and sort before all others.
    /// </summary>
    private static readonly string[] SectionOrder =
    {
        "Rechnungsdetails", "Rechnungssteller", "Rechnungsempfänger", "Zahlungsempfänger",
        "Steuervertreter", "Lieferung", "Zahlung", "Summen", "Umsatzsteueraufschlüsselung",
        "Rechnungspositionen", "Nachlässe und Zuschläge", "Anhänge", "Weitere Meldungen"
    };

    /// <summary>
    /// This is the shared prefix table for every XPath that Select evaluates, including the id
    /// paths. Any prefix used in Groups has to be registered in CreateNamespaces for the path to
    /// resolve.
    /// </summary>
    private static readonly XmlNamespaceManager Ns = CreateNamespaces();
    private static XmlNamespaceManager CreateNamespaces()
    {
        // Registers the six prefixes the paths use: rsm, ram, udt and qdt for CII, cac and cbc for
        // UBL. The root element's own name never appears in a path, because evaluation starts at
        // the root.
        var ns = new XmlNamespaceManager(new NameTable());
        ns.AddNamespace("rsm", "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100");
        ns.AddNamespace("ram", "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100");
        ns.AddNamespace("udt", "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100");
        ns.AddNamespace("qdt", "urn:un:unece:uncefact:data:standard:QualifiedDataType:100");
        ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
        ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
        return ns;
    }

    /// <summary>
    /// Defines one row: the BT code, its display name, and the CII and UBL paths, each relative to
    /// the element of its group. Binary makes Values report only the Base64 length instead of the
    /// content.
    /// </summary>
    private sealed record Fld(string Bt, string Name, string Cii, string Ubl, bool Binary = false);

    /// <summary>
    /// Defines a block of fields evaluated once per matching element. Abschnitt is the section
    /// heading; Bereich is the area label, whose "{n}" is replaced by a counter or id. Cii and Ubl
    /// select the group elements, where "." means the context itself. Children are emitted per
    /// matched element, with that element as context and its label as prefix. IdCii and IdUbl, when
    /// set, supply the value used for "{n}".
    /// </summary>
    private sealed record Group(string Abschnitt, string Bereich, string Cii, string Ubl, Fld[] Fields, Group[]? Children = null, string? IdCii = null, string? IdUbl = null);

    /// <summary>
    /// The ubl flag picks which path column of every group and field is evaluated, so it must match
    /// the syntax of doc. Errors and warnings are plain message strings and affect the rows only
    /// through their text.
    /// </summary>
    public static List<BtFeld> Build(XDocument doc, bool ubl,
        IEnumerable<string> errors, IEnumerable<string> warnings)
    {
        var rows = new List<BtFeld>();
        // All group paths are evaluated relative to the root element, so "." in a group stands for
        // the invoice element itself.
        var invoice = doc.Root!;
        // Groups are emitted in declaration order. That order is kept within each section by the
        // final sort.
        foreach (var g in Groups) Emit(invoice, g, ubl, "", rows);

        // Jede Meldung den Zeilen zuordnen: über die gemeldete Zeilennummer, sonst über die
        // genannten BTs (auch über RuleFields). Fehlt eine Angabe, bekommt sie eine eigene
        // Zeile; alles Übrige steht unter „Weitere Meldungen“.
        var findings = errors.Select(m => ParseFinding(m, "Fehler"))
            .Concat(warnings.Select(m => ParseFinding(m, "Warnung"))).ToList();
        // Maps each BT to its section, area and name for building "fehlt" rows. It is rebuilt on
        // every call from the static Groups.
        var fields = Meta();
        // Errors are handled before warnings, so on a row hit by both, the error text comes first
        // in the hint.
        foreach (var f in findings)
        {
            bool placed = false;
            // Scans every row, including rows appended for earlier findings, and marks each
            // matching row rather than stopping at the first. For example, a message naming BT-126
            // without a position marks the BT-126 row of every position.
            for (int n = 0; n < rows.Count; n++)
            {
                var r = rows[n];
                if ((f.Line > 0 && r.Zeile == f.Line) ||
                    (f.Bts.Contains(r.Bt) && InScope(f, r)))
                {
                    placed = true;
                    // The result only escalates. OK plus a warning gives Warnung, anything plus an
                    // error gives Fehler, and a row already at Fehler stays there. Hints
                    // accumulate one message per line.
                    rows[n] = r with { Ergebnis = r.Ergebnis == "Fehler" || f.Severity == "Fehler" ? "Fehler" : "Warnung",
                        Hinweis = r.Hinweis.Length > 0 ? r.Hinweis + "\n" + f.Text : f.Text };
                }
            }
            // Only unplaced messages that report something absent get synthetic rows, one per
            // named BT, in ordinal order, so "BT-10" comes before "BT-9". A BT with no entry in
            // Meta adds nothing here.
            if (!placed && f.Missing)
                foreach (var bt in f.Bts.OrderBy(b => b, StringComparer.Ordinal))
                    if (fields.TryGetValue(bt, out var meta))
                    {
                        // The value column reads "fehlt". If the message names a position, the
                        // area becomes "Position X", but since the row is appended, the sort puts
                        // it after all emitted rows of its section.
                        rows.Add(new BtFeld(meta.Abschnitt,
                            f.Position is null ? meta.Bereich : "Position " + f.Position, bt, meta.Name,
                            "fehlt", f.Severity, f.Text, 0));
                        placed = true;
                    }
            // Anything still unplaced falls back to this row: the message text goes into the value
            // column with an empty hint, under the last section in SectionOrder.
            if (!placed) rows.Add(new BtFeld("Weitere Meldungen", "", "", "Meldung der Prüfung", f.Text, f.Severity, "", 0));
        }

        // OrderBy is a stable sort, so this only groups rows by section and leaves the emitted and
        // appended order inside each section untouched.
        return rows.OrderBy(r => Array.IndexOf(SectionOrder, r.Abschnitt)).ToList();
    }

    // Eine Meldung zu einer Position gilt nur für die Zeilen dieser Position.
    private static bool InScope(Finding f, BtFeld r) => f.Position is null ||
        r.Bereich == "Position " + f.Position || r.Bereich.StartsWith("Position " + f.Position + ": ", StringComparison.Ordinal);

    /// <summary>
    /// Eine Meldung zerlegen: die genannten BTs samt der über RuleFields zugeordneten,
    /// die Position („Position …:“), die Zeilennummer („Schema|Regel: Zeile n:“) und
    /// ob sie eine fehlende Angabe meldet.
    /// </summary>
    private static Finding ParseFinding(string message, string severity)
    {
        // Uses an ordinal set so that a BT named twice, or named and also implied by a rule, is
        // stored only once.
        var bts = new HashSet<string>(StringComparer.Ordinal);
        // The optional second number keeps suffixed codes such as "BT-125-1" whole. Because \d+ is
        // greedy, "BT-125" is never read as BT-12.
        foreach (Match m in Regex.Matches(message, @"BT-\d+(?:-\d+)?"))
            bts.Add(m.Value);
        // Only BR-CO, BR-DE and BR-S codes are looked up, and only codes listed in RuleFields add
        // BTs. For example, a message citing BR-CO-25 gains BT-9 and BT-20 even if it names
        // neither.
        foreach (Match m in Regex.Matches(message, @"BR-(?:CO|DE|S)-\d+"))
            if (RuleFields.TryGetValue(m.Value, out var rb))
                bts.UnionWith(rb);
        // The position must open the message: "Position 3: BT-131 fehlt" yields "3". Everything up
        // to the first colon is taken, so ids containing letters work too. The position prefix
        // stays in the stored text.
        var pos = Regex.Match(message, @"^Position ([^:]+):");
        var line = Regex.Match(message, @"^(?:Schema|Regel): Zeile (\d+):");
        // Removes the leading line-number prefix, including its trailing space, and every " in
        // namespace '…'" fragment anywhere in the message.
        var text = Regex.Replace(
            Regex.Replace(message, @"^(?:Schema|Regel): Zeile \d+: ", ""),
            " in namespace '[^']*'", "");
        // Plain substring checks on the German wording decide whether a message may create "fehlt"
        // rows. The leading space in " fehlt" and " fehlen" means these words do not count when
        // they open the message.
        bool missing = message.Contains(" fehlt", StringComparison.Ordinal)
            || message.Contains(" fehlen", StringComparison.Ordinal)
            || message.Contains("nicht angegeben", StringComparison.Ordinal);
        // The pattern guarantees only digits, so a digit run beyond int range would make int.Parse
        // throw OverflowException. Parsing uses the invariant culture.
        return new Finding(text, severity, bts, pos.Success ? pos.Groups[1].Value : null,
            line.Success ? int.Parse(line.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0,
            missing);
    }

    /// <summary>
    /// Only groups whose area has no "{n}", plus Rechnungspositionen, are indexed, and only their
    /// own Fields, not their Children. Missing BTs of document-level allowances and charges, the
    /// VAT breakdown, attachments and line-level allowances therefore have no entry and fall
    /// through to "Weitere Meldungen".
    /// </summary>
    private static Dictionary<string, FieldMeta> Meta()
    {
        var d = new Dictionary<string, FieldMeta>(StringComparer.Ordinal);
        foreach (var g in Groups)
        {
            // Uses TryAdd, so the first group listing a BT wins. Positions store an empty area,
            // and Build fills in "Position X" from the message.
            bool top = !g.Bereich.Contains("{n}", StringComparison.Ordinal);
            if (!top && g.Abschnitt != "Rechnungspositionen") continue;
            foreach (var f in g.Fields)
                d.TryAdd(f.Bt, new FieldMeta(g.Abschnitt, top ? g.Bereich : "", f.Name));
        }
        return d;
    }

    /// <summary>
    /// Holds one parsed message. Bts already includes the rule-derived codes, Position is null when
    /// the message has no position prefix, and Line is 0 when no line prefix was found.
    /// </summary>
    private sealed record Finding(string Text, string Severity, HashSet<string> Bts, string? Position, int Line, bool Missing);
    /// <summary>
    /// Records the section, area and display name used for a synthetic "fehlt" row, taken from the
    /// first group that lists the BT.
    /// </summary>
    private sealed record FieldMeta(string Abschnitt, string Bereich, string Name);

    /// <summary>
    /// Appends the rows of one group found under context and recurses into its children.
    /// parentLabel is the label of the enclosing item and is empty at top level.
    /// </summary>
    private static void Emit(XElement context, Group group, bool ubl, string parentLabel, List<BtFeld> rows)
    {
        var path = ubl ? group.Ubl : group.Cii;
        // A group path of "." gives exactly one item, the context itself. Otherwise each selected
        // element is an item, and non-element results are dropped by OfType.
        var items = path == "." ? new List<XElement> { context } : Select(context, path).OfType<XElement>().ToList();
        int idx = 0;
        foreach (var item in items)
        {
            idx++;
            string id = idx.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Only the Rechnungspositionen group sets id paths. The first non-empty line ID
            // replaces the counter, so a line with ID "A7" is labelled "Position A7"; without an
            // ID, the 1-based counter is used.
            if (group.IdCii is not null)
            {
                var found = Values(item, ubl ? group.IdUbl! : group.IdCii, false).Select(x => x.Value).FirstOrDefault();
                if (found is not null) id = found;
            }
            // Bei nur einem Vorkommen entfällt die Nummer im Bereich, außer bei Positionen.
            string self = group.Bereich.Contains("{n}", StringComparison.Ordinal) && items.Count == 1 && !group.Bereich.StartsWith("Position", StringComparison.Ordinal) ? ""
                : group.Bereich.Replace("{n}", id, StringComparison.Ordinal);
            // Labels nest as "parent: self", so a charge under position 3 is "Position 3:
            // Zuschlag". With a single document-level allowance, self is empty and the label falls
            // back to the empty parent label, so those rows show no area.
            string label = parentLabel.Length > 0 && self.Length > 0 ? parentLabel + ": " + self
                : self.Length > 0 ? self : parentLabel;
            // Each non-empty value becomes its own OK row carrying the node's line number. A field
            // absent from the item produces no row here; it can only appear later as a "fehlt" row
            // built from a message.
            foreach (var f in group.Fields)
                foreach (var v in Values(item, ubl ? f.Ubl : f.Cii, f.Binary))
                    rows.Add(new BtFeld(group.Abschnitt, label, f.Bt, f.Name, v.Value, "OK", "", v.Line));
            // Children use the current item as context, so the line-level allowance paths are
            // evaluated below that line item only.
            foreach (var c in group.Children ?? [])
                Emit(item, c, ubl, label, rows);
        }
    }

    /// <summary>
    /// Every path in Groups is a location path or a union of them, so XPathEvaluate returns a node
    /// sequence that can be cast and enumerated. Ns resolves the prefixes.
    /// </summary>
    private static IEnumerable<object> Select(XElement context, string path)
        => ((System.Collections.IEnumerable)context.XPathEvaluate(path, Ns)).Cast<object>();

    private static IEnumerable<(string Value, int Line)> Values(XElement context, string path, bool binary)
    {
        foreach (var o in Select(context, path))
        {
            // An element's Value is the concatenation of all its descendant text. The switch also
            // covers the attribute and text nodes that the "@…" paths return.
            string text = (o switch { XElement e => e.Value,
                XAttribute a => a.Value, XText t => t.Value, _ => o.ToString() ?? "" })
                .Trim();
            // Skips empty and whitespace-only nodes, so an empty element or attribute creates no
            // row.
            if (text.Length == 0) continue;
            // XElement and XAttribute both implement IXmlLineInfo, but line numbers exist only if
            // the document was loaded with line info. Otherwise the line is 0, which Build's line
            // matching ignores.
            int line = o is IXmlLineInfo li && li.HasLineInfo() ? li.LineNumber : 0;
            // Binary content is replaced by its character count, formatted with the current
            // culture's group separator. Other text over 300 characters is cut to 240 plus the
            // size of the remainder: 500 characters become the first 240 followed by "… (+260
            // Zeichen)".
            yield return binary ? ($"(eingebettete Datei, {text.Length:N0} Zeichen Base64)", line)
                : (text.Length > 300 ? text[..240] + $"… (+{text.Length - 240} Zeichen)" : text, line);
        }
    }
}
