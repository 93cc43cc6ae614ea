/*
 * Checks one e-invoice file from start to finish. Check reads the bytes and, for a PDF, takes the
 * embedded XML attachment. It then loads the XML with DTDs prohibited and accepts only CII or UBL
 * Invoice/CreditNote roots. The data is parsed and run through CiiRules, then through XML Schema
 * validation when a matching embedded schema exists, then through the Schematron XSLT rule sets
 * for EN 16931 profiles, and finally a field list is built. RegelQuelle chooses where rule files
 * come from: the folder next to the EXE, then %APPDATA%, then resources embedded in the assembly.
 * The choice depends only on whether version.txt is present. Compiled XSLTs and schema sets are
 * cached per file name, and every Saxon call runs under one shared lock.
 */
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace ERechnungsPruefer;

/// <summary>Regelsätze und Schema-Prüfung (Schritt 4 des Prüfablaufs).</summary>
public static class RegelQuelle
{
    /// <summary>
    /// Fallback source for rule files, which are embedded under resource names prefixed with
    /// "regel:".
    /// </summary>
    private static readonly System.Reflection.Assembly Asm = typeof(RegelQuelle).Assembly;

    /// <summary>Regelordner neben der EXE.</summary>
    public static string OrdnerNebenExe => Path.Combine(
        Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, "regeln");

    /// <summary>Regelordner unter %APPDATA%, für PCs ohne schreibbaren Programmordner.</summary>
    public static string OrdnerAppData => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ERechnungsPruefer", "regeln");

    /// <summary>Geladen wird der Ordner neben der EXE, sofern dort <c>version.txt</c> liegt; sonst der Ordner
    /// in <c>%APPDATA%</c>; fehlt auch dort <c>version.txt</c>, gilt die Fassung innerhalb der EXE.</summary>
    public static string? AktiverOrdner
    {
        get
        {
            // Only the presence of version.txt decides which folder is active. The EXE folder wins
            // even when %APPDATA% also has one. A null result means the embedded rules apply.
            if (File.Exists(Path.Combine(OrdnerNebenExe, "version.txt"))) return OrdnerNebenExe;
            if (File.Exists(Path.Combine(OrdnerAppData, "version.txt"))) return OrdnerAppData;
            return null;
        }
    }

    /// <summary>Schreibziel der Aktualisierung: bevorzugt der Ordner neben der EXE, sonst %APPDATA%.</summary>
    public static string SchreibOrdner => Directory.Exists(OrdnerNebenExe) ? OrdnerNebenExe : OrdnerAppData;

    /// <summary>Datei aus dem aktiven Ordner, alternativ aus der eingebetteten Fassung.</summary>
    public static Stream Oeffnen(string name)
    {
        // The fallback works per file. If the active folder lacks the requested file, the embedded
        // copy of that file is returned instead, so one run can mix folder and embedded files.
        if (AktiverOrdner is { } ordner && File.Exists(Path.Combine(ordner, name)))
            return File.OpenRead(Path.Combine(ordner, name));
        return Asm.GetManifestResourceStream("regel:" + name)
               ?? throw new FileNotFoundException("Regeldatei fehlt: " + name);
    }

    /// <summary>Versionsangaben (Tag, Anzeige) der aktiven Regelfassung.</summary>
    public static (string Tag, string Anzeige, bool Installiert) Version()
    {
        // Read through Oeffnen, so version.txt follows the same folder-then-embedded fallback as
        // the rule files.
        using var s = Oeffnen("version.txt");
        using var reader = new StreamReader(s, Encoding.UTF8);
        string tag = "", anzeige = "";
        string? zeile;
        // Prefix matching is ordinal and case-sensitive. A later matching line overwrites an
        // earlier one, other lines are ignored, and missing keys stay empty. For example,
        // "Anzeige= 3.0 " yields "3.0".
        while ((zeile = reader.ReadLine()) != null)
        {
            if (zeile.StartsWith("Tag=", StringComparison.Ordinal)) tag = zeile[4..].Trim();
            else if (zeile.StartsWith("Anzeige=", StringComparison.Ordinal)) anzeige = zeile[8..].Trim();
        }
        // Installiert is true when some folder with version.txt exists. It is checked again on the
        // file system and is not derived from the stream opened above.
        return (tag, anzeige, AktiverOrdner != null);
    }
}

