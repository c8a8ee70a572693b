using System.Runtime.InteropServices;
using Wellavik.Global.Fonts;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Rendering;

/// <summary>Zeichnet Befehlslisten in eine Pixelfläche; ein Pixel ist gedeckt, wenn seine Mitte in der Form liegt.</summary>
public sealed class Rasterer {
    // Flattened curves stray at most this many pixels from the true shape.
    private const double Toleranz = 0.2;

    private readonly PixelFlaeche _ziel;

    public Rasterer(PixelFlaeche ziel) {
        _ziel = ziel;
    }

    /// <summary>Ein Zeichenziel: die Pixel von <see cref="Rahmen"/>, Zeile für Zeile.</summary>
    private sealed record Ebene(uint[] Pixel, PixelRechteck Rahmen) {
        public int Index(int x, int y) => (y - Rahmen.Y) * Rahmen.Breite + x - Rahmen.X;
    }

    /// <summary>Die Pixel in <see cref="Rahmen"/>, bei einer Maske nur die darin gesetzten.</summary>
    private sealed record Ausschnitt(PixelRechteck Rahmen, bool[]? Maske) {
        public static Ausschnitt Leer { get; } = new(default, null);

        public bool Enthaelt(int x, int y) => Maske is null || Maske[(y - Rahmen.Y) * Rahmen.Breite + x - Rahmen.X];
    }

    private readonly record struct Zustand(Matrix Matrix, Ausschnitt Ausschnitt, Ebene Ebene);

    /// <summary>
    /// Zeichnet die Befehle; jede Koordinate wird mit <paramref name="basis"/> auf Pixel abgebildet.
    /// Nur Pixel in <paramref name="bereich"/> werden berührt.
    /// </summary>
    public void Zeichne(DrawingList liste, Matrix basis, PixelRechteck bereich) {
        var z = new Zustand(basis, new(bereich.Schnitt(_ziel.Gesamt), null), new(_ziel.Pixel, _ziel.Gesamt));
        // Each entry is the state before its push; a group also keeps the opacity it is laid down with.
        Stack<(Zustand Vorher, double? Deckkraft)> stapel = [];
        foreach (var befehl in liste.Befehle) {
            switch (befehl) {
                case ZeichneGeometrie g: Fuelle(z, g.Geometrie, g.Pinsel, g.Stift); break;
                case ZeichneGlyphen t: Fuelle(z, Umriss(t), t.Pinsel, null); break;
                case ZeichneBild b: Bild(z, b.Bild, b.Ziel); break;
                case SchiebeTransformation t:
                    stapel.Push((z, null));
                    z = z with { Matrix = t.Matrix * z.Matrix };
                    break;
                case SchiebeAusschnitt a:
                    stapel.Push((z, null));
                    z = z with { Ausschnitt = Schneide(z, a.Geometrie) };
                    break;
                case SchiebeDeckkraft d:
                    double deckkraft = Math.Clamp(d.Deckkraft, 0, 1);
                    var r = z.Ausschnitt.Rahmen;
                    // An opaque group looks the same drawn straight through, and an invisible one need not be drawn.
                    stapel.Push((z, deckkraft is > 0 and < 1 ? deckkraft : null));
                    if (deckkraft <= 0) z = z with { Ausschnitt = Ausschnitt.Leer };
                    else if (deckkraft < 1) z = z with { Ebene = new(new uint[r.Breite * r.Hoehe], r) };
                    break;
                case Hebe when stapel.Count > 0: z = Zurueck(z, stapel.Pop()); break;
            }
        }
        while (stapel.Count > 0) z = Zurueck(z, stapel.Pop());
    }

    private static Zustand Zurueck(Zustand z, (Zustand Vorher, double? Deckkraft) eintrag) {
        if (eintrag.Deckkraft is double d) {
            var (oben, r) = (z.Ebene, z.Ebene.Rahmen);
            uint o = (uint)Math.Round(d * 255);
            // The group's pixels, faded as one, are laid over what lies beneath.
            Male(eintrag.Vorher, [.. Enumerable.Range(r.Y, r.Hoehe).Select(y => new Spanne(y, r.X, r.Rechts))],
                (x, y) => Pinselfarbe.Skaliere(oben.Pixel[oben.Index((int)x, (int)y)], o));
        }
        return eintrag.Vorher;
    }

    private static void Fuelle(Zustand z, PathGeometry geometrie, Brush? pinsel, Pen? stift) {
        if (z.Ausschnitt.Rahmen.IstLeer || z.Matrix.Umgekehrt() is not { } umkehr) return;
        var zuege = Pfad.Zerlege(geometrie, Toleranz / Massstab(z.Matrix));
        if (pinsel is not null && Pinselfarbe.Fuer(pinsel, umkehr) is { } fuellung) Male(z, Spannen(z, zuege, geometrie.FillRule), fuellung);
        if (stift is { Thickness: > 0 } && Pinselfarbe.Fuer(stift.Brush, umkehr) is { } strichfarbe) {
            var kanten = new Kantenliste(z.Matrix);
            Strich.Baue(zuege, stift, Massstab(z.Matrix), kanten);
            Male(z, kanten.Spannen(FillRule.NonZero, z.Ausschnitt.Rahmen), strichfarbe);
        }
    }

