namespace ERechnungsPruefer;

/// <summary>
/// Ein Feld der Regelübersicht: Gruppe, Name, Wert, Ergebnis.
/// </summary>
public sealed record BtFeld(string Abschnitt, string Bereich, string Bt, string Name,
    string Wert, string Ergebnis, string Hinweis = "", int Zeile = 0);
