using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace ERechnungsPruefer;

/// <summary>Eine veröffentlichte Fassung der Prüfregeln: Tag, Name, Adresse und Größe (Bytes) des ZIP-Archivs.</summary>
public sealed record RegelRelease(string Tag, string Anzeige, string Url, long Groesse);

/// <summary>Neue Prüfregeln aus der KoSIT-Konfiguration des XRechnung-Validators suchen, prüfen und einspielen.</summary>
public static class RegelAktualisierung
{
    private const string GitHub = "https://api.github.com/repos/itplr-kosit/validator-configuration-xrechnung/releases/latest";

    /// <summary>Die Regeldateien, die Schematron.Run verwendet.</summary>
    internal static readonly string[] Dateien =
        ["EN16931-CII-validation.xsl", "EN16931-UBL-validation.xsl", "XRechnung-CII-validation.xsl", "XRechnung-UBL-validation.xsl"];

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var http = new HttpClient();
        // Die GitHub-API verlangt einen User-Agent.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ERechnungsPruefer");
        return http;
    }

    /// <summary>Die Adresse von "releases/latest"; die Umgebungsvariable ERECHNUNGSPRUEFER_REGELQUELLE nennt eine andere.</summary>
    private static string Quelle =>
        Environment.GetEnvironmentVariable("ERECHNUNGSPRUEFER_REGELQUELLE") is { Length: > 0 } q ? q : GitHub;

    /// <summary>Die neueste Veröffentlichung mit ihrem ZIP-Archiv.</summary>
    public static async Task<RegelRelease> NeuesteAsync(CancellationToken ct = default)
    {
        using var json = JsonDocument.Parse(await Http.GetStringAsync(Quelle, ct));
        var root = json.RootElement;
        var tag = root.GetProperty("tag_name").GetString() ?? "";
        var zip = root.GetProperty("assets").EnumerateArray()
            .Where(a => a.GetProperty("name").GetString()?.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) == true)
            .Select(a => (JsonElement?)a).FirstOrDefault()
            ?? throw new InvalidDataException("Die Veröffentlichung " + tag + " enthält kein ZIP-Archiv.");
        return new RegelRelease(tag, root.GetProperty("name").GetString() ?? tag,
            zip.GetProperty("browser_download_url").GetString() ?? "", zip.GetProperty("size").GetInt64());
    }

    /// <summary>Lädt das Archiv, prüft die vier Regeldateien und spielt sie erst ein, wenn alle sich übersetzen lassen.</summary>
    public static async Task InstallierenAsync(RegelRelease release)
    {
        using var zip = new ZipArchive(new MemoryStream(await Http.GetByteArrayAsync(release.Url)));
        var inhalt = new Dictionary<string, byte[]>();
        foreach (var name in Dateien)
        {
            // Die Datei wird im ganzen Archiv gesucht, gleich in welchem Unterordner.
            var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("Im Archiv fehlt die Regeldatei " + name + ".");
            using var s = entry.Open();
            var ms = new MemoryStream();
            s.CopyTo(ms);
            var bytes = ms.ToArray();
            try { Schematron.Probe(new MemoryStream(bytes)); }
            catch (Exception ex) { throw new InvalidDataException("Die Regeldatei " + name + " lässt sich nicht übersetzen: " + ex.Message, ex); }
            inhalt[name] = bytes;
        }

        var ordner = RegelQuelle.SchreibOrdner;
        Directory.CreateDirectory(ordner);
        foreach (var (name, bytes) in inhalt) File.WriteAllBytes(Path.Combine(ordner, name), bytes);
        // version.txt zuletzt: erst sie macht den Ordner zum aktiven.
        File.WriteAllText(Path.Combine(ordner, "version.txt"), $"Tag={release.Tag}\nAnzeige={release.Anzeige}\n");
        Schematron.Neuladen();
    }

    /// <summary>Entfernt die nachgeladenen Regeln aus beiden Regelordnern; danach gilt die eingebaute Fassung.</summary>
    public static void AufEingebauteZuruecksetzen()
    {
        foreach (var ordner in new[] { RegelQuelle.OrdnerNebenExe, RegelQuelle.OrdnerAppData }.Where(Directory.Exists))
            foreach (var name in Dateien.Append("version.txt"))
                File.Delete(Path.Combine(ordner, name));
        Schematron.Neuladen();
    }
}
