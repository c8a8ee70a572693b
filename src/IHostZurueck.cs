namespace Wellavik.UI.Hosts;

/// <summary>
/// Ein Host mit Zurueck-Taste bekommt hier gemeldet, dass ein Zurueck nicht
/// behandelt wurde.
/// </summary>
public interface IHostZurueck
{
    /// <summary>
    /// Called when no handler took the back action, so the host may apply its own default.
    /// </summary>
    void ZurueckUnbehandelt();
}
