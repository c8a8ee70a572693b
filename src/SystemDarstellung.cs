using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Hosts;

/// <summary>
/// Beschreibt die systemseitige Darstellung, soweit sie fuer ein Fenster von Bedeutung
/// ist: der Akzent, das helle oder dunkle Erscheinungsbild, der hohe Kontrast und die
/// Systemschrift.
/// </summary>
/// <param name="Akzent">Die Akzentfarbe.</param>
/// <param name="Dunkel">Ob das dunkle Erscheinungsbild gilt.</param>
/// <param name="HoherKontrast">Ob der hohe Kontrast gilt.</param>
/// <param name="Systemschrift">Der Name der Systemschrift.</param>
/// <param name="Kontrastfarben">Die Farben des hohen Kontrastes, sofern vorhanden.</param>
/// <param name="BewegungReduziert">Der Wunsch nach reduzierter Bewegung.</param>
public sealed record SystemDarstellung(
    Color Akzent,
    bool Dunkel,
    bool HoherKontrast,
    string Systemschrift,
    Systemfarben? Kontrastfarben = null,
    bool BewegungReduziert = false);
