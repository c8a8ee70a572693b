using System.ComponentModel;
using Wellavik.UI.Controls;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts;

/// <summary>
/// Die Verbindung eines Fensters mit seiner Oberfläche, wie die Anwendung sie steuert.
/// </summary>
public interface IFensterVerbindung
{
    event Action<Size>? GroesseGeaendert;
    event Action<WindowState>? ZustandGeaendert;
    event Action<bool>? AktivGeaendert;
    event Action<Point>? LageGeaendert;
    event Action<CancelEventArgs>? SchliessenAngefragt;
    event Action? Geschlossen;

    /// <summary>Die Lage, wenn der Host sie kennt.</summary>
    Point? Lage { get; }

    bool HatSystemmenue { get; }

    void SetzeLage(Point lage);
    void SetzeTitel(string titel);
    void SetzeGroesse(Size groesse);
    void SetzeZustand(WindowState zustand);
    void SetzeBesitzer(IFensterVerbindung? besitzer);
    void Sperre(bool gesperrt);
    void Zeige();
    void Aktiviere();
    void Schliesse();
}
