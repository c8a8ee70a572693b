using System.Collections.Concurrent;
using Wellavik.UI.Media;

namespace Wellavik.UI.Themes;

/// <summary>Die Designsprache einer Plattform.</summary>
public enum Designsprache { Fluent, Aqua, Cupertino, Material, Adwaita }

/// <summary>Die Farben des hohen Kontrastes, wie das System sie meldet.</summary>
public sealed record Systemfarben(Color Fenster, Color Text, Color Hervorhebung, Color HervorhebungText, Color Verweis, Color Deaktiviert);

/// <summary>Ein Design; gleiche Eingaben ergeben über <see cref="ThemeAuswahl.Erzeuge"/> dieselbe Instanz.</summary>
public sealed class Theme {
    internal Theme(Designsprache sprache, bool dunkel, Color akzent, string schrift, bool kontrast, Systemfarben? kontrastfarben) {
        Sprache = sprache;
        Dunkel = dunkel;
        Akzent = akzent;
        Schrift = schrift;
        Kontrast = kontrast;
        Kontrastfarben = kontrastfarben;
    }

    /// <summary>Das Design ohne Vorgaben: die Sprache der Plattform, hell, ohne hohen Kontrast.</summary>
    public static Theme Vorgabe { get; } = ThemeAuswahl.Erzeuge(ThemeAuswahl.Erkenne(), false, Color.FromRgb(0, 120, 212), "Segoe UI", false, null);

    /// <summary>Die Designsprache, für die das Design angelegt ist.</summary>
    public Designsprache Sprache { get; }

    public bool Dunkel { get; }
    public Color Akzent { get; }
    public string Schrift { get; }
    public bool Kontrast { get; }

    /// <summary>Die Farben des hohen Kontrastes, sofern das System welche meldet.</summary>
    public Systemfarben? Kontrastfarben { get; }
}

/// <summary>Wählt die Designsprache und legt Designs an.</summary>
public static class ThemeAuswahl {
    private static readonly ConcurrentDictionary<Schluessel, Theme> _themes = new();

    /// <summary>Die Designsprache des laufenden Betriebssystems; Linux und alle übrigen ergeben Adwaita.</summary>
    public static Designsprache Erkenne() =>
        OperatingSystem.IsWindows() ? Designsprache.Fluent
        : OperatingSystem.IsMacOS() ? Designsprache.Aqua
        : OperatingSystem.IsIOS() ? Designsprache.Cupertino
        : OperatingSystem.IsAndroid() ? Designsprache.Material
        : Designsprache.Adwaita;

    /// <summary>Das Design zu den Eingaben; gleiche Eingaben ergeben dieselbe Instanz.</summary>
    public static Theme Erzeuge(Designsprache sprache, bool dunkel, Color akzent, string schrift, bool kontrast, Systemfarben? kontrastfarben) {
        ArgumentNullException.ThrowIfNull(schrift);
        var schluessel = new Schluessel(sprache, dunkel, akzent, schrift, kontrast, kontrastfarben);
        // GetOrAdd returns the stored instance, so racing threads still share one.
        return _themes.GetOrAdd(schluessel, static s => new(s.Sprache, s.Dunkel, s.Akzent, s.Schrift, s.Kontrast, s.Kontrastfarben));
    }

    private readonly record struct Schluessel(Designsprache Sprache, bool Dunkel, Color Akzent, string Schrift, bool Kontrast, Systemfarben? Kontrastfarben);
}
