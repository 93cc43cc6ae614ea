using System.Xml.Linq;
using static ERechnungsPruefer.Tests.Testumgebung;

namespace ERechnungsPruefer.Tests;

/// <summary>Die Regeln, auf denen die Prüfung ruht: CiiRules, SkontoReader, FieldList, SchemaValidator, Schematron.</summary>
public class RegelTests
{
    private static readonly string Cii = Text("cii-xrechnung.xml");

    private static (List<string> Fehler, List<string> Warnungen) Validate(string xml)
    {
        var fehler = new List<string>();
        var warnungen = new List<string>();
        CiiRules.Validate(CiiParser.Parse(XDocument.Parse(xml)), fehler, warnungen, []);
        return (fehler, warnungen);
    }

    [Fact]
    public void CiiRulesRechenregelnMitCentToleranz()
    {
        Assert.Empty(Validate(Cii.Replace("<ram:GrandTotalAmount>119.00", "<ram:GrandTotalAmount>119.01")
            .Replace("<ram:DuePayableAmount>119.00", "<ram:DuePayableAmount>119.01")).Fehler);
        var (fehler, _) = Validate(Cii.Replace("<ram:GrandTotalAmount>119.00", "<ram:GrandTotalAmount>119.02"));
        Assert.Contains(fehler, f => f.Contains("(BR-CO-15)"));
        Assert.Contains(fehler, f => f.Contains("(BR-CO-16)"));
        // Steuerbetrag passt nicht zu Basis und Satz
        Assert.Contains(Validate(Cii.Replace("<ram:CalculatedAmount>19.00", "<ram:CalculatedAmount>18.00")).Fehler,
            f => f.StartsWith("Steuerposition S 19 %:") && f.Contains("BR-S-08"));
    }

    [Fact]
    public void CiiRulesXRechnungsregeln()
    {
        var ohneMail = Cii.Replace("<ram:URIID schemeID=\"EM\">eingang@musterhausen.de</ram:URIID>", "");
        Assert.Contains(Validate(ohneMail).Fehler, f => f.Contains("(BT-49)"));
        // Ältere XRechnung: nur eine Warnung
        var (fehler, warnungen) = Validate(ohneMail.Replace("xrechnung_3.0", "xrechnung_2.3"));
        Assert.DoesNotContain(fehler, f => f.Contains("(BT-49)"));
        Assert.Contains(warnungen, f => f.Contains("(BT-49)"));
        Assert.Contains(Validate(Cii.Replace("PROZENT=2.00", "PROZENT=2,00")).Fehler, f => f.Contains("(BR-DE-18)"));
        Assert.Contains(Validate(Cii.Replace("<ram:BuyerReference>04011000-12345-03</ram:BuyerReference>", "")).Fehler,
            f => f.Contains("(BR-DE-15)"));
    }

    [Fact]
    public void SkontoReaderLiestStrukturierteZeilen()
    {
        var regeln = SkontoReader.FromText("#SKONTO#TAGE=14#PROZENT=1.00#BASISBETRAG=12.50#\n#VERZUG#TAGE=30#PROZENT=5.00#\nText",
            1000m, new DateOnly(2026, 12, 1));
        var s = Assert.Single(regeln);
        Assert.Equal(12.50m, s.Basis);
        Assert.Equal(0.13m, s.Betrag); // kaufmännisch gerundet
        Assert.Equal(new DateOnly(2026, 12, 15), s.Bis);
        Assert.False(SkontoReader.IsValidLine("#SKONTO#PROZENT=2.00#TAGE=10#"));
        Assert.Equal("Text", SkontoReader.ReadableText("#SKONTO#TAGE=14#PROZENT=1.00#\nText"));
    }

    [Fact]
    public void FieldListOrdnetMeldungenZu()
    {
        var doc = XDocument.Parse(Cii, LoadOptions.SetLineInfo);
        int zeile = Cii.Split('\n').ToList().FindIndex(l => l.Contains("<ram:ID>RE-2026-001")) + 1;
        var felder = FieldList.Build(doc, false,
            [$"Schema: Zeile {zeile}: Falscher Wert.", "Position 1: Die Anmerkung fehlt (BT-127).", "Irgendein Fehler."],
            ["Der Gesamtbetrag der Umsatzsteuer fehlt (BT-110)."]);

        var bt1 = Assert.Single(felder, f => f.Bt == "BT-1");
        Assert.Equal(("Fehler", "Falscher Wert."), (bt1.Ergebnis, bt1.Hinweis));
        // Eine fehlende Angabe der Position bekommt eine eigene Zeile in dieser Position.
        var bt127 = Assert.Single(felder, f => f.Bt == "BT-127");
        Assert.Equal(("Position 1", "fehlt"), (bt127.Bereich, bt127.Wert));
        // Die Warnung landet auf der vorhandenen Zeile BT-110.
        Assert.Equal("Warnung", Assert.Single(felder, f => f.Bt == "BT-110").Ergebnis);
        Assert.Equal("Weitere Meldungen", felder[^1].Abschnitt);
    }

    [Fact]
    public void SchemaValidatorPrueftAufbau()
    {
        var root = CiiParser.Rsm + "CrossIndustryInvoice";
        Assert.True(SchemaValidator.IsAvailable("XRECHNUNG", root));
        Assert.False(SchemaValidator.IsAvailable("EXTENDED", root));
        Assert.True(SchemaValidator.IsAvailable("", UblParser.CreditNoteNs + "CreditNote"));
        Assert.Empty(SchemaValidator.Validate(System.Text.Encoding.UTF8.GetBytes(Cii), "XRECHNUNG", root));

        // Abschnitte in falscher Reihenfolge
        var doc = XDocument.Parse(Cii);
        var kontext = doc.Root!.Elements().First();
        kontext.Remove();
        doc.Root.Add(kontext);
        var fehler = SchemaValidator.Validate(System.Text.Encoding.UTF8.GetBytes(doc.ToString()), "XRECHNUNG", root);
        Assert.StartsWith("Zeile ", Assert.Single(fehler));
    }

    [Fact]
    public void SchematronMeldetRegelnMitZeile()
    {
        var ohneReferenz = Cii.Replace("<ram:BuyerReference>04011000-12345-03</ram:BuyerReference>", "")
            .Replace("DE02120300000000202051", "12345");
        var r = Checker.Check(Datei("r.xml", ohneReferenz));
        int zeile = Cii.Split('\n').ToList().FindIndex(l => l.Contains("<ram:ApplicableHeaderTradeAgreement>")) + 1;
        Assert.Contains($"Regel: Zeile {zeile}: BR-DE-15: Die Käuferreferenz (BT-10) muss übermittelt werden.", r.Fehler);
        Assert.Contains(r.Warnungen, w => w.StartsWith("Regel: Zeile ") && w.Contains("BR-DE-19"));
        Assert.Contains(r.Felder, f => f.Bt == "BT-10" && f.Hinweis.Contains("BR-DE-15"));

        // Ältere XRechnung: nur EN 16931, mit Hinweis; "conformant" wird nicht geprüft.
        var alt = CiiParser.Parse(XDocument.Parse(Cii.Replace("xrechnung_3.0", "xrechnung_2.3")));
        Assert.Contains(Schematron.Run(System.Text.Encoding.UTF8.GetBytes(Cii), alt), m => m.Flag == "information" && m.Text.Contains("ältere"));
        Assert.False(Schematron.Applies(CiiParser.Parse(XDocument.Parse(Cii.Replace("#compliant#", "#conformant#")))));
    }
}
