using Wellavik.UI.Media;

namespace Wellavik.UI.Rendering;

/// <summary>
/// Baut die Fläche eines Strichs aus Stücken: ein Viereck je Strecke, dazu Ecken und Enden.
/// Alle Stücke laufen gleich um, so deckt ihre Vereinigung nach NonZero jedes Pixel genau einmal.
/// </summary>
internal sealed class Strich(Pen stift, double h, int teile, Kantenliste kanten) {
    /// <summary>Fügt die Fläche des Strichs um <paramref name="zuege"/> zu <paramref name="kanten"/> hinzu.</summary>
    public static void Baue(List<Linienzug> zuege, Pen stift, double massstab, Kantenliste kanten) {
        double h = stift.Thickness / 2, r = h * massstab;
        // Round parts stray at most a quarter pixel from the true circle.
        int teile = r <= 0.25 ? 8 : (int)Math.Clamp(Math.Ceiling(Math.PI / Math.Acos(1 - 0.25 / r)), 8, 256);
        var strich = new Strich(stift, h, teile, kanten);
        foreach (var zug in Strichle(zuege, stift)) strich.Ziehe(zug);
    }

    private static List<Linienzug> Strichle(List<Linienzug> zuege, Pen stift) {
        var eingabe = stift.DashArray;
        // An odd pattern is repeated once so that dashes and gaps alternate on every round.
        double[] muster = eingabe.Length % 2 == 1 ? [.. eingabe, .. eingabe] : [.. eingabe];
        for (int i = 0; i < muster.Length; i++) muster[i] *= stift.Thickness;
        double summe = muster.Sum();
        if (muster.Length == 0 || !(summe > 0)) return zuege;
        double versatz = (stift.DashOffset * stift.Thickness % summe + summe) % summe;

        List<Linienzug> striche = [];
        foreach (var zug in zuege) {
            var p = zug.Geschlossen ? [.. zug.Punkte, zug.Punkte[0]] : zug.Punkte;
            // Every figure starts the pattern anew at the offset.
            int k = 0;
            double rest = muster[0], v = versatz;
            for (; v > 0 && v >= rest; rest = muster[k]) {
                v -= rest;
                k = (k + 1) % muster.Length;
            }
            rest -= v;
            bool vomAnfang = k % 2 == 0;
            List<Point>? strich = vomAnfang ? [p[0]] : null;
            List<List<Point>> stuecke = [];
            for (int i = 1; i < p.Count; i++) {
                double l = double.Hypot(p[i].X - p[i - 1].X, p[i].Y - p[i - 1].Y), pos = 0;
                for (; l - pos > rest; rest = muster[k]) {
                    pos += rest;
                    var q = Pfad.Zwischen(p[i - 1], p[i], pos / l);
                    if (strich is null) strich = [q];
                    else {
                        strich.Add(q);
                        stuecke.Add(strich);
                        strich = null;
                    }
                    k = (k + 1) % muster.Length;
                }
                rest -= l - pos;
                strich?.Add(p[i]);
            }
            if (strich is not null) stuecke.Add(strich);
            // A dash that runs through the start of a closed figure is one dash, without caps at the seam.
            if (zug.Geschlossen && vomAnfang && strich is not null) {
                if (stuecke.Count == 1) {
                    striche.Add(zug);
                    continue;
                }
                strich.AddRange(stuecke[0].Skip(1));
                stuecke.RemoveAt(0);
            }
            striche.AddRange(stuecke.Select(s => new Linienzug(s, false)));
        }
        return striche;
    }

    private void Ziehe(Linienzug zug) {
        List<Point> p = [];
        foreach (var q in zug.Punkte) if (p.Count == 0 || p[^1] != q) p.Add(q);
        bool zu = zug.Geschlossen;
        if (zu && p.Count > 1 && p[^1] == p[0]) p.RemoveAt(p.Count - 1);
        int n = p.Count;
        if (n == 1) {
            // A zero-length figure still shows its caps, facing sideways.
            Ende(p[0], 1, 0);
            Ende(p[0], -1, 0);
            return;
        }
        for (int i = 0; i < (zu ? n : n - 1); i++) {
            Point a = p[i], b = p[(i + 1) % n];
            var (dx, dy) = Richtung(a, b);
            double nx = -dy * h, ny = dx * h;
            kanten.Vieleck([new(a.X + nx, a.Y + ny), new(b.X + nx, b.Y + ny), new(b.X - nx, b.Y - ny), new(a.X - nx, a.Y - ny)], true);
        }
        for (int i = zu ? 0 : 1; i < (zu ? n : n - 1); i++) Ecke(p[(i + n - 1) % n], p[i], p[(i + 1) % n]);
        if (!zu) {
            var (ax, ay) = Richtung(p[1], p[0]);
            var (ex, ey) = Richtung(p[^2], p[^1]);
            Ende(p[0], ax, ay);
            Ende(p[^1], ex, ey);
        }
    }

    private static (double X, double Y) Richtung(Point a, Point b) {
        double dx = b.X - a.X, dy = b.Y - a.Y, l = double.Hypot(dx, dy);
        return (dx / l, dy / l);
    }

    /// <summary>Ein Linienende bei <paramref name="e"/>, das in Richtung (dx, dy) nach außen zeigt.</summary>
    private void Ende(Point e, double dx, double dy) {
        if (stift.LineCap == PenLineCap.Round) Kreis(e);
        else if (stift.LineCap == PenLineCap.Square) {
            double nx = -dy * h, ny = dx * h, vx = dx * h, vy = dy * h;
            kanten.Vieleck([new(e.X + nx, e.Y + ny), new(e.X + nx + vx, e.Y + ny + vy), new(e.X - nx + vx, e.Y - ny + vy), new(e.X - nx, e.Y - ny)], true);
        }
    }

    private void Ecke(Point a, Point p, Point b) {
        var (d0x, d0y) = Richtung(a, p);
        var (d1x, d1y) = Richtung(p, b);
        double kreuz = d0x * d1y - d0y * d1x, punkt = d0x * d1x + d0y * d1y;
        if (Math.Abs(kreuz) < 1e-12 && punkt > 0) return;
        if (stift.LineJoin == PenLineJoin.Round) {
            Kreis(p);
            return;
        }
        // The gap to fill lies on the outside of the bend, away from where the path turns.
        double s = kreuz > 0 ? -h : h, n0x = -d0y * s, n0y = d0x * s, n1x = -d1y * s, n1y = d1x * s;
        // The tip lies 1/cos(half the bend) half-widths from the corner; the limit caps that ratio.
        if (stift.LineJoin == PenLineJoin.Miter && 1 + punkt > 1e-12 && Math.Sqrt(2 / (1 + punkt)) <= stift.MiterLimit) {
            Point spitze = new(p.X + (n0x + n1x) / (1 + punkt), p.Y + (n0y + n1y) / (1 + punkt));
            kanten.Vieleck([p, new(p.X + n0x, p.Y + n0y), spitze, new(p.X + n1x, p.Y + n1y)], true);
        } else kanten.Vieleck([p, new(p.X + n0x, p.Y + n0y), new(p.X + n1x, p.Y + n1y)], true);
    }

    private void Kreis(Point m) {
        Span<Point> rand = stackalloc Point[teile];
        for (int i = 0; i < teile; i++) rand[i] = new(m.X + h * Math.Cos(2 * Math.PI * i / teile), m.Y + h * Math.Sin(2 * Math.PI * i / teile));
        kanten.Vieleck(rand, true);
    }
}
