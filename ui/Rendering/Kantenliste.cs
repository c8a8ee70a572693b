using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Rendering;

/// <summary>Ein Stück einer Pixelzeile: die Pixel <see cref="X0"/> bis ausschließlich <see cref="X1"/>.</summary>
internal readonly record struct Spanne(int Y, int X0, int X1);

/// <summary>Die Kanten von Vielecken in Pixelkoordinaten, zeilenweise an den Pixelmitten abgetastet.</summary>
internal sealed class Kantenliste(Matrix matrix) {
    private readonly record struct Kante(double X0, double Y0, double X1, double Y1, int Richtung);

    private readonly List<Kante> _kanten = [];

    /// <summary>Fügt ein geschlossenes Vieleck in Nutzerkoordinaten hinzu; <paramref name="gleichrichten"/> lässt es immer gleich umlaufen.</summary>
    public void Vieleck(ReadOnlySpan<Point> punkte, bool gleichrichten) {
        Span<Point> geraet = punkte.Length <= 256 ? stackalloc Point[punkte.Length] : new Point[punkte.Length];
        int n = 0;
        foreach (var p in punkte) geraet[n++] = matrix.Transform(p);
        if (n < 3) return;
        int richtung = 1;
        if (gleichrichten) {
            double flaeche = 0;
            for (int i = 0, j = n - 1; i < n; j = i++) flaeche += (geraet[j].X - geraet[i].X) * (geraet[j].Y + geraet[i].Y);
            richtung = flaeche < 0 ? -1 : 1;
        }
        for (int i = 0, j = n - 1; i < n; j = i++) {
            Point a = geraet[j], b = geraet[i];
            if (a.Y < b.Y) _kanten.Add(new(a.X, a.Y, b.X, b.Y, richtung));
            else if (a.Y > b.Y) _kanten.Add(new(b.X, b.Y, a.X, a.Y, -richtung));
        }
    }

    /// <summary>Die gedeckten Pixel innerhalb von <paramref name="rahmen"/>, Zeile für Zeile von oben, ohne Überlappung.</summary>
    public List<Spanne> Spannen(FillRule regel, PixelRechteck rahmen) {
        var spannen = new List<Spanne>();
        if (_kanten.Count == 0 || rahmen.IstLeer) return spannen;
        _kanten.Sort((a, b) => a.Y0.CompareTo(b.Y0));
        var aktiv = new List<Kante>();
        var schnitte = new List<(double X, int Richtung)>();
        int naechste = 0, unten = (int)Math.Clamp(Math.Ceiling(_kanten.Max(k => k.Y1) - 0.5), rahmen.Y, rahmen.Unten);
        // Only rows whose centres lie between the highest and the lowest edge are sampled.
        for (int y = (int)Math.Clamp(Math.Ceiling(_kanten[0].Y0 - 0.5), rahmen.Y, rahmen.Unten); y < unten; y++) {
            double mitte = y + 0.5;
            while (naechste < _kanten.Count && _kanten[naechste].Y0 <= mitte) aktiv.Add(_kanten[naechste++]);
            aktiv.RemoveAll(k => k.Y1 <= mitte);
            schnitte.Clear();
            foreach (var k in aktiv) schnitte.Add((k.X0 + (mitte - k.Y0) * (k.X1 - k.X0) / (k.Y1 - k.Y0), k.Richtung));
            schnitte.Sort((a, b) => a.X.CompareTo(b.X));
            int windung = 0;
            double anfang = 0;
            foreach (var (x, richtung) in schnitte) {
                bool vorher = Innen(windung, regel);
                windung += richtung;
                bool nachher = Innen(windung, regel);
                if (!vorher && nachher) anfang = x;
                else if (vorher && !nachher) {
                    // A pixel is covered when its centre lies in [anfang, x).
                    int x0 = (int)Math.Clamp(Math.Ceiling(anfang - 0.5), rahmen.X, rahmen.Rechts);
                    int x1 = (int)Math.Clamp(Math.Ceiling(x - 0.5), rahmen.X, rahmen.Rechts);
                    if (x1 > x0) spannen.Add(new(y, x0, x1));
                }
            }
        }
        return spannen;
    }

    private static bool Innen(int windung, FillRule regel) => regel == FillRule.EvenOdd ? (windung & 1) != 0 : windung != 0;
}
