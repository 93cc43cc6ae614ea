/*
 * Tests filing a source file into target folders through FileTransfer.Run, and the save and load
 * cycle of AppSettings. Each test gets new temporary folders _a and _b and a source Rechnung.xml
 * containing "neu", created in the constructor. Each test then checks the per-target results, the
 * returned deleted flag and the files on disk.
 */
namespace ERechnungsPruefer.Tests;

/// <summary>Die Ablage in Zielordner (FileTransfer) und die Einstellungen (AppSettings).</summary>
public class AblageTests
{
    private readonly string _quelle;
    private readonly string _a = Directory.CreateTempSubdirectory("ziel-a-").FullName;
    private readonly string _b = Directory.CreateTempSubdirectory("ziel-b-").FullName;

    public AblageTests() => _quelle = Testumgebung.Datei("Rechnung.xml", "neu");

    /// <summary>
    /// Passed as the conflict callback where no conflict may arise; if it is ever called, the test
    /// fails.
    /// </summary>
    private static ConflictChoice Nie(string _) => throw new InvalidOperationException("kein Namenskonflikt erwartet");

    [Fact]
    public void KopierenInZweiOrdner()
    {
        var (ergebnisse, geloescht) = FileTransfer.Run(_quelle, [_a, _b], false, Nie);
        Assert.All(ergebnisse, e => Assert.True(e.Ok));
        Assert.False(geloescht);
        Assert.True(File.Exists(_quelle) && File.Exists(Path.Combine(_a, "Rechnung.xml")) && File.Exists(Path.Combine(_b, "Rechnung.xml")));
    }

    [Fact]
    public void VerschiebenInEinenOrdner()
    {
        var (ergebnisse, geloescht) = FileTransfer.Run(_quelle, [_a], true, Nie);
        Assert.True(Assert.Single(ergebnisse).Ok);
        Assert.True(geloescht);
        Assert.False(File.Exists(_quelle));
        Assert.Equal("neu", File.ReadAllText(Path.Combine(_a, "Rechnung.xml")));
    }

    [Fact]
    public void VerschiebenBehaeltDieQuelleWennEinZielFehlt()
    {
        // The second target does not exist, so the move must not delete the source even though the
        // first target succeeded.
        var (ergebnisse, geloescht) = FileTransfer.Run(_quelle, [_a, Path.Combine(_b, "fehlt")], true, Nie);
        Assert.False(geloescht);
        Assert.True(File.Exists(_quelle));
        Assert.Equal("Der Ordner existiert nicht.", ergebnisse[1].Message);

        // Ein übersprungenes Ziel behält sie ebenso.
        File.WriteAllText(Path.Combine(_b, "Rechnung.xml"), "alt");
        // _a already holds a copy from the first run, but the callback answers Skip for every
        // conflict; a skipped target also keeps the source.
        var (_, geloescht2) = FileTransfer.Run(_quelle, [_a, _b], true, _ => ConflictChoice.Skip);
        Assert.False(geloescht2);
        Assert.True(File.Exists(_quelle));
    }

    [Fact]
    public void NamenskonfliktNeuerNameUeberspringenUeberschreiben()
    {
        var ziel = Path.Combine(_a, "Rechnung.xml");
        File.WriteAllText(ziel, "alt");

        // The three runs share one target in order. Rename leaves the old file untouched and
        // reports the new name. Skip reports not Ok. Overwrite finally replaces "alt" with "neu".
        var (umbenannt, _) = FileTransfer.Run(_quelle, [_a], false, _ => ConflictChoice.Rename);
        Assert.Equal("Rechnung (2).xml", umbenannt[0].Message);
        Assert.Equal("alt", File.ReadAllText(ziel));

        var (uebersprungen, _) = FileTransfer.Run(_quelle, [_a], false, _ => ConflictChoice.Skip);
        Assert.False(uebersprungen[0].Ok);
        Assert.Equal("alt", File.ReadAllText(ziel));

        FileTransfer.Run(_quelle, [_a], false, _ => ConflictChoice.Overwrite);
        Assert.Equal("neu", File.ReadAllText(ziel));
    }

    [Fact]
    public void QuelleLiegtSchonImZielordner()
    {
        // Moving into the source's own folder must report this and must not delete the file.
        var (ergebnisse, geloescht) = FileTransfer.Run(_quelle, [Path.GetDirectoryName(_quelle)!], true, Nie);
        Assert.Equal("Die Datei liegt bereits in diesem Ordner.", Assert.Single(ergebnisse).Message);
        Assert.False(geloescht);
        Assert.True(File.Exists(_quelle));
    }

    [Fact]
    public void EinstellungenSpeichernLadenUndVorgaben()
    {
        // Load and Save act on the settings file under the user's ApplicationData folder, so this
        // test writes there.
        var s = AppSettings.Load();
        s.Verschieben = true;
        s.Ziele[1].Name = "Buchhaltung";
        s.Ziele[1].Path = _b;
        s.RegelnBeimStartPruefen = false;
        s.Save();

        var geladen = AppSettings.Load();
        Assert.True(geladen.Verschieben);
        Assert.False(geladen.RegelnBeimStartPruefen);
        Assert.Equal(("Buchhaltung", _b), (geladen.Ziele[1].Name, geladen.Ziele[1].Path));

        // Single requires exactly one JSON file in that folder. Corrupting it makes Load fall back
        // to the defaults: two targets, rules checked at start, and copying rather than moving.
        var datei = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ERechnungsPruefer"), "*.json").Single();
        File.WriteAllText(datei, "{ kaputt");
        var vorgaben = AppSettings.Load();
        Assert.Equal(2, vorgaben.Ziele.Count);
        Assert.True(vorgaben.RegelnBeimStartPruefen);
        Assert.False(vorgaben.Verschieben);
    }
}
