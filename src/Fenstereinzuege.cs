namespace Wellavik.UI.Hosts;

using System;
using Wellavik.UI.Media;

/// <summary>
/// Die Sichtraum-Einzüge eines Fensters in geräteunabhängigen Pixeln, ohne und mit Software-Tastatur. Jede Seite wird auf einen endlichen, nicht negativen Wert bis <see cref="Deckel"/> gebracht.
/// </summary>
/// <param name="Sicher">Der Sichtraum ohne Software-Tastatur.</param>
/// <param name="Tastatur">Der Sichtraum unter der Software-Tastatur.</param>
public readonly record struct Fenstereinzuege(Thickness Sicher, Thickness Tastatur) {
    /// <summary>Die Obergrenze einer Seite.</summary>
    public const double Deckel = 100000d;

    /// <summary>
    /// The positional parameters are normalised here, so every instance, including ones from
    /// with-expressions, holds finite sides between 0 and the cap.
    /// </summary>
    public Thickness Sicher { get; } = Normiert(Sicher);
    public Thickness Tastatur { get; } = Normiert(Tastatur);

    private static Thickness Normiert(Thickness t) => new(Seite(t.Left, Deckel), Seite(t.Top, Deckel), Seite(t.Right, Deckel), Seite(t.Bottom, Deckel));

    /// <summary>Die auf die Fenstergröße begrenzten Einzüge: links und rechts zusammen höchstens die Breite, oben und unten zusammen höchstens die Höhe.</summary>
    /// <param name="sicher">Der Sichtraum ohne Software-Tastatur.</param>
    /// <param name="tastatur">Der Sichtraum unter der Software-Tastatur.</param>
    /// <param name="groesse">Die Größe des Fensters.</param>
    public static Fenstereinzuege Begrenzt(Thickness sicher, Thickness tastatur, Media.Size groesse) {
        double breite = Kante(groesse.Width), hoehe = Kante(groesse.Height);
        return new(Begrenze(sicher, breite, hoehe), Begrenze(tastatur, breite, hoehe));
    }

    /// <summary>Die je Seite größere Zahl aus <see cref="Sicher"/> und <see cref="Tastatur"/>.</summary>
    public Thickness Verdeckt => new(Math.Max(Sicher.Left, Tastatur.Left), Math.Max(Sicher.Top, Tastatur.Top), Math.Max(Sicher.Right, Tastatur.Right), Math.Max(Sicher.Bottom, Tastatur.Bottom));

    private static Thickness Begrenze(Thickness t, double breite, double hoehe) {
        double l = Seite(t.Left, breite), o = Seite(t.Top, hoehe);
        // Right and bottom get only what left and top leave: width 300, left 200, right 150 gives
        // right 100.
        return new(l, o, Seite(t.Right, breite - l), Seite(t.Bottom, hoehe - o));
    }

    private static double Seite(double wert, double hoechstens) {
        // NaN fails the greater-than test, so NaN, infinities, zero and negatives all become 0.
        if (!double.IsFinite(wert) || !(wert > 0)) return 0;
        return Math.Min(wert, hoechstens);
    }

    /// <summary>
    /// A missing or invalid window size gives an edge of 0, which clamps all insets to 0.
    /// </summary>
    private static double Kante(double wert) => !double.IsFinite(wert) || !(wert > 0) ? 0 : Math.Min(wert, Deckel);
}
