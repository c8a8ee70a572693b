namespace Wellavik.UI.Hosts.Plattform;

/// <summary>
/// Ein Schritt der Bildschirmtastatur.
/// </summary>
public enum Tastaturschritt : byte
{
    /// <summary>
    /// Nichts is 0, so the default value means no keyboard step.
    /// </summary>
    Nichts = 0,
    Zeigen = 1,
    NeuLaden = 2,
    Verbergen = 3,
}
