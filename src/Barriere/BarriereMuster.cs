/*
 * Bit flags for the patterns a node supports; each nonzero member is one bit, so several combine
 * with bitwise OR.
 */
namespace Wellavik.UI.Hosts.Barriere;

/// <summary>
/// Die Muster, die ein Knoten unterstuetzt.
/// </summary>
[Flags]
public enum BarriereMuster : ushort
{
    /// <summary>
    /// Zero means no pattern is supported.
    /// </summary>
    Keine = 0,
    Ausloesen = 1,
    Umschalten = 2,
    Klappen = 4,
    Auswahl = 8,
    Auswaehlbar = 16,
    Wert = 32,
    Bereich = 64,
    Text = 128,
    Bildlauf = 256,
    Gitter = 512,
    Gitterzelle = 1024,
    InSicht = 2048,
    Tabelle = 4096,
    Tabellenelement = 8192,
    Verschieben = 16384,
}
