/*
 * Checks the PDF print path as a whole and in parts. The first test prints two Blatt pages through
 * the window's print service and parses the bytes back: the cross-reference offsets, the page
 * tree, the embedded subset font and its ToUnicode map. That map turns the glyph codes in each
 * page's content stream back into the page text. Two tests feed PdfVektor.Seite directly with a
 * recording Mittel, so color choice, skipped parts and group forms show up in the operators and
 * the resource calls. The last test checks that cancellation stops a job between pages.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Wellavik.Global.Fonts;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Drucken;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Hosts.Tests;

public class DruckTests
{
    /// <summary>
    /// Shared by Blatt and the color test; the text checks rely on this font file being present.
    /// </summary>
    internal static readonly TrueTypeFont Schrift = TrueTypeFont.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");

    [Fact]
    public async Task DruckenGibtVektorPdfMitEingebetteterSchrift()
    {
        var knopf = new Flaeche(Color.FromRgb(255, 255, 255));
        // The print callback set before opening returns true, and the assertion on DruckeAsync
        // below relies on that.
        var (_, _, f, _) = Aufbau.Oeffne(knopf, vorher: f => f.BeiDrucken = _ => true);
        // Two pages; the index is zero-based, so the factory gives the texts Seite 1 and Seite 2.
        var auftrag = new Druckauftrag("Bericht", 2, i => new Blatt($"Seite {i + 1}: Grüße"));
        Assert.True(await EingabeVerwaltung.Von(knopf)!.Druckdienst!.DruckeAsync(auftrag));

        // Latin1 maps each byte to exactly one char, so string indexes below equal byte offsets in
        // the file.
        var pdf = Encoding.Latin1.GetString(Assert.Single(f.Gedruckt).Pdf);
        Assert.StartsWith("%PDF-1.4", pdf);
        // The number after startxref is the byte offset of the xref table; everything from there
        // to the end is taken.
        var xref = pdf[int.Parse(Regex.Match(pdf, @"startxref\n(\d+)\n%%EOF\n$").Groups[1].Value)..];
        // In-use entries are a ten-digit offset, a generation and n, read in table order up to the
        // trailer.
        var orte = Regex.Matches(xref[..xref.IndexOf("trailer")], @"(\d{10}) \d{5} n ").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        // The header counts object 0, the free entry, plus each in-use entry: three objects give 0
        // 4.
        Assert.Matches($@"^xref\n0 {orte.Count + 1}\n", xref);
        // Each offset must land on its own object header, or readers have to rebuild the table.
        Assert.All(orte.Index(), o => Assert.StartsWith($"{o.Index + 1} 0 obj\n", pdf[o.Item..]));
        // Singleline lets a body span lines, and the lazy match stops at the first endobj; bodies
        // are keyed by object number.
        var objekte = Regex.Matches(pdf, @"(\d+) 0 obj\n(.*?)\nendobj", RegexOptions.Singleline)
            .ToDictionary(m => int.Parse(m.Groups[1].Value), m => m.Groups[2].Value);
        Assert.Matches(@"/Type /Pages /Kids \[\d+ 0 R \d+ 0 R\] /Count 2 ", pdf);
        // Six capital letters and a plus sign make up the tag of a subset font.
        Assert.Matches(@"/BaseFont /[A-Z]{6}\+DejaVuSans ", pdf);
        Assert.Contains("/FontFile2 ", pdf);

        // The ToUnicode stream is compressed, so it is inflated before its bfchar entries are
        // read.
        var cmap = Entpacke(objekte[Verweis(pdf, "ToUnicode")]);
        // Each bfchar line maps a four-digit glyph code to UTF-16BE hex; an entry <0041> <00FC>
        // would map code 0041 to ü.
        var zeichen = Regex.Matches(cmap[cmap.IndexOf("beginbfchar")..], @"<([0-9A-F]{4})> <([0-9A-F]+)>")
            .ToDictionary(m => m.Groups[1].Value, m => Encoding.BigEndianUnicode.GetString(Convert.FromHexString(m.Groups[2].Value)));
        // The space after Page keeps the /Pages object out; each page's Contents reference is
        // followed and inflated.
        var seiten = objekte.Values.Where(o => o.StartsWith("<< /Type /Page ")).Select(o => Entpacke(objekte[Verweis(o, "Contents")])).ToList();
        // Each Tj shows one glyph code; looking every code up in the map must give back the page
        // text, ü and ß included.
        Assert.Equal(["Seite 1: Grüße", "Seite 2: Grüße"],
            seiten.Select(s => string.Concat(Regex.Matches(s, @"<([0-9A-F]{4})> Tj").Select(m => zeichen[m.Groups[1].Value]))));
        // Fill, stroke, gradient, image and the transparency group all reach the page.
        Assert.All(["h\nf Q", "S Q", " sh Q", "/Im", "/Fm"], s => Assert.Contains(s, seiten[0]));
    }

    [Fact]
    public void FarbeNimmtVollfarbeErstenFarbhaltOderNichts()
    {
        var m = new Mittel();
        var inhalt = Seite(m, ctx =>
        {
            var quadrat = PathGeometry.Rechteck(new(0, 0, 10, 10));
            // The blue stop at offset 1 is listed first, the green one at offset 0 second.
            var verlauf = new LinearGradientBrush([new(Color.FromRgb(0, 0, 255), 1), new(Color.FromRgb(0, 255, 0), 0)], new(0, 0), new(10, 0));
            ctx.DrawGeometry(new SolidColorBrush(Color.FromRgb(255, 0, 0)), new Pen(verlauf, 2), quadrat);
            // No fill and a pen with a stopless gradient; this reaches the resources as opacity 1
            // for fill and 0 for stroke.
            ctx.DrawGeometry(null, new Pen(new LinearGradientBrush([], new(0, 0), new(1, 0)), 1), quadrat);
            // With a null brush for the glyphs, neither BT nor a font resource may appear.
            ctx.DrawGlyphs(Schrift, 10, [36], [new(0, 10)], null!);
        });
        Assert.Contains("1 0 0 rg", inhalt);
        // The first stop in list order counts, not the one at offset 0.
        Assert.Contains("0 0 1 RG", inhalt);
        // A gradient without stops strokes fully transparent; text without a brush writes nothing.
        Assert.Contains("/D1/0 gs", inhalt);
        Assert.DoesNotContain("BT", inhalt);
        // Solid and gradient colors need no resource, so only the opacity state for the empty
        // gradient is requested: no Sh and no F.
        Assert.Equal(["D1/0"], m.Aufrufe);
    }

    [Fact]
    public void DeckkraftNullUndZuTiefesWerdenUebergangen()
    {
        var m = new Mittel();
        var rot = new SolidColorBrush(Color.FromRgb(255, 0, 0));
        var gruen = new SolidColorBrush(Color.FromRgb(0, 255, 0));
        var r = new Rect(0, 0, 5, 5);
        var inhalt = Seite(m, ctx =>
        {
            // Opacity 0 skips everything up to its matching Pop.
            ctx.PushOpacity(0);
            // A push under a skipped part gets its own entry, so its pop does not end the skipping.
            ctx.PushTransform(Matrix.Verschiebung(3, 3));
            ctx.Pop();
            ctx.DrawRectangle(rot, null, r);
            ctx.Pop();
            ctx.PushOpacity(0.5);
            ctx.DrawRectangle(gruen, null, r);
            ctx.Pop();
            // These pushes fill the allowed depth, so the clip pushed next is too deep and is
            // passed over with the red rectangle under it.
            for (var i = 0; i < PdfVektor.MaxTiefe; i++) ctx.PushTransform(Matrix.Identity);
            ctx.PushClip(PathGeometry.Rechteck(r));
            ctx.DrawRectangle(rot, null, r);
            // This Pop takes the skipped clip's entry; the green rectangle after it is still
            // drawn, inside the open transforms.
            ctx.Pop();
            ctx.DrawRectangle(gruen, null, r);
        });
        Assert.DoesNotContain("1 0 0 rg", inhalt);
        // The transform pushed inside the skipped part writes nothing.
        Assert.DoesNotContain("3 3 cm", inhalt);
        Assert.DoesNotContain("W n", inhalt);
        // The half-transparent content goes into one group form, drawn once with its opacity.
        Assert.Equal("D0.5/0.5", m.Aufrufe[0]);
        Assert.Matches(@"^Fm:q 0 1 0 rg\n", m.Aufrufe[1]);
        Assert.Contains("q /D0.5/0.5 gs /Fm Do Q\n", inhalt);
        // The half-transparent green sits only in the group content held by Mittel, so the one
        // green fill on the page is the rectangle drawn last.
        Assert.Single(Regex.Matches(inhalt, "0 1 0 rg"));
        // The pushes left open at the end are all closed.
        Assert.Equal(Regex.Count(inhalt, @"\bq\b"), Regex.Count(inhalt, @"\bQ\b"));
    }

    [Fact]
    public async Task AbbruchGreiftZwischenDenSeiten()
    {
        using var abbruch = new CancellationTokenSource();
        var gebaut = 0;
        // The factory cancels while the first page is being built, so the cancellation is seen
        // only after that page.
        var auftrag = new Druckauftrag("Abbruch", 3, _ =>
        {
            gebaut++;
            abbruch.Cancel();
            return new Flaeche(Color.FromRgb(0, 0, 0));
        });
        // Schreibe runs synchronously and throws instead of returning a canceled task.
        Assert.Throws<OperationCanceledException>(() => PdfDruck.Schreibe(auftrag, new MemoryStream(), abbruch.Token));
        // The page that has started is finished; the next one is never built.
        Assert.Equal(1, gebaut);

        var knopf = new Flaeche(Color.FromRgb(255, 255, 255));
        var (_, _, f, _) = Aufbau.Oeffne(knopf, vorher: f => f.BeiDrucken = _ => true);
        // The token is already canceled here, so the task is canceled at once and the factory is
        // not called again.
        var druck = EingabeVerwaltung.Von(knopf)!.Druckdienst!.DruckeAsync(auftrag, abbruch.Token);
        Assert.True(druck.IsCanceled);
        await Assert.ThrowsAsync<TaskCanceledException>(() => druck);
        Assert.Empty(f.Gedruckt);
        Assert.Equal(1, gebaut);
    }

    /// <summary>
    /// Records the drawing into a fresh context and turns its closed content into page operators
    /// through the given Mittel.
    /// </summary>
    private static string Seite(Mittel m, Action<DrawingContext> zeichne)
    {
        var ctx = new DrawingContext();
        zeichne(ctx);
        return PdfVektor.Seite(ctx.Close(), 100, m);
    }

    /// <summary>
    /// Returns N from the first /key N 0 R; without a match int.Parse gets an empty string and
    /// throws.
    /// </summary>
    private static int Verweis(string s, string schluessel) => int.Parse(Regex.Match(s, $@"/{schluessel} (\d+) 0 R").Groups[1].Value);

    /// <summary>
    /// Takes the bytes between stream and the last endstream and inflates them as zlib data; Latin1
    /// keeps every byte unchanged both ways.
    /// </summary>
    private static string Entpacke(string objekt)
    {
        var start = objekt.IndexOf("stream\n") + 7;
        using var z = new ZLibStream(new MemoryStream(Encoding.Latin1.GetBytes(objekt[start..objekt.LastIndexOf("\nendstream")])), CompressionMode.Decompress);
        return new StreamReader(z, Encoding.Latin1).ReadToEnd();
    }

    /// <summary>Merkt sich, welche Mittel eine Seite anlegt.</summary>
    private sealed class Mittel : IPdfMittel
    {
        /// <summary>
        /// Resource names in the order PdfVektor requested them; a group entry carries its content
        /// after Fm:.
        /// </summary>
        public List<string> Aufrufe { get; } = [];

        public string Bild(BitmapSource bild) => Merke("Im");
        /// <summary>
        /// The invariant culture writes 0.5 with a dot, giving D0.5/0.5.
        /// </summary>
        public string Deckkraft(double fuellung, double strich) => Merke(string.Create(CultureInfo.InvariantCulture, $"D{fuellung}/{strich}"));

        public string Verlauf(GradientBrush pinsel, out string maske)
        {
            maske = null!;
            return Merke("Sh");
        }

        public string Schrift(TrueTypeFont schrift) => Merke("F");
        /// <summary>
        /// Not recorded; glyph 36 becomes &lt;0024&gt;, four uppercase hex digits as the Tj pattern
        /// expects.
        /// </summary>
        public string Glyphe(TrueTypeFont schrift, int glyphe) => $"<{glyphe:X4}>";

        public string Gruppe(string inhalt)
        {
            Aufrufe.Add("Fm:" + inhalt);
            return "Fm";
        }

        private string Merke(string name)
        {
            Aufrufe.Add(name);
            return name;
        }
    }
}

/// <summary>Eine Druckseite der Anwendung: Fläche, Umriss, Verlauf, Bild, halb durchsichtige Gruppe und eine Zeile Text.</summary>
internal sealed class Blatt(string text) : UIElement
{
    protected override void OnRender(DrawingContext ctx)
    {
        var schwarz = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        ctx.DrawRectangle(new SolidColorBrush(Color.FromRgb(200, 0, 0)), null, new(40, 40, 200, 100));
        // A closed triangle outline: Close takes no point, so three points serve four verbs.
        ctx.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(0, 0, 200)), 4),
            new([PathVerb.Move, PathVerb.Line, PathVerb.Line, PathVerb.Close], [new(300, 40), new(500, 140), new(300, 140)]));
        // Opaque green fading to green with alpha 0 across a band 460 wide.
        ctx.DrawRectangle(new LinearGradientBrush([new(Color.FromRgb(0, 150, 0), 0), new(Color.FromArgb(0, 0, 150, 0), 1)], new(40, 0), new(500, 0)),
            null, new(40, 170, 460, 60));
        // A 2×2 bitmap scaled into a 100×100 square; it becomes the /Im resource.
        ctx.DrawImage(new BitmapSource(2, 2, [0xFFFF0000, 0xFF00FF00, 0xFF0000FF, 0x80000000]), new(40, 260, 100, 100));
        // The squares overlap: as one group the overlap stays as light as the rest.
        ctx.PushOpacity(0.5);
        ctx.DrawRectangle(schwarz, null, new(200, 260, 100, 100));
        ctx.DrawRectangle(schwarz, null, new(250, 310, 100, 100));
        ctx.Pop();
        // The text line whose glyph codes the first test maps back through ToUnicode.
        Textsatz.Zeichne(ctx, DruckTests.Schrift, 24, text, new(40, 440), schwarz);
    }
}
