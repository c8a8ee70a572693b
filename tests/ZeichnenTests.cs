/*
 * Rendering tests through the headless host and the print rasteriser. BilderZeichnen follows one
 * window through its ticks: a full first frame, nothing while idle, a dirty rectangle after an
 * invalidation, no image while hidden and a full redraw when shown, with pixels read back through
 * the PNG helper. The print tests draw pages with Zeichner elements into pixel buffers or a
 * rasterised PDF. They check exact pixels, fill rules, clipping, group opacity, gradients and
 * stroke caps, as well as cross-reference offsets and image streams.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Drucken;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Tests;

public class ZeichnenTests
{
    private static readonly Color Rot = Color.FromRgb(255, 0, 0), Gruen = Color.FromRgb(0, 255, 0), Blau = Color.FromRgb(0, 0, 255);

    [Fact]
    public void BilderZeichnen()
    {
        var grund = new Flaeche(Blau);
        var stueck = new Flaeche(Rot) { Margin = new(10, 20, 0, 0), Width = 50, Height = 40 };
        grund.FuegeHinzu(stueck);
        // Scale 2 turns the 200×100 window into 400×200 pixels.
        var (_, _, f, _) = Aufbau.Oeffne(grund, new Size(200, 100), h => h.SetzeSkalierung(2));
        var ganz = new PixelRechteck(0, 0, 400, 200);

        Assert.True(f.Takt());
        Assert.Equal([ganz], f.GezeigteBereiche);
        // With nothing invalidated, a tick draws nothing.
        Assert.False(f.Takt());
        stueck.Farbe = Gruen;
        stueck.InvalidateVisual();
        Assert.True(f.Takt());
        // Only the piece is redrawn: margin (10, 20) and size 50×40, doubled, give (20, 40, 100,
        // 80).
        Assert.Equal(new PixelRechteck(20, 40, 100, 80), f.GezeigteBereiche[^1]);
        var png = Png(f);
        Assert.Equal((400, 200), (png.GetLength(0), png.GetLength(1)));
        // Columns 20..119 and rows 40..119 are green; one step right of or above them is blue.
        Assert.Equal([Blau, Gruen, Gruen, Blau, Blau], [png[0, 0], png[20, 40], png[119, 119], png[120, 119], png[60, 39]]);

        f.Melde(FensterAenderungsArt.Verborgen);
        stueck.Farbe = Rot;
        stueck.InvalidateVisual();
        Assert.False(f.Takt());
        // A hidden window skips the tick and holds no image, so showing it again redraws the whole
        // surface.
        Assert.Null(f.Bild);
        f.Melde(FensterAenderungsArt.Sichtbar);
        Assert.True(f.Takt());
        Assert.Equal(ganz, f.GezeigteBereiche[^1]);
        Assert.Equal(Rot, Png(f)[20, 40]);

        // Other tests may report on their own threads at the same time; only this thread's reports count.
        int faden = Environment.CurrentManagedThreadId, gemeldet = 0;
        Func<Exception, bool> behandler = e =>
        {
            if (Environment.CurrentManagedThreadId != faden)
            {
                return false;
            }
            gemeldet++;
            return true;
        };
        Anwendung.Ausnahme += behandler;
        try
        {
            grund.FuegeHinzu(new Unruhig());
            // Unruhig's measure always invalidates itself; the host stops after two ticks and the
            // handler sees one exception.
            Assert.Equal(2, f.TakteBisRuhe());
            Assert.Equal(1, gemeldet);
        }
        finally
        {
            // The handler is attached through the type, so it must come off even when an assertion
            // fails.
            Anwendung.Ausnahme -= behandler;
        }
    }

    [Fact]
    public void GerastertDrucken()
    {
        Color[] farben = [Rot, Blau];
        var auftrag = new Druckauftrag("Raster", 2, i => new Zeichner(c => c.DrawRectangle(new SolidColorBrush(farben[i]), null, new(0, 0, 20, 20))));
        auftrag.Einrichtung.Seite = new(40, 20);
        // Page index 1 is the blue page; at 96 the 40×20 page yields 40×20 pixels, blue up to x 19
        // and white from x 20.
        var pixel = Seitenraster.Rastere(auftrag, 1, 96);
        Assert.Equal((40, 20, 0xFF0000FFu, 0xFFFFFFFFu), (pixel.Breite, pixel.Hoehe, pixel.Pixel[19], pixel.Pixel[20]));

        using var ziel = new MemoryStream();
        PdfDruck.SchreibeGerastert(auftrag, ziel, 96);
        var pdf = ziel.ToArray();
        var text = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-1.4\n", text);
        Assert.Contains("/Count 2 ", text);
        // Every offset in the cross-reference table must point at the start of its object.
        int xref = int.Parse(Regex.Match(text, @"startxref\n(\d+)\n%%EOF\n$").Groups[1].Value);
        var eintraege = Regex.Matches(text[xref..], @"(\d{10}) 00000 n ");
        Assert.NotEmpty(eintraege);
        for (int n = 0; n < eintraege.Count; n++)
        {
            // The in-use entries start at object 1, so match n must point at "n+1 0 obj".
            Assert.StartsWith($"{n + 1} 0 obj", text[int.Parse(eintraege[n].Groups[1].Value)..]);
        }
        // For each page, the number after /Bild leads to its 40×20 image object, whose /Length
        // bytes after "stream" form a zlib stream.
        var bilder = Regex.Matches(text, @"/Type /Page .*/Bild (\d+) 0 R").Select(m =>
        {
            var bild = Regex.Match(text, $@"\n{m.Groups[1].Value} 0 obj\n<< /Type /XObject /Subtype /Image /Width 40 /Height 20 [^>]*/Length (\d+) >>\nstream\n");
            using var packer = new ZLibStream(new MemoryStream(pdf, bild.Index + bild.Length, int.Parse(bild.Groups[1].Value)), CompressionMode.Decompress);
            var rgb = new MemoryStream();
            packer.CopyTo(rgb);
            return rgb.ToArray();
        }).ToArray();
        Assert.Equal(2, bilder.Length);
        // Three bytes per pixel: RGB without alpha.
        Assert.All(bilder, b => Assert.Equal(40 * 20 * 3, b.Length));
        // Bytes 57..62 are pixels 19 and 20 of the first row: the square's last column, then the
        // white background.
        Assert.Equal([255, 0, 0, 255, 255, 255], bilder[0][57..63]);
        Assert.Equal([0, 0, 255, 255, 255, 255], bilder[1][57..63]);
    }

    [Fact]
    public void RastererRegeln()
    {
        // Rasterises one 40×20 page at 96 and returns a lookup into its row-major pixels, 40 per
        // row.
        Func<int, int, uint> Rastere(Action<DrawingContext> zeichne)
        {
            var auftrag = new Druckauftrag("", 1, _ => new Zeichner(zeichne));
            auftrag.Einrichtung.Seite = new(40, 20);
            var pixel = Seitenraster.Rastere(auftrag, 0, 96).Pixel;
            return (x, y) => pixel[y * 40 + x];
        }
        const uint weiss = 0xFFFFFFFF, rot = 0xFFFF0000, blau = 0xFF0000FF;
        var rotPinsel = new SolidColorBrush(Rot);
        var blauPinsel = new SolidColorBrush(Blau);

        // Two squares running the same way overlap with winding 2: a hole by EvenOdd, filled by NonZero.
        PathGeometry Doppel(FillRule regel) => new(
            [PathVerb.Move, PathVerb.Line, PathVerb.Line, PathVerb.Line, PathVerb.Close, PathVerb.Move, PathVerb.Line, PathVerb.Line, PathVerb.Line, PathVerb.Close],
            [new(0, 0), new(20, 0), new(20, 20), new(0, 20), new(10, 0), new(30, 0), new(30, 20), new(10, 20)], regel);
        var geradeUngerade = Rastere(c => c.DrawGeometry(rotPinsel, null, Doppel(FillRule.EvenOdd)));
        var nichtNull = Rastere(c => c.DrawGeometry(rotPinsel, null, Doppel(FillRule.NonZero)));
        // x 5 lies in the first square only, 15 in both, 25 in the second only, and 35 in neither.
        Assert.Equal([rot, weiss, rot, weiss], [geradeUngerade(5, 10), geradeUngerade(15, 10), geradeUngerade(25, 10), geradeUngerade(35, 10)]);
        Assert.Equal([rot, rot, rot, weiss], [nichtNull(5, 10), nichtNull(15, 10), nichtNull(25, 10), nichtNull(35, 10)]);

        var ausschnitt = Rastere(c =>
        {
            c.PushClip(PathGeometry.Rechteck(new(10, 5, 10, 10)));
            c.DrawRectangle(rotPinsel, null, new(0, 0, 40, 20));
            c.Pop();
            c.DrawRectangle(blauPinsel, null, new(30, 0, 10, 20));
        });
        // The clip covers x 10..19 and y 5..14; the pixels just outside it stay white, and Pop
        // lifts the clip for the blue strip.
        Assert.Equal([weiss, rot, rot, weiss, weiss, blau], [ausschnitt(9, 5), ausschnitt(10, 5), ausschnitt(19, 14), ausschnitt(20, 14), ausschnitt(15, 15), ausschnitt(39, 0)]);

        // The group fades as one: where blue covers red, only blue shows through at half strength.
        var gruppe = Rastere(c =>
        {
            c.PushOpacity(0.5);
            c.DrawRectangle(rotPinsel, null, new(0, 0, 20, 20));
            c.DrawRectangle(blauPinsel, null, new(10, 0, 20, 20));
            c.Pop();
        });
        // Half of white leaves 0x7F in the channels the colour lacks.
        Assert.Equal([0xFFFF7F7Fu, 0xFF7F7FFFu, 0xFF7F7FFFu, weiss], [gruppe(5, 0), gruppe(15, 0), gruppe(25, 0), gruppe(35, 0)]);

        // Before its start a gradient keeps the first colour and past its end the last.
        var verlauf = Rastere(c => c.DrawRectangle(new LinearGradientBrush([new(Rot, 0), new(Blau, 1)], new(10, 0), new(30, 0)), null, new(0, 0, 40, 20)));
        // At x 20 the expected 0x79 red and 0x86 blue match t = 0.525, the pixel centre 20.5
        // between 10 and 30.
        Assert.Equal([rot, rot, 0xFF790086u, blau, blau], [verlauf(0, 0), verlauf(9, 0), verlauf(20, 0), verlauf(30, 0), verlauf(39, 0)]);

        // A square cap reaches half the width past the end; the sides reach half the width from the line.
        var strich = Rastere(c => c.DrawGeometry(null, new Pen(rotPinsel, 4) { LineCap = PenLineCap.Square },
            new([PathVerb.Move, PathVerb.Line], [new(10, 10), new(30, 10)])));
        // Width 4 with square caps covers x 8..31 and y 8..11 for the line from (10, 10) to (30,
        // 10).
        Assert.Equal([weiss, rot, rot, weiss, weiss, rot, rot, weiss], [strich(7, 10), strich(8, 10), strich(31, 10), strich(32, 10), strich(20, 7), strich(20, 8), strich(20, 11), strich(20, 12)]);
    }

    /// <summary>Liest das gezeigte Bild als PNG zurück, Farben als [x, y].</summary>
    private static Color[,] Png(HeadlessFenster f)
    {
        var datei = new MemoryStream();
        f.SpeicherePng(datei);
        var b = datei.ToArray();
        // Width and height sit in IHDR after the 8-byte signature and the chunk's length and type.
        int breite = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), hoehe = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20));
        var gepackt = new MemoryStream();
        // Each chunk is a 4-byte length, a 4-byte type, its data and a 4-byte CRC, hence 12 plus
        // the length.
        for (int i = 8; i < b.Length; i += 12 + BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(i)))
        {
            if (Encoding.ASCII.GetString(b, i + 4, 4) == "IDAT")
            {
                // Image data may be split over several IDAT chunks; their contents join into one
                // zlib stream.
                gepackt.Write(b, i + 8, BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(i)));
            }
        }
        gepackt.Position = 0;
        var roh = new MemoryStream();
        new ZLibStream(gepackt, CompressionMode.Decompress).CopyTo(roh);
        var zeilen = roh.ToArray();
        var farben = new Color[breite, hoehe];
        for (int y = 0; y < hoehe; y++)
        {
            // Each row starts with its filter byte; the writer uses filter 0 only.
            Assert.Equal(0, zeilen[y * (1 + 4 * breite)]);
            for (int x = 0; x < breite; x++)
            {
                // Each row holds a filter byte, then four bytes per pixel.
                int i = y * (1 + 4 * breite) + 1 + 4 * x;
                farben[x, y] = new(zeilen[i + 3], zeilen[i], zeilen[i + 1], zeilen[i + 2]);
            }
        }
        return farben;
    }

    /// <summary>Ein Element der Anwendung, das zeichnet, was man ihm gibt.</summary>
    private sealed class Zeichner(Action<DrawingContext> zeichne) : UIElement
    {
        protected override void OnRender(DrawingContext ctx) => zeichne(ctx);
    }

    /// <summary>Ein Element, dessen Layout nie zur Ruhe kommt.</summary>
    private sealed class Unruhig : UIElement
    {
        protected override Size MeasureOverride(Size verfuegbar)
        {
            // Asking for another measure from inside measure keeps the layout from ever settling.
            InvalidateMeasure();
            return default;
        }
    }
}