/// <summary>Schematron-Regeln der EN 16931 und der XRechnung-Regelebene, jeweils für UBL und CII;
/// geladen über <see cref="RegelQuelle"/>.</summary>
public static class Schematron
{
    /// <summary>
    /// Serializes all use of the shared Saxon processor and the compiled cache: running transforms,
    /// clearing the cache and probe compiles.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Saxon.Api.Processor Proc = new Saxon.Api.Processor(false);
    // Übersetzte Regelsätze merken
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Saxon.Api.XsltExecutable> Compiled = new();
    /// <summary>
    /// SVRL namespace used to pick the failed-assert, successful-report and text elements out of
    /// each report.
    /// </summary>
    private static readonly XNamespace Svrl = "http://purl.oclc.org/dsdl/svrl";

    /// <summary>Greift bei EN-16931-Profilen (nicht bei als „Conformant" gekennzeichneten).</summary>
    public static bool Applies(InvoiceData d) =>
        d.ProfilId.Contains("urn:cen.eu:en16931:2017", StringComparison.OrdinalIgnoreCase)
        && !d.ProfilId.Contains("#conformant#", StringComparison.OrdinalIgnoreCase);

    public static List<RegelMeldung> Run(byte[] xml, InvoiceData d)
    {
        // Der Regelsatz muss zur Syntax und zum Profil passen: geprüft die EN16931- plus bei XRechnung 3.x
        // die passende XRechnung-Regelebene. Ältere XRechnung-Fassungen werden nur nach EN 16931 geprüft -
        // deshalb liefert der Lauf dann einen Hinweis (unten).
        bool ubl = d.Syntax == "UBL";
        var files = new List<string> { ubl ? "EN16931-UBL-validation.xsl" : "EN16931-CII-validation.xsl" };
        bool altXRechnung = false;
        // The "xrechnung_3." test must come before the generic "xrechnung" test. For example, with
        // UBL, "…xrechnung_3.0" runs the EN16931 and XRechnung UBL sheets, while "…xrechnung_2.3"
        // runs only EN16931 and adds the hint.
        if (d.ProfilId.Contains("xrechnung_3.", StringComparison.OrdinalIgnoreCase))
            files.Add(ubl ? "XRechnung-UBL-validation.xsl" : "XRechnung-CII-validation.xsl");
        else if (d.ProfilId.Contains("xrechnung", StringComparison.OrdinalIgnoreCase))
            altXRechnung = true;

        // SVRL-Bericht je Datei einzeln herauslesen (eine zusammengefügte Datei wäre kein gültiges XML)
        lock (Gate)
        {
            var builder = Proc.NewDocumentBuilder();
            // Without line numbering, the nodes found by LineOf would carry no usable LineNumber.
            builder.LineNumbering = true; // Zeilennummern für LineOf
            builder.BaseUri = new Uri("file:///rechnung.xml"); // ein Stream hat keine eigene Adresse
            var doc = builder.Build(new MemoryStream(xml));
            var xp = Proc.NewXPathCompiler();
            var raw = new List<RegelMeldung>();
            // Report yields lazily, so every transformation runs inside the lock.
            foreach (var e in Report(files, doc))
            {
                // A missing flag counts as "error". Lowercasing lets Checker compare against
                // "fatal", "error" and "warning" exactly.
                string flag = ((string?)e.Attribute("flag") ?? "error").ToLowerInvariant();
                string text = (e.Element(Svrl + "text")?.Value ?? "").Trim();
                raw.Add(new RegelMeldung((string?)e.Attribute("id") ?? "", flag, text,
                    LineOf(xp, doc, (string?)e.Attribute("location"))));
            }

            // gleiche Regel, gleicher Text und gleiche Zeile nur einmal melden
            var meldungen = raw.DistinctBy(m => (m.Id, m.Text, m.Zeile)).ToList();
            if (altXRechnung)
                meldungen.Add(new RegelMeldung("", "information",
                    "Hinweis: Das Dokument nennt eine ältere XRechnung-Version. Geprüft wurde nach den Regeln der EN 16931; " +
                    "die XRechnung-Regeln der Anwendung gelten für Version 3.x.", 0));
            return meldungen;
        }
    }

