using System.Runtime.CompilerServices;

// Die Tests teilen %APPDATA% (Regelordner, Einstellungen): nacheinander ausführen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ERechnungsPruefer.Tests;

internal static class Testumgebung
{
    /// <summary>Ein eigenes %APPDATA% (HOME, XDG_CONFIG_HOME) für den ganzen Lauf, damit nichts außerhalb berührt wird.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Directory.CreateTempSubdirectory("erp-test-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        // GetFolderPath gibt "" zurück, solange der Ordner fehlt.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
    }

    public static string Text(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", name));

    /// <summary>Schreibt den Inhalt in eine Datei eines neuen Temp-Ordners und gibt ihren Pfad zurück.</summary>
    public static string Datei(string name, string inhalt) => Datei(name, System.Text.Encoding.UTF8.GetBytes(inhalt));

    public static string Datei(string name, byte[] inhalt)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("erp-").FullName, name);
        File.WriteAllBytes(path, inhalt);
        return path;
    }
}
