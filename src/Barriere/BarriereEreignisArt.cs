namespace Wellavik.UI.Hosts.Barriere;

/// <summary>
/// Die Art eines Ereignisses im Barrierebaum.
/// </summary>
public enum BarriereEreignisArt : byte
{
    /// <summary>
    /// Explicit byte values; keep them stable when adding kinds.
    /// </summary>
    Neuaufbau = 0,
    KinderGeaendert = 1,
    Entfernt = 2,
    EigenschaftGeaendert = 3,
    FokusGeaendert = 4,
    LiveGeaendert = 5,
    Meldung = 6,
}