    /// <summary>
    /// Runs each sheet in list order, using the document as both the global context item and the
    /// initial match selection. Each SVRL result is serialized and reparsed into LINQ to XML.
    /// Findings from all sheets are yielded as one sequence.
    /// </summary>
    private static IEnumerable<XElement> Report(List<string> files, Saxon.Api.XdmNode doc)
    {
        foreach (var file in files)
        {
            var t = Executable(file).Load30();
            t.GlobalContextItem = doc;
            var dest = new Saxon.Api.XdmDestination();
            t.ApplyTemplates(doc, dest);
            var report = XDocument.Parse(dest.XdmNode.ToString());
            foreach (var element in report.Descendants().Where(e => e.Name == Svrl + "failed-assert" || e.Name == Svrl + "successful-report"))
                yield return element;
        }
    }

    private static Saxon.Api.XsltExecutable Executable(string file) =>
        Compiled.GetOrAdd(file, f =>
        {
            var compiler = Proc.NewXsltCompiler();
            compiler.BaseUri = new Uri("file:///regeln/" + f);
            using var s = RegelQuelle.Oeffnen(f);
            return compiler.Compile(s);
        });

    public static void Neuladen()
    {
        // Taking Gate ensures the cache is not cleared while a Run is enumerating transforms.
        lock (Gate) Compiled.Clear();
    }

    /// <summary>Übersetzt einen Regelsatz probeweise (Einspielprüfung vor dem Importieren).</summary>
    public static void Probe(Stream xsl)
    {
        lock (Gate)
        {
            // Compilation errors propagate to the caller as the test result. The compiled result
            // is neither kept nor added to the cache.
            var compiler = Proc.NewXsltCompiler();
            compiler.BaseUri = new Uri("file:///probe/regel.xsl");
            compiler.Compile(xsl);
        }
    }

    /// <summary>Zeile des Regel-Ziels: location-XPath auswerten und die XML-Zeile des ersten Knotens nehmen.</summary>
    private static int LineOf(Saxon.Api.XPathCompiler xpath, Saxon.Api.XdmNode doc, string? location)
    {
        // A blank location, an XPath evaluation error, or a first result that is not a node all
        // give 0, meaning unknown.
        if (string.IsNullOrWhiteSpace(location)) return 0;
        try
        {
            var val = xpath.Evaluate(location, doc);
            return val.Count > 0 && val[0] is Saxon.Api.XdmNode n ? n.LineNumber : 0;
        }
        catch { return 0; }
    }
}

/// <summary>XML-Schema-Prüfung mit den eingebetteten Schemas (UBL, CII je Profil). Fehlt ein passendes
/// Schemapaket, bleibt die Fehlerliste leer.</summary>
public static class SchemaValidator
{
    private static readonly System.Reflection.Assembly Asm = typeof(SchemaValidator).Assembly;
    /// <summary>
    /// Compiled schema sets keyed by the embedded resource name chosen in FindEntry.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Xml.Schema.XmlSchemaSet> Compiled = new();

    public static bool IsAvailable(string profile, XName root) => FindEntry(profile, root) != null;

    public static List<string> Validate(byte[] xml, string profile, XName root)
    {
        var errors = new List<string>();
        string? entry = FindEntry(profile, root);
        // With no matching schema, the empty list is returned and validation is skipped.
        if (entry == null) return errors;

        var schemas = Compiled.GetOrAdd(entry, e =>
        {
            var schemaSet = new System.Xml.Schema.XmlSchemaSet { XmlResolver = new EmbeddedResolver() };
            schemaSet.Add(null, "embedded:///" + e);
            schemaSet.Compile();
            return schemaSet;
        });

        var settings = new System.Xml.XmlReaderSettings
        {
            ValidationType = System.Xml.ValidationType.Schema,
            Schemas = schemas,
            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            XmlResolver = null
        };
        // At most 50 validation messages are kept. A well-formedness failure can add one more,
        // giving up to 51 entries.
        settings.ValidationEventHandler += (_, e) => { if (errors.Count < 50) errors.Add($"Zeile {e.Exception?.LineNumber}: {e.Message}"); };
        using var reader = System.Xml.XmlReader.Create(new MemoryStream(xml), settings);
        // Reading to the end drives validation. Schema problems arrive through the handler, while
        // a syntax error stops reading with an XmlException.
        try { while (reader.Read()) { } }
        catch (System.Xml.XmlException ex) { errors.Add("XML nicht wohlgeformt: " + ex.Message); }
        return errors;
    }

