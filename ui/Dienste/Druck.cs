using Wellavik.UI.Media;

namespace Wellavik.UI.Dienste;

/// <summary>Die Seiteneinrichtung eines Drucks.</summary>
public sealed class Druckeinrichtung {
    /// <summary>Die Seitengröße in Layouteinheiten (1/96 Zoll); vorgegeben ist A4.</summary>
    public Size Seite { get; set; } = new(793.7, 1122.5);

    /// <summary>Die Seitengröße in Punkten (1/72 Zoll).</summary>
    public Size SeiteInPunkten => new(Seite.Width * 72 / 96, Seite.Height * 72 / 96);
}

/// <summary>Ein Druck: Titel, Einrichtung und die Seiten, die erst beim Drucken gebaut werden.</summary>
public sealed class Druckauftrag {
    private readonly Func<int, UIElement> _baueSeite;

    /// <summary>Legt den Auftrag an; <paramref name="baueSeite"/> baut die Seite zum Index.</summary>
    public Druckauftrag(string titel, int seitenzahl, Func<int, UIElement> baueSeite) {
        ArgumentNullException.ThrowIfNull(baueSeite);
        Titel = titel ?? "";
        Seitenzahl = seitenzahl;
        _baueSeite = baueSeite;
    }

    public string Titel { get; }

    public Druckeinrichtung Einrichtung { get; } = new();

    public int Seitenzahl { get; }

    /// <summary>Baut die Seite <paramref name="index"/> (0 bis <see cref="Seitenzahl"/> − 1) neu.</summary>
    public UIElement BaueSeite(int index) => _baueSeite(index);
}

/// <summary>Ein Dienst, der Aufträge an einen Drucker gibt.</summary>
public interface IDruckdienst {
    bool KannDrucken { get; }

    /// <summary>Druckt den Auftrag; <see langword="false"/>, wenn er nicht angenommen wurde.</summary>
    Task<bool> DruckeAsync(Druckauftrag auftrag, CancellationToken abbruch = default);
}
