namespace Wellavik.UI.Hosts;

/// <summary>
/// Ein Host, der Ablagen annimmt, bekommt hier das Ziel gesetzt, an das er sie
/// weitergibt.
/// </summary>
public interface IHostAblage
{
    /// <summary>
    /// A host taking drops forwards them to this input manager.
    /// </summary>
    void SetzeAblageziel(Wellavik.UI.Eingabe.EingabeVerwaltung ziel);
}
