namespace Wellavik.UI.Hosts.Barriere;

/// <summary>
/// Eine Aktion, die ueber die Barrierefreiheit an einem Knoten ausgeloest wird.
/// </summary>
public enum BarriereAktion : byte
{
    /// <summary>
    /// The values are fixed and byte-sized, so renumbering changes what a stored or passed action
    /// means.
    /// </summary>
    Ausloesen = 0,
    Umschalten = 1,
    Aufklappen = 2,
    Zuklappen = 3,
    Waehlen = 4,
    ZurAuswahl = 5,
    AusAuswahl = 6,
    WertSetzen = 7,
    BereichSetzen = 8,
    Erhoehen = 9,
    Verringern = 10,
    Blaettern = 11,
    BildlaufSetzen = 12,
    InSichtRollen = 13,
    Fokussieren = 14,
    TextWaehlen = 15,
    Verschieben = 16,
}