    private static void Bild(Zustand z, BitmapSource bild, Rect ziel) {
        var abbildung = new Matrix(ziel.Width / bild.PixelWidth, 0, 0, ziel.Height / bild.PixelHeight, ziel.X, ziel.Y) * z.Matrix;
        if (ziel.IsEmpty || z.Matrix.Umgekehrt() is null || abbildung.Umgekehrt() is not { } umkehr) return;
        // The image offers its pixels only as a span, which a colour source cannot hold.
        uint[] pixel = bild.Pixels.ToArray();
        Male(z, Spannen(z, Pfad.Zerlege(PathGeometry.Rechteck(ziel), 1), FillRule.NonZero), (x, y) => {
            var p = umkehr.Transform(new(x, y));
            return pixel[(int)Math.Clamp(Math.Floor(p.Y), 0, bild.PixelHeight - 1) * bild.PixelWidth + (int)Math.Clamp(Math.Floor(p.X), 0, bild.PixelWidth - 1)];
        });
    }

    /// <summary>Der alte Ausschnitt, geschnitten mit der Fläche von <paramref name="geometrie"/>.</summary>
    private static Ausschnitt Schneide(Zustand z, PathGeometry geometrie) {
        if (z.Ausschnitt.Rahmen.IstLeer || z.Matrix.Umgekehrt() is null) return Ausschnitt.Leer;
        var spannen = Spannen(z, Pfad.Zerlege(geometrie, Toleranz / Massstab(z.Matrix)), geometrie.FillRule);
        if (spannen.Count == 0) return Ausschnitt.Leer;
        int links = spannen.Min(s => s.X0), rechts = spannen.Max(s => s.X1);
        var rahmen = new PixelRechteck(links, spannen[0].Y, rechts - links, spannen[^1].Y + 1 - spannen[0].Y);
        var maske = new bool[rahmen.Breite * rahmen.Hoehe];
        int gesetzt = 0;
        foreach (var (y, x0, x1) in spannen) {
            for (int x = x0; x < x1; x++) {
                if (!z.Ausschnitt.Enthaelt(x, y)) continue;
                maske[(y - rahmen.Y) * rahmen.Breite + x - rahmen.X] = true;
                gesetzt++;
            }
        }
        // A clip that fills its bounding box, such as an upright rectangle, needs no mask.
        return gesetzt == 0 ? Ausschnitt.Leer : new(rahmen, gesetzt == maske.Length ? null : maske);
    }

    /// <summary>Die gedeckten Pixel der Linienzüge im Ausschnitt; jeder Zug gilt als geschlossen.</summary>
    private static List<Spanne> Spannen(Zustand z, List<Linienzug> zuege, FillRule regel) {
        var kanten = new Kantenliste(z.Matrix);
        foreach (var zug in zuege) kanten.Vieleck(CollectionsMarshal.AsSpan(zug.Punkte), false);
        return kanten.Spannen(regel, z.Ausschnitt.Rahmen);
    }

    private static void Male(Zustand z, List<Spanne> spannen, Farbquelle quelle) {
        foreach (var (y, x0, x1) in spannen) {
            for (int x = x0; x < x1; x++) {
                if (!z.Ausschnitt.Enthaelt(x, y)) continue;
                int i = z.Ebene.Index(x, y);
                // Source over, premultiplied.
                uint q = quelle(x + 0.5, y + 0.5), k = 255 - (q >> 24), unten = z.Ebene.Pixel[i], e = 0;
                for (int s = 0; s < 32; s += 8) e |= ((q >> s & 255) + Pinselfarbe.Mal(unten >> s & 255, k)) << s;
                z.Ebene.Pixel[i] = e;
            }
        }
    }

    /// <summary>Die Umrisse der Glyphen, in Nutzerkoordinaten an ihre Ursprünge gesetzt.</summary>
    private static PathGeometry Umriss(ZeichneGlyphen t) {
        List<PathVerb> verben = [];
        List<Point> punkte = [];
        List<OutlineVerb> glyphVerben = [];
        List<OutlinePoint> glyphPunkte = [];
        // Font units point up, user coordinates down.
        double k = t.Groesse / t.Schrift.UnitsPerEm;
        for (int i = 0; i < t.Glyphen.Length; i++) {
            glyphVerben.Clear();
            glyphPunkte.Clear();
            t.Schrift.GetOutline(t.Glyphen[i], glyphVerben, glyphPunkte);
            verben.AddRange(glyphVerben.Select(v => v switch {
                OutlineVerb.MoveTo => PathVerb.Move,
                OutlineVerb.LineTo => PathVerb.Line,
                OutlineVerb.QuadTo => PathVerb.Quad,
                _ => PathVerb.Close,
            }));
            punkte.AddRange(glyphPunkte.Select(p => new Point(t.Ursprung[i].X + p.X * k, t.Ursprung[i].Y - p.Y * k)));
        }
        return new([.. verben], [.. punkte], FillRule.NonZero);
    }

    /// <summary>Eine obere Schranke dafür, wie stark die Matrix Längen streckt.</summary>
    private static double Massstab(Matrix m) => Math.Sqrt(m.M11 * m.M11 + m.M12 * m.M12 + m.M21 * m.M21 + m.M22 * m.M22);
}
