namespace Wellavik.UI.Hosts.Barriere;

/// <summary>
/// Der Bereichszustand eines Knotens: Wert, Grenzen und Schrittweiten.
/// </summary>
public readonly record struct BarriereBereich(
    double Wert, double Minimum, double Maximum, double KleinerSchritt, double GrosserSchritt, bool NurLesen);
