using Wellavik.UI.Media;

namespace Wellavik.UI.Rendering;

/// <summary>Die vormultiplizierte Farbe an einem Punkt in Pixelkoordinaten.</summary>
internal delegate uint Farbquelle(double x, double y);

/// <summary>Wertet Pinsel in Nutzerkoordinaten aus.</summary>
internal static class Pinselfarbe {
    /// <summary>Die Farbquelle für <paramref name="pinsel"/>; <paramref name="umkehr"/> bildet Pixel auf Nutzer ab. Ohne Farbe <see langword="null"/>.</summary>
    public static Farbquelle? Fuer(Brush pinsel, Matrix umkehr) {
        if (pinsel is SolidColorBrush einfarbig) {
            uint farbe = Vormultipliziert(einfarbig.Color);
            return farbe == 0 ? null : (_, _) => farbe;
        }
        if (pinsel is not GradientBrush { Stops.Count: > 0 } verlauf) return null;
        // A stable sort keeps stops with equal offsets in their given order, as a hard edge.
        var halte = verlauf.Stops.Select(h => h with { Offset = Math.Clamp(h.Offset, 0, 1) })
            .OrderBy(h => h.Offset).ToArray();
        Func<Point, double> stelle = verlauf switch {
            LinearGradientBrush { StartPoint: var s, EndPoint: var e } when Quadrat(e.X - s.X, e.Y - s.Y) is > 0 and var q =>
                p => ((p.X - s.X) * (e.X - s.X) + (p.Y - s.Y) * (e.Y - s.Y)) / q,
            RadialGradientBrush { RadiusX: > 0, RadiusY: > 0 } r =>
                p => double.Hypot((p.X - r.Center.X) / r.RadiusX, (p.Y - r.Center.Y) / r.RadiusY),
            // Without extent there is nothing to project on; everything counts as past the end.
            _ => _ => 1,
        };
        return (x, y) => Farbe(halte, stelle(umkehr.Transform(new(x, y))));
    }

    private static uint Vormultipliziert(Color c) => Skaliere(0xFF000000 | (uint)c.R << 16 | (uint)c.G << 8 | c.B, c.A);

    /// <summary>Alle vier Kanäle von <paramref name="farbe"/> mal k/255, gerundet.</summary>
    public static uint Skaliere(uint farbe, uint k) {
        uint e = 0;
        for (int s = 0; s < 32; s += 8) e |= Mal(farbe >> s & 255, k) << s;
        return e;
    }

    /// <summary>x·k/255, gerundet.</summary>
    public static uint Mal(uint x, uint k) {
        uint t = x * k + 128;
        return (t + (t >> 8)) >> 8;
    }

    private static double Quadrat(double x, double y) => x * x + y * y;

    private static uint Farbe(GradientStop[] halte, double t) {
        if (!(t > halte[0].Offset)) return Vormultipliziert(halte[0].Color);
        for (int i = 1; i < halte.Length; i++) {
            if (t >= halte[i].Offset) continue;
            Color a = halte[i - 1].Color, b = halte[i].Color;
            double f = (t - halte[i - 1].Offset) / (halte[i].Offset - halte[i - 1].Offset);
            return Vormultipliziert(new(Misch(a.A, b.A, f), Misch(a.R, b.R, f), Misch(a.G, b.G, f), Misch(a.B, b.B, f)));
        }
        return Vormultipliziert(halte[^1].Color);
    }

    private static byte Misch(byte a, byte b, double f) => (byte)Math.Round(a + (b - a) * f);
}
