using System.Windows;

namespace ERechnungsPruefer;

/// <summary>Der Start: öffnet MainWindow, das eine auf der Befehlszeile genannte Datei selbst liest.</summary>
public partial class App : Application
{
}