    private static string? FindEntry(string profile, XName root)
    {
        // UBL roots select the schema by namespace alone, whatever the profile. For CII the
        // profile string decides.
        if (root == UblParser.InvoiceNs + "Invoice") return Find("UBL-Invoice-2.1.xsd");
        if (root == UblParser.CreditNoteNs + "CreditNote") return Find("UBL-CreditNote-2.1.xsd");
        // For example, "BASIC WL" maps to "_BASICWL.xsd". "_BASIC.xsd" does not match that name.
        // An unknown profile tries "_EN16931.xsd" first and then the generic schema.
        string[] suffixes = profile switch
        {
            "MINIMUM" => ["_MINIMUM.xsd"],
            "BASIC WL" => ["_BASICWL.xsd"],
            "BASIC" => ["_BASIC.xsd"],
            "EXTENDED" => ["_EXTENDED.xsd"],
            _ => ["_EN16931.xsd", "CrossIndustryInvoice_100pD16B.xsd"]
        };
        // Select is lazy, so the search stops at the first suffix that finds a resource.
        return suffixes.Select(Find).FirstOrDefault(h => h != null);
    }

    /// <summary>
    /// Returns the first manifest resource whose name ends with the suffix, ignoring case, or null
    /// when none does.
    /// </summary>
    private static string? Find(string suffix) =>
        Asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

    /// <summary>Löst alle Schemaimporte aus den eingebetteten Ressourcen auf.</summary>
    private sealed class EmbeddedResolver : System.Xml.XmlResolver
    {
        public override object GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn)
        {
            // Directories in the URI are discarded. Only the file name is looked up as a resource
            // name.
            string name = Path.GetFileName(absoluteUri.LocalPath);
            return Asm.GetManifestResourceStream(name) ?? throw new FileNotFoundException("Schema nicht eingebettet: " + name);
        }

        public override Uri ResolveUri(Uri? baseUri, string? relativeUri) =>
            new("embedded:///" + Path.GetFileName(relativeUri ?? ""));
    }
}

/// <summary>Eine Meldung des Regellaufs: Regel, Schwere (fatal, error, warning, information), Text und XML-Zeile (0 = unbekannt).</summary>
public sealed record RegelMeldung(string Id, string Flag, string Text, int Zeile);

/// <summary>Der ganze Prüfablauf für eine Datei: PDF oder XML lesen, Regeln, Schema, Regelsätze, Felder.</summary>
public static class Checker
{
    /// <summary>Dateinamen der eingebetteten Rechnung, in dieser Reihenfolge bevorzugt.</summary>
    private static readonly string[] Anhaenge = ["factur-x.xml", "zugferd-invoice.xml", "xrechnung.xml"];

