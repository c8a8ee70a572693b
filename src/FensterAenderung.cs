using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts;

/// <summary>Meldung einer Fensteränderung mit Größe und Skalierung.</summary>
public readonly record struct FensterAenderung(FensterAenderungsArt Art, Size Groesse, double Skalierung);
