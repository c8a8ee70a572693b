using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Barriere;

/// <summary>
/// Der Textzustand eines Knotens: Länge, Auswahl, Schreibmarke und deren Rechteck.
/// </summary>
public readonly record struct BarriereText(int Laenge, int AuswahlAnfang, int AuswahlLaenge, int Caret,
    Rect CaretRechteck);
