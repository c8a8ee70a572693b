namespace Wellavik.UI.Raster;

/// <summary>Ein Rechteck in ganzen Pixeln.</summary>
public readonly record struct PixelRechteck(int X, int Y, int Breite, int Hoehe) {
    public int Rechts => X + Breite;
    public int Unten => Y + Hoehe;
    public bool IstLeer => Breite <= 0 || Hoehe <= 0;

    /// <summary>Die gemeinsame Fläche; ohne Überschneidung leer.</summary>
    public PixelRechteck Schnitt(PixelRechteck r) {
        int x = Math.Max(X, r.X), y = Math.Max(Y, r.Y);
        int b = Math.Min(Rechts, r.Rechts) - x, h = Math.Min(Unten, r.Unten) - y;
        return b > 0 && h > 0 ? new(x, y, b, h) : default;
    }
}

/// <summary>Eine Pixelfläche: vormultipliziertes 0xAARRGGBB, Zeilen ohne Auffüllung.</summary>
public sealed class PixelFlaeche(int breite, int hoehe) {
    public int Breite { get; } = breite;
    public int Hoehe { get; } = hoehe;
    public uint[] Pixel { get; } = new uint[breite * hoehe];
    public PixelRechteck Gesamt => new(0, 0, Breite, Hoehe);
}
