using Wellavik.UI.Controls;
using Wellavik.UI.Media;

namespace Wellavik.UI.Dienste;

/// <summary>Die Pipette des Systems: eine Farbe irgendwo vom Bildschirm.</summary>
public interface IPipette {
    bool KannWaehlen { get; }

    /// <summary>Läßt eine Farbe wählen; abgebrochen gibt <see langword="null"/>.</summary>
    Task<Color?> WaehleAsync(CancellationToken abbruch = default);
}

/// <summary>Die Menüleiste des Systems, in die ein Fenster sein Menü stellen kann.</summary>
public interface IMenueleiste {
    /// <summary>Ob das System eine eigene Menüleiste hat.</summary>
    bool HatSystemleiste { get; }

    /// <summary>Stellt das Menü in die Leiste; <see langword="null"/> leert sie.</summary>
    void SetzeMenue(Menu? menue);
}
