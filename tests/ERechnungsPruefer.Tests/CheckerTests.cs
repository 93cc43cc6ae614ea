using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using static ERechnungsPruefer.Tests.Testumgebung;

namespace ERechnungsPruefer.Tests;

public class CheckerTests
{
    [Fact]
    public void GueltigeCiiXRechnung()
    {
        var r = Checker.Check(Datei("rechnung.xml", Text("cii-xrechnung.xml")));

        Assert.Equal(CheckStatus.Gueltig, r.Status);
        Assert.Empty(r.Fehler);
        Assert.Equal(InputKind.Xml, r.Art);
        Assert.True(r.RegelnGeprueft);
        Assert.True(r.SchemaGeprueft);
        Assert.Contains("Eingebaute", r.RegelnVersion);
        Assert.Equal("XRECHNUNG", r.Daten!.Profil);
        Assert.Equal(2.38m, Assert.Single(r.Daten.Skonto).Betrag);
        Assert.Contains(r.Felder, f => f.Bt == "BT-1" && f.Wert == "RE-2026-001" && f.Ergebnis == "OK");
        Assert.NotNull(r.Kleinbetragshinweis);
    }

    [Fact]
    public void FalscheSummeIstUngueltigUndStehtAmFeld()
    {
        var xml = Text("cii-xrechnung.xml").Replace(
            "<ram:LineTotalAmount>100.00</ram:LineTotalAmount>\n        <ram:TaxBasisTotalAmount>",
            "<ram:LineTotalAmount>90.00</ram:LineTotalAmount>\n        <ram:TaxBasisTotalAmount>");
        var r = Checker.Check(Datei("rechnung.xml", xml));

        Assert.Equal(CheckStatus.Ungueltig, r.Status);
        Assert.Contains(r.Fehler, f => f.Contains("(BR-CO-10)"));
        var feld = Assert.Single(r.Felder, f => f.Bt == "BT-106");
        Assert.Equal("Fehler", feld.Ergebnis);
        Assert.Contains("BR-CO-10", feld.Hinweis);
    }

    [Fact]
    public void UblRechnungUndGutschrift()
    {
        var rechnung = Checker.Check(Datei("ubl.xml", Text("ubl-invoice.xml")));
        Assert.Equal(CheckStatus.Gueltig, rechnung.Status);
        Assert.True(rechnung.SchemaGeprueft && rechnung.RegelnGeprueft);
        Assert.Equal("UBL", rechnung.Daten!.Syntax);
        Assert.Equal("Muster GmbH", rechnung.Daten.Verkaeufer.Name);
        Assert.Equal(357m, rechnung.Daten.Zahlbetrag);
        Assert.Null(rechnung.Kleinbetragshinweis);
        Assert.Contains(rechnung.Felder, f => f.Bt == "BT-129" && f.Wert == "3");

        // Eine Gutschrift braucht weder Fälligkeit noch Zahlungsbedingungen (BR-CO-25).
        var gutschrift = Checker.Check(Datei("gs.xml", Text("ubl-creditnote.xml")));
        Assert.Equal(CheckStatus.Gueltig, gutschrift.Status);
        Assert.True(gutschrift.Daten!.IstUblGutschrift);
        Assert.Equal("381", gutschrift.Daten.Typ);
        Assert.Single(gutschrift.Daten.Positionen);
    }

    [Fact]
    public void PdfMitEingebetteterRechnung()
    {
        var pdf = Datei("leer.pdf", Pdf());
        var xml = Datei("factur-x.xml", Text("cii-xrechnung.xml"));
        DocumentOperation.LoadFile(pdf)
            .AddAttachment(new DocumentOperation.DocumentAttachment { FilePath = xml, MimeType = "text/xml" })
            .Save(pdf + ".zugferd.pdf");

        var r = Checker.Check(pdf + ".zugferd.pdf");

        Assert.Equal(InputKind.Pdf, r.Art);
        Assert.Equal(CheckStatus.Gueltig, r.Status);
        Assert.Equal("RE-2026-001", r.Daten!.Nummer);
    }

    [Theory]
    [InlineData("leer.pdf", "keine eingebettete E-Rechnung")]
    [InlineData("kaputt.pdf", "beschädigt")]
    [InlineData("fremd.xml", "weder CII")]
    [InlineData("text.xml", "kein wohlgeformtes XML")]
    public void KeineERechnungNenntDenGrund(string name, string grund)
    {
        var inhalt = name switch
        {
            "leer.pdf" => Pdf(),
            "kaputt.pdf" => "%PDF-1.7\nkein PDF"u8.ToArray(),
            "fremd.xml" => "<Bestellung><Nummer>1</Nummer></Bestellung>"u8.ToArray(),
            _ => "Rechnung 1"u8.ToArray()
        };
        var r = Checker.Check(Datei(name, inhalt));

        Assert.Equal(CheckStatus.KeinZugferd, r.Status);
        Assert.Contains(grund, r.Fehler[0]);
        Assert.Null(r.Daten);
    }

    private static byte[] Pdf()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        return Document.Create(c => c.Page(p => p.Content().Text("Rechnung"))).GeneratePdf();
    }
}
