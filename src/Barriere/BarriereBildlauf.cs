namespace Wellavik.UI.Hosts.Barriere;

/// <summary>
/// Der Bildlaufzustand eines Knotens: Stellung, sichtbarer Anteil und ob in jeder Richtung gerollt werden kann.
/// </summary>
public readonly record struct BarriereBildlauf(
    double Waagrecht, double Senkrecht, double SichtWaagrecht, double SichtSenkrecht,
    bool RolltWaagrecht, bool RolltSenkrecht);
