namespace Wellavik.UI.Hosts;

/// <summary>
/// Wie knapp der Speicher ist, wenn der Host es meldet.
/// </summary>
public enum Speicherdruck : byte
{
    /// <summary>
    /// Implicit values 0 and 1; the order runs from milder to more severe.
    /// </summary>
    Maessig,
    Kritisch,
}