    public static CheckResult Check(string path)
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) { return Kein(InputKind.Xml, "Die Datei kann nicht gelesen werden: " + ex.Message); }

        // Detection relies only on the first four bytes being "%PDF". Files shorter than that are
        // treated as XML.
        bool pdf = bytes.Length >= 4 && Encoding.ASCII.GetString(bytes, 0, 4) == "%PDF";
        var art = pdf ? InputKind.Pdf : InputKind.Xml;
        byte[] xml = bytes;
        if (pdf)
        {
            try
            {
                using var document = UglyToad.PdfPig.PdfDocument.Open(bytes);
                var dateien = document.Advanced.TryGetEmbeddedFiles(out var files)
                    ? files.Where(f => Name(f).EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList()
                    : [];
                // Known names sort by their position in Anhaenge, and any other name gets
                // Anhaenge.Length. For example, "data.xml" and "xrechnung.xml" yield xrechnung.xml
                // (2 sorts before 3). Because OrderBy is stable, unknown names keep their original
                // order.
                var datei = dateien.OrderBy(f => Array.IndexOf(Anhaenge, Name(f).ToLowerInvariant()) is var i and >= 0 ? i : Anhaenge.Length)
                    .FirstOrDefault();
                if (datei is null)
                    return Kein(art, "Die PDF-Datei enthält keine eingebettete E-Rechnung (XML).");
                // From here on, the schema and rule checks see the attachment instead of the PDF
                // bytes.
                xml = datei.Bytes.ToArray();
            }
            catch (Exception ex)
            {
                return Kein(art, "Die PDF-Datei ist beschädigt oder kann nicht gelesen werden: " + ex.Message);
            }
        }

        XDocument doc;
        try
        {
            using var reader = System.Xml.XmlReader.Create(new MemoryStream(xml),
                new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit });
            // Line info is kept so later steps can refer to positions in the XML.
            doc = XDocument.Load(reader, LoadOptions.SetLineInfo);
        }
        catch (Exception ex)
        {
            return Kein(art, (pdf ? "Die eingebettete Datei" : "Die Datei") + " ist kein wohlgeformtes XML: " + ex.Message);
        }

        // A successfully loaded document always has a root element.
        var root = doc.Root!.Name;
        bool ubl = root == UblParser.InvoiceNs + "Invoice" || root == UblParser.CreditNoteNs + "CreditNote";
        if (!ubl && root != CiiParser.Rsm + "CrossIndustryInvoice")
            return Kein(art, "Das XML ist keine E-Rechnung: Das Wurzelelement ist weder CII (CrossIndustryInvoice) noch UBL (Invoice, CreditNote).");

        var data = ubl ? UblParser.Parse(doc) : CiiParser.Parse(doc);
        var r = new CheckResult { Art = art, Daten = data };
        // CiiRules runs for both UBL and CII data.
        CiiRules.Validate(data, r.Fehler, r.Warnungen, r.Infos);

        if (SchemaValidator.IsAvailable(data.Profil, root))
        {
            // Every schema message counts as an error. SchemaGeprueft is set only when a schema
            // was actually found.
            r.Fehler.AddRange(SchemaValidator.Validate(xml, data.Profil, root).Select(m => "Schema: " + m));
            r.SchemaGeprueft = true;
        }

        if (Schematron.Applies(data))
        {
            try
            {
                // fatal and error go to Fehler, warning goes to Warnungen, and any other flag,
                // including information, goes to Infos. A resulting text looks like "Regel: Zeile
                // 12: BR-01: …".
                foreach (var m in Schematron.Run(xml, data))
                {
                    string text = "Regel: " + (m.Zeile > 0 ? $"Zeile {m.Zeile}: " : "") + (m.Id.Length > 0 ? m.Id + ": " : "") + m.Text;
                    (m.Flag is "fatal" or "error" ? r.Fehler : m.Flag == "warning" ? r.Warnungen : r.Infos).Add(text);
                }
                r.RegelnGeprueft = true;
                r.RegelnVersion = RegelQuelle.Version().Anzeige;
            }
            catch (Exception ex)
            {
                // A failed rule run becomes a warning rather than an error, and RegelnGeprueft
                // stays false.
                r.Warnungen.Add("Die Regelprüfung (EN 16931 / XRechnung) konnte nicht ausgeführt werden: " + ex.Message);
            }
        }

        // FieldList can add errors, so the status must be computed after it.
        r.Felder = FieldList.Build(doc, ubl, r.Fehler, r.Warnungen);
        // Only errors decide validity; warnings and infos never make a file invalid.
        r.Status = r.Fehler.Count > 0 ? CheckStatus.Ungueltig : CheckStatus.Gueltig;
        // Kleinbetragsrechnung bis 250 € brutto (§ 33 UStDV)
        if (data.Brutto is > 0 and <= 250m)
            r.Kleinbetragshinweis = "Kleinbetragsrechnung (bis 250 € brutto): Es gelten die vereinfachten Pflichtangaben nach § 33 UStDV.";
        return r;
    }

    private static string Name(UglyToad.PdfPig.Content.EmbeddedFile f) =>
        f.FileSpecification is { Length: > 0 } spec ? spec : f.Name;

    private static CheckResult Kein(InputKind art, string grund)
    {
        // Early exit used for read, PDF, XML and root failures. The reason is the only error, and
        // Daten is left unset.
        var r = new CheckResult { Art = art, Status = CheckStatus.KeinZugferd };
        r.Fehler.Add(grund);
        return r;
    }
}
