using System.IO;
using System.Text.Json;

namespace ERechnungsPruefer;

/// <summary>Ein Sortierziel: angezeigter Name und Ordner.</summary>
public sealed class TargetFolder
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
}

/// <summary>Die Einstellungen, als JSON unter %APPDATA%\ERechnungsPruefer\ gespeichert.</summary>
public sealed class AppSettings
{
    /// <summary>Verschieben statt kopieren.</summary>
    public bool Verschieben { get; set; }
    /// <summary>Immer mindestens zwei Ziele.</summary>
    public List<TargetFolder> Ziele { get; set; } = [new(), new()];
    public bool RegelnBeimStartPruefen { get; set; } = true;
    public DateTime LetztePruefungRegeln { get; set; }
    public string LetzterOrdner { get; set; } = "";

    private static string Datei => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ERechnungsPruefer", "einstellungen.json");

    /// <summary>Die gespeicherten Einstellungen; fehlt die Datei oder ist sie unlesbar, die Vorgaben.</summary>
    public static AppSettings Load()
    {
        try
        {
            var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Datei)) ?? new();
            s.Ziele ??= [];
            while (s.Ziele.Count < 2) s.Ziele.Add(new());
            return s;
        }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Datei)!);
        File.WriteAllText(Datei, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
