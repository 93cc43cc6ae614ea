/*
 * Immutable records holding display data: sections split into blocks of fields, each block with an
 * optional subtitle, plus preformatted line rows, findings with a brush, and label-value pairs.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace ERechnungsPruefer;

public sealed record FeldBlock(string Untertitel, List<BtFeld> Zeilen)
{
    /// <summary>
    /// An empty subtitle means the block has none; Untertitel must not be null.
    /// </summary>
    public bool HatUntertitel => Untertitel.Length > 0;
}

public sealed record FeldAbschnitt(string Titel, List<FeldBlock> Bloecke);

public sealed record LineRow(
    string Pos, string Text,
    string MengeText, string PreisText, string RabattText,
    string NettopreisText, string SteuerText, string NettoText,
    string Details)
{
    /// <summary>
    /// Details count as present only when the string is non-empty; Details must not be null.
    /// </summary>
    public bool HatDetails => Details.Length > 0;
}

public sealed record FindingRow(string Kind, string Text, Brush Brush);

public sealed record FieldRow(string Label, string Value);
