namespace Wellavik.UI.Hosts;

/// <summary>
/// Die Phase, in der sich eine Anwendung gerade befindet.
/// </summary>
public enum Lebensphase : byte
{
    /// <summary>
    /// Explicit byte values, from creation to end.
    /// </summary>
    Erstellt = 0,
    Vordergrund = 1,
    Inaktiv = 2,
    Hintergrund = 3,
    Beendet = 4,
}
