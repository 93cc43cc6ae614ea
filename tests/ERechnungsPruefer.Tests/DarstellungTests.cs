using System.Xml.Linq;
using static ERechnungsPruefer.Tests.Testumgebung;

namespace ERechnungsPruefer.Tests;

public class DarstellungTests
{
    [Fact]
    public void PdfUndPngAusDerRechnung()
    {
        var data = CiiParser.Parse(XDocument.Parse(Text("cii-xrechnung.xml")));

        var pdf = InvoicePreview.ToPdf(data);
        var seiten = InvoicePreview.ToImages(data, 40);

        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], Assert.Single(seiten)[..4]);
    }
}
