namespace Wellavik.UI.Hosts.Barriere;

/// <summary>
/// Die Eigenschaften eines Knotens, die sich geaendert haben koennen.
/// </summary>
[Flags]
public enum BarriereEigenschaft : ushort
{
    /// <summary>
    /// Each member is its own bit, so several changes combine into one value; Keine means nothing
    /// changed.
    /// </summary>
    Keine = 0,
    Rolle = 1,
    Name = 2,
    Hilfetext = 4,
    Zustand = 8,
    Wert = 16,
    Umschalten = 32,
    Klappen = 64,
    Bereich = 128,
    Bildlauf = 256,
    Text = 512,
    Rechteck = 1024,
    Satz = 2048,
    Auswahl = 4096,
}
