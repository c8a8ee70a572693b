using Wellavik.UI.Media;

namespace Wellavik.UI.Rendering;

/// <summary>Ein Teilpfad aus geraden Stücken in Nutzerkoordinaten.</summary>
internal readonly record struct Linienzug(List<Point> Punkte, bool Geschlossen);

/// <summary>Zerlegt Umrisse in Linienzüge.</summary>
internal static class Pfad {
    /// <summary>Die Teilpfade von <paramref name="geometrie"/>; Kurven weichen höchstens um <paramref name="toleranz"/> ab.</summary>
    public static List<Linienzug> Zerlege(PathGeometry geometrie, double toleranz) {
        List<Linienzug> zuege = [];
        List<Point>? zug = null;
        Point anfang = default, stift = default;
        bool gezogen = false;
        int j = 0;
        var punkte = geometrie.Points;
        foreach (var verb in geometrie.Verbs) {
            int anzahl = verb switch { PathVerb.Move or PathVerb.Line => 1, PathVerb.Quad => 2, PathVerb.Cubic => 3, _ => 0 };
            if (j + anzahl > punkte.Length) break;
            var teil = punkte.Slice(j, anzahl);
            j += anzahl;
            if (verb == PathVerb.Move) {
                Beende(false);
                anfang = stift = teil[0];
                zug = [stift];
            } else if (verb == PathVerb.Close) {
                Beende(true);
                stift = anfang;
            } else {
                zug ??= [stift];
                gezogen = true;
                // Lines and quads are raised to the cubic of the same shape, so one formula serves all three.
                Point a = stift, e = teil[^1];
                var (c1, c2) = verb switch {
                    PathVerb.Quad => (Zwischen(a, teil[0], 2.0 / 3), Zwischen(e, teil[0], 2.0 / 3)),
                    PathVerb.Cubic => (teil[0], teil[1]),
                    _ => (Zwischen(a, e, 1.0 / 3), Zwischen(a, e, 2.0 / 3)),
                };
                // The chord error of n even steps is at most 3/4 of the largest second difference over n².
                double d = 0.75 * Math.Max(double.Hypot(a.X - 2 * c1.X + c2.X, a.Y - 2 * c1.Y + c2.Y),
                    double.Hypot(c1.X - 2 * c2.X + e.X, c1.Y - 2 * c2.Y + e.Y));
                int n = d > 0 ? (int)Math.Ceiling(Math.Sqrt(d / toleranz)) : 1;
                for (int i = 1; i <= n; i++) {
                    double t = (double)i / n, u = 1 - t;
                    Point p = new(u * u * u * a.X + 3 * u * t * (u * c1.X + t * c2.X) + t * t * t * e.X,
                        u * u * u * a.Y + 3 * u * t * (u * c1.Y + t * c2.Y) + t * t * t * e.Y);
                    if (zug[^1] != p) zug.Add(p);
                }
                stift = e;
            }
        }
        Beende(false);
        return zuege;

        void Beende(bool geschlossen) {
            // A lone move draws nothing, not even a cap, while a zero-length segment still gets its caps.
            if (zug is not null && (gezogen || geschlossen)) zuege.Add(new(zug, geschlossen));
            zug = null;
            gezogen = false;
        }
    }

    /// <summary>Der Punkt beim Anteil <paramref name="t"/> von a nach b.</summary>
    public static Point Zwischen(Point a, Point b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
}
