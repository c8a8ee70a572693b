namespace Wellavik.UI.Hosts.Barriere;

/// <summary>
/// Nimmt die Ereignisse zu einem Stand des Barrierebaums entgegen.
/// </summary>
public delegate void BarriereEreignisse(BarriereStand stand, ReadOnlySpan<BarriereEreignis> ereignisse);
