/*
 * Writes a PDF 1.4 file to a caller's stream, one object at a time, and records each object's byte
 * offset so that the cross-reference table can be built at the end. Raster pages are written at
 * once as an image, a content stream and a page object. Vector pages are turned into content text
 * by PdfVektor, which calls back into the IPdfMittel members to register images, opacity states,
 * gradients, fonts, glyphs and groups; repeated requests reuse the first result. Glyph codes are
 * known only after font subsetting, so vector content holds placeholders until Schliesse embeds
 * the fonts, writes the deferred pages and groups and the shared resources, and then writes the
 * page tree, catalog, info, xref and trailer.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Wellavik.Global.Fonts;
using Wellavik.Global.Pdf.Fonts;
using Wellavik.Global.Pdf.Objects;
using Wellavik.Global.Pdf.Writer;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Drucken;

/// <summary>
/// Schreibt Seiten in eine PDF-1.4-Datei, von Hand und ohne Fremdpakete. Rasterseiten liegen als
/// FlateDecode-Bild in der Datei, Vektorseiten als Inhaltsstrom mit gemeinsamen Ressourcen und
/// eingebetteten Schriften. Am Ende stehen Querverweistabelle und Trailer.
/// </summary>
/// <remarks>
/// Die Maße kommen in PUNKTEN (pt). Wer eine Seite in Millimetern hat, rechne vorher um.
/// </remarks>
public sealed partial class PdfSchreiber : IPdfMittel
{
    private readonly Stream _ziel;
    private readonly string _titel;

    // Dateiorte der Objekte, Index NUMMER-1. Objekt 1 ist der Katalog, Objekt 2 der Seitenbaum;
    // beide werden erst beim Schliessen geschrieben.
    private readonly List<long> _orte = [0L, 0L];
    // Objektnummern der Seiten in ihrer Reihenfolge.
    private readonly List<int> _seiten = [];
    /// <summary>
    /// Running count of bytes written since the header. Object offsets are measured from the start
    /// of the PDF, not from the stream's absolute position.
    /// </summary>
    private long _ort;
    private bool _geschlossen;

    // Obergrenze gegen versehentlich riesige PDFs.
    public const int MaxMittel = 100_000;

    /// <summary>
    /// Very large bounding box for form XObjects, so the box does not clip their content.
    /// </summary>
    private const string Rahmen = "[-1000000 -1000000 1000000 1000000]";
    /// <summary>
    /// Object number of the one resource dictionary shared by every vector page and group. A value
    /// of 0 means none has been reserved yet. It is reserved on the first vector page or group and
    /// written last in SchreibeAufgeschobenes.
    /// </summary>
    private int _ressourcen;
    // Woerterbuecher der gemeinsamen Seiten-Ressourcen: Name zu Objektnummer.
    private readonly Dictionary<string, int> _xobjekte = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _zustaende = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _verlaufNamen = new(StringComparer.Ordinal);

    // Gemeinsame Mittel: jedes Bild, jede Deckkraft und jeder Verlauf entsteht hoechstens einmal.
    private readonly Dictionary<BitmapSource, string> _bilder = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Key is the fill and stroke opacity in thousandths after clamping, so 0.5 and 0.5004 both map
    /// to (500, …) and share one graphics state.
    /// </summary>
    private readonly Dictionary<(int Fuellung, int Strich), string> _deckkraft = [];
    private readonly Dictionary<GradientBrush, (string Verlauf, string? Maske)> _verlaeufe = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The position in this list is the font's number: it becomes the resource name F0, F1, … and
    /// the index inside glyph placeholders. The set collects the glyph IDs that the subset must
    /// contain.
    /// </summary>
    private readonly List<(TrueTypeFont Schrift, SortedSet<int> Glyphen)> _schriften = [];
    /// <summary>
    /// Caches by object identity. SchriftIndex also merges distinct objects that have identical
    /// font bytes.
    /// </summary>
    private readonly Dictionary<TrueTypeFont, int> _schriftIndex = new(ReferenceEqualityComparer.Instance);

    // Vektorseiten und Gruppen: werden erst beim Schliessen geschrieben, wenn die Glyphencodes
    // der eingebetteten Schriften feststehen.
    private readonly List<(int Nummer, string Inhalt, double B, double H, bool Gruppe)> _aufgeschoben = [];

    /// <param name="ziel">Zum Schreiben offener Datenstrom; wird NICHT geschlossen (das macht der Aufrufer).</param>
    /// <param name="titel">PDF-Titel (Dokumentinfo /Title).</param>
    public PdfSchreiber(Stream ziel, string titel)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        _ziel = ziel;
        _titel = titel ?? "";
        // The second line is a comment of bytes above 127, written through Latin-1, which marks
        // the file as binary.
        Schreibe("%PDF-1.4\n%âãÏÓ\n");
    }

    /// <summary>Zahl der bisher angehaengten Seiten.</summary>
    public int Seiten => _seiten.Count;

    /// <summary>
    /// Haengt eine Rasterseite an: das Bild wird als FlateDecode-RGB-Bild eingebettet und auf
    /// <paramref name="breitePunkte"/> mal <paramref name="hoehePunkte"/> gestreckt.
    /// </summary>
    public void FuegeSeiteHinzu(PixelFlaeche bild, double breitePunkte, double hoehePunkte)
    {
        ArgumentNullException.ThrowIfNull(bild);
        if (_geschlossen)
            throw new InvalidOperationException("Die PDF ist schon geschlossen.");

        // Zahl maps non-finite or non-positive sizes to 1 and caps them at 14400. For example,
        // 841.889764 becomes "841.8898".
        string bs = Zahl(breitePunkte), hs = Zahl(hoehePunkte);

        // The pixels are compressed before the object number is reserved, so that the /Length
        // below is the compressed size.
        byte[] iw = Packe(bild);
        int nBild = Neu();
        Beginne(nBild);
        Schreibe($"<< /Type /XObject /Subtype /Image /Width {bild.Breite} /Height {bild.Hoehe} /ColorSpace /DeviceRGB "
            + $"/BitsPerComponent 8 /Filter /FlateDecode /Length {iw.Length} >>\nstream\n");
        Schreibe(iw);
        Schreibe("\nendstream\nendobj\n");

        // Der Inhalt streckt das Bild auf die ganze Seite.
        string inhalt = $"q {bs} 0 0 {hs} 0 0 cm /Bild Do Q";
        int nInhalt = Neu();
        Beginne(nInhalt);
        // The content is plain ASCII, so its character count equals its byte length.
        Schreibe($"<< /Length {inhalt.Length} >>\nstream\n{inhalt}\nendstream\nendobj\n");
        int nSeite = Neu();
        Beginne(nSeite);
        // Parent 2 is the page tree. It does not exist yet and is written by Schliesse.
        Schreibe($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {bs} {hs}] "
            + $"/Resources << /XObject << /Bild {nBild} 0 R >> >> /Contents {nInhalt} 0 R >>\nendobj\n");
        _seiten.Add(nSeite);
    }

    /// <summary>
    /// Schliesst die PDF: aufgeschobene Objekte, Seitenbaum, Katalog, Dokumentinfo, Querverweistabelle
    /// und Trailer. Der Datenstrom bleibt OFFEN (Aufrufer schliesst).
    /// </summary>
    public void Schliesse()
    {
        // A second call does nothing, so calling Schliesse again is harmless.
        if (_geschlossen)
            return;
        // This check runs before the closed flag is set, so the caller can still add a page and
        // call again.
        if (_seiten.Count == 0)
            throw new InvalidOperationException("Eine PDF braucht mindestens eine Seite.");
        _geschlossen = true;

        // Deferred objects reserve new object numbers for fonts and content streams. They must all
        // be written before the xref count below is taken from _orte.
        SchreibeAufgeschobenes();

        var kids = new StringBuilder();
        foreach (int s in _seiten) kids.Append(s).Append(" 0 R ");
        Beginne(2);
        Schreibe($"<< /Type /Pages /Kids [{kids.ToString().TrimEnd()}] /Count {_seiten.Count} >>\nendobj\n");

        Beginne(1);
        Schreibe("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");

        int nInfo = Neu();
        Beginne(nInfo);
        Schreibe($"<< /Title {Text(_titel)} /Producer (Wellavik.UI) >>\nendobj\n");

        // The xref offset is the byte count before the table, which startxref reports.
        long xref = _ort;
        // The table has a single subsection starting at object 0. Entry 0 is the head of the free
        // list with generation 65535, and it is followed by one 20-byte entry per object: a
        // 10-digit offset, generation 00000 and n.
        var tab = new StringBuilder($"xref\n0 {_orte.Count + 1}\n0000000000 65535 f \n");
        foreach (long o in _orte)
            tab.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        Schreibe(tab.ToString());
        // /Size is the highest object number plus one, which matches the entries above.
        Schreibe($"trailer\n<< /Size {_orte.Count + 1} /Root 1 0 R /Info {nInfo} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        _ziel.Flush();
    }

    /// <summary>
    /// Text als PDF-Zeichenkette: reines ASCII als (..) mit Escapes, alles andere als Hextext
    /// &lt;FEFF..&gt; mit allen UTF-16-Einheiten.
    /// </summary>
    internal static string Text(string s)
    {
        bool ascii = true;
        foreach (char c in s)
            if (c > '~')
                ascii = false;
        var r = new StringBuilder(s.Length + 8);
        if (ascii)
        {
            r.Append('(');
            foreach (char c in s)
            {
                // Parentheses and backslashes are escaped. For example, "Bericht (Q1)" becomes
                // "(Bericht \(Q1\))".
                if (c == '(' || c == ')' || c == '\\')
                    r.Append('\\');
                r.Append(c < ' ' ? ' ' : c); // Steuerzeichen nehmen wir nicht mit
            }
            return r.Append(')').ToString();
        }
        r.Append("<FEFF");
        foreach (char c in s)
            r.Append(((int)(c < ' ' ? ' ' : c)).ToString("X4", CultureInfo.InvariantCulture));
        return r.Append('>').ToString();
    }

    /// <summary>Packt das Bild zeilenweise als RGB mit zlib.</summary>
    private static byte[] Packe(PixelFlaeche bild)
    {
        using var m = new MemoryStream();
        using (var zl = new ZLibStream(m, CompressionLevel.Optimal, true))
        {
            // One row buffer is reused for every row. The rows are written without predictor
            // bytes, which matches a FlateDecode filter without /DecodeParms.
            var zeile = new byte[bild.Breite * 3];
            var px = bild.Pixel;
            for (int y = 0; y < bild.Hoehe; y++)
            {
                int o = y * bild.Breite;
                for (int x = 0; x < bild.Breite; x++)
                {
                    uint p = px[o + x];
                    // For premultiplied ARGB, adding 255-alpha to each channel gives the colour
                    // composited over white. For example, 0x80000000 has a = 127 and becomes gray
                    // 127. Math.Min caps a channel that exceeds its alpha.
                    uint a = 255u - (p >> 24); // über Weiss legen
                    zeile[x * 3] = (byte)Math.Min(255u, ((p >> 16) & 0xFF) + a);
                    zeile[x * 3 + 1] = (byte)Math.Min(255u, ((p >> 8) & 0xFF) + a);
                    zeile[x * 3 + 2] = (byte)Math.Min(255u, (p & 0xFF) + a);
                }
                zl.Write(zeile);
            }
        }
        // The zlib stream is disposed above, which flushes its checksum before the bytes are
        // copied. leaveOpen keeps m readable.
        return m.ToArray();
    }

    /// <summary>PDF-Zahl: auf 14400 gekappt, hoechstens 4 Nachkommastellen, kulturunabhaengig.</summary>
    private static string Zahl(double wert)
    {
        if (!double.IsFinite(wert) || wert <= 0)
            wert = 1;
        double gekappt = Math.Min(wert, 14400);
        // The format "0.####" drops trailing zeros, so 20000 gives "14400" and 595.5 gives
        // "595.5".
        return Math.Round(gekappt, 4).ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>Vergibt die naechste Objektnummer.</summary>
    private int Neu()
    {
        // Object numbers start at 1 and equal the list count after the add. Because slots 1 and 2
        // are reserved, the first call returns 3.
        _orte.Add(0L);
        return _orte.Count;
    }

    /// <summary>Beginnt das Objekt <paramref name="nummer"/> und merkt sich seinen Ort.</summary>
    private void Beginne(int nummer)
    {
        // The offset is recorded before the header "n 0 obj" is written, because the xref must
        // point at that header. The number must already be reserved.
        _orte[nummer - 1] = _ort;
        Schreibe($"{nummer} 0 obj\n");
    }

    /// <summary>Schreibt Text als Latin-1.</summary>
    private void Schreibe(string text) => Schreibe(Encoding.Latin1.GetBytes(text));

    /// <summary>Schreibt Bytes und zaehlt den Ort mit.</summary>
    private void Schreibe(byte[] daten)
    {
        _ziel.Write(daten);
        _ort += daten.Length;
    }

    /// <summary>
    /// Platzhalter einer Glyphe im Inhalt: \u0001 SCHRIFTINDEX:GLYPHE \u0002 - wird beim Schliessen
    /// durch den Code der eingebetteten Schrift ersetzt.
    /// </summary>
    [GeneratedRegex(@"\x01(\d+):(\d+)\x02")]
    private static partial Regex Platzhalter();

    /// <summary>
    /// Haengt eine Vektorseite an. Ihr Inhalt wird erst beim Schliessen geschrieben, wenn die
    /// eingebetteten Schriften feststehen.
    /// </summary>
    public void FuegeVektorSeiteHinzu(DrawingList liste, double breitePunkte, double hoehePunkte)
    {
        ArgumentNullException.ThrowIfNull(liste);
        if (_geschlossen)
            throw new InvalidOperationException("Die PDF ist schon geschlossen.");
        if (_ressourcen == 0)
            _ressourcen = Neu();
        // The page number is reserved now, so the page order in _seiten is fixed. The page object
        // itself is written at close.
        int nSeite = Neu();
        _seiten.Add(nSeite);
        // While PdfVektor renders the page, it calls back into this object. Images, states and
        // gradients are written immediately, ahead of the deferred page.
        _aufgeschoben.Add((nSeite, PdfVektor.Seite(liste, hoehePunkte, this), breitePunkte, hoehePunkte, false));
    }

    string IPdfMittel.Bild(BitmapSource bild)
    {
        // The cache is keyed by instance. Equal pixels held in a different BitmapSource are
        // embedded again.
        if (_bilder.TryGetValue(bild, out var name))
            return name;
        PruefeMittel();
        int breite = bild.PixelWidth, hoehe = bild.PixelHeight;
        var farbe = new byte[breite * hoehe * 3];
        var deckung = new byte[breite * hoehe];
        bool durchsichtig = false;
        ReadOnlySpan<uint> px = bild.Pixels;
        for (int i = 0; i < px.Length; i++)
        {
            uint p = px[i];
            uint a = p >> 24;
            deckung[i] = (byte)a;
            if (a < 255)
                durchsichtig = true;
            // The premultiplied colour is divided back with rounding, (c·255 + a/2)/a. For
            // example, c = 64 and a = 128 give 128. Fully transparent pixels keep colour 0.
            if (a != 0)
            {
                // vormultiplizierte Farbe durch die Deckkraft teilen
                farbe[i * 3] = (byte)Math.Min(255u, (((p >> 16) & 0xFF) * 255 + a / 2) / a);
                farbe[i * 3 + 1] = (byte)Math.Min(255u, (((p >> 8) & 0xFF) * 255 + a / 2) / a);
                farbe[i * 3 + 2] = (byte)Math.Min(255u, ((p & 0xFF) * 255 + a / 2) / a);
            }
        }
        string maske = "";
        // A soft mask holding the alpha channel as gray is written only when some pixel is not
        // fully opaque.
        if (durchsichtig)
        {
            int nMaske = Neu();
            Strom(nMaske, $"/Type /XObject /Subtype /Image /Width {breite} /Height {hoehe} /ColorSpace /DeviceGray /BitsPerComponent 8", deckung);
            maske = $" /SMask {nMaske} 0 R";
        }
        int nBild = Neu();
        Strom(nBild, $"/Type /XObject /Subtype /Image /Width {breite} /Height {hoehe} /ColorSpace /DeviceRGB /BitsPerComponent 8{maske}", farbe);
        // Names are built from the object number, so they are unique within the shared resources.
        name = "Im" + nBild.ToString(CultureInfo.InvariantCulture);
        _xobjekte[name] = nBild;
        return _bilder[bild] = name;
    }

    string IPdfMittel.Deckkraft(double fuellung, double strich)
    {
        var schluessel = ((int)Math.Round(Math.Clamp(fuellung, 0d, 1d) * 1000d), (int)Math.Round(Math.Clamp(strich, 0d, 1d) * 1000d));
        if (_deckkraft.TryGetValue(schluessel, out var name))
            return name;
        PruefeMittel();
        int nZustand = Neu();
        // The written values come from the rounded key, not the raw arguments, so every caller
        // that shares the state sees the same opacity.
        Objekt(nZustand, $"<< /Type /ExtGState /ca {PdfVektor.Z(schluessel.Item1 / 1000d)} /CA {PdfVektor.Z(schluessel.Item2 / 1000d)} >>");
        name = "Gs" + nZustand.ToString(CultureInfo.InvariantCulture);
        _zustaende[name] = nZustand;
        return _deckkraft[schluessel] = name;
    }

    string IPdfMittel.Verlauf(GradientBrush pinsel, out string? maske)
    {
        if (_verlaeufe.TryGetValue(pinsel, out var bekannt))
        {
            maske = bekannt.Maske;
            return bekannt.Verlauf;
        }
        PruefeMittel();
        var stopps = Stopps(pinsel);
        // A linear brush maps its start and end points to axial coordinates. Any other brush
        // becomes a radial shading from radius 0 to 1 around the origin, and the user space must
        // place that unit circle.
        string art = pinsel is LinearGradientBrush linear
            ? $"/ShadingType 2 /Coords [{PdfVektor.Z(linear.StartPoint.X)} {PdfVektor.Z(linear.StartPoint.Y)} {PdfVektor.Z(linear.EndPoint.X)} {PdfVektor.Z(linear.EndPoint.Y)}]"
            : "/ShadingType 3 /Coords [0 0 0 0 0 1]";
        int nVerlauf = Neu();
        string farbFunktion = Funktion(stopps, c => $"{PdfVektor.Z(c.R / 255d)} {PdfVektor.Z(c.G / 255d)} {PdfVektor.Z(c.B / 255d)}");
        Objekt(nVerlauf, $"<< {art} /ColorSpace /DeviceRGB /Function {farbFunktion} /Extend [true true] >>");
        string name = "Sh" + nVerlauf.ToString(CultureInfo.InvariantCulture);
        _verlaufNamen[name] = nVerlauf;

        maske = null;
        bool durchsichtig = false;
        // An opacity mask is needed only when some stop has alpha below 255.
        foreach (var (_, farbe) in stopps)
            durchsichtig |= farbe.A < 255;
        if (durchsichtig)
        {
            // Deckkraft als Graustufenverlauf in einer Luminanzmaske.
            int nDeckung = Neu();
            string deckFunktion = Funktion(stopps, c => PdfVektor.Z(c.A / 255d));
            Objekt(nDeckung, $"<< {art} /ColorSpace /DeviceGray /Function {deckFunktion} /Extend [true true] >>");
            // For a radial brush, the mask form scales the unit circle by the brush radii and
            // moves it to the centre. A linear shading already carries its own coordinates.
            string lage = pinsel is RadialGradientBrush radial
                ? $"{PdfVektor.Z(radial.RadiusX)} 0 0 {PdfVektor.Z(radial.RadiusY)} {PdfVektor.Z(radial.Center.X)} {PdfVektor.Z(radial.Center.Y)} cm "
                : "";
            int nForm = Neu();
            // A luminosity soft mask requires a transparency group with a gray colour space. The
            // form paints the alpha shading, named S locally, with the sh operator.
            Strom(nForm, $"/Type /XObject /Subtype /Form /BBox {Rahmen} /Group << /S /Transparency /CS /DeviceGray >> /Resources << /Shading << /S {nDeckung} 0 R >> >>",
                Encoding.ASCII.GetBytes(lage + "/S sh"));
            int nZustand = Neu();
            // The caller receives the name of this graphics state through maske and can apply it
            // alongside the colour shading.
            Objekt(nZustand, $"<< /Type /ExtGState /SMask << /S /Luminosity /G {nForm} 0 R >> >>");
            maske = "Gs" + nZustand.ToString(CultureInfo.InvariantCulture);
            _zustaende[maske] = nZustand;
        }
        _verlaeufe[pinsel] = (name, maske);
        return name;
    }

    string IPdfMittel.Schrift(TrueTypeFont schrift) => "F" + SchriftIndex(schrift).ToString(CultureInfo.InvariantCulture);

    string IPdfMittel.Glyphe(TrueTypeFont schrift, int glyphe)
    {
        int index = SchriftIndex(schrift);
        // The unsigned comparison also rejects negative IDs. For example, -1 becomes a huge value,
        // and both it and IDs at or above GlyphCount map to glyph 0.
        int g = (uint)glyphe < (uint)schrift.GlyphCount ? glyphe : 0;
        _schriften[index].Glyphen.Add(g);
        // The glyph is recorded for the subset, and a placeholder is returned that
        // SchreibeAufgeschobenes replaces with the real code.
        return $"\u0001{index}:{g}\u0002";
    }

    string IPdfMittel.Gruppe(string inhalt)
    {
        PruefeMittel();
        if (_ressourcen == 0)
            _ressourcen = Neu();
        int nGruppe = Neu();
        // Group content is deferred like a vector page because it can contain glyph placeholders.
        // Width and height are unused for groups.
        _aufgeschoben.Add((nGruppe, inhalt, 0, 0, true));
        string name = "Fm" + nGruppe.ToString(CultureInfo.InvariantCulture);
        _xobjekte[name] = nGruppe;
        return name;
    }

    private int SchriftIndex(TrueTypeFont schrift)
    {
        if (_schriftIndex.TryGetValue(schrift, out int bekannt))
            return bekannt;
        // Gleiche Schriftdaten in verschiedenen Objekten teilen sich einen Eintrag.
        for (int i = 0; i < _schriften.Count; i++)
            if (_schriften[i].Schrift.Bytes.Length == schrift.Bytes.Length
                && _schriften[i].Schrift.Bytes.Span.SequenceEqual(schrift.Bytes.Span))
                return _schriftIndex[schrift] = i;
        bekannt = _schriften.Count;
        // Glyph 0 is always part of the subset, which is also where out-of-range glyphs are sent.
        var glyphen = new SortedSet<int> { 0 }; // .notdef immer dabei
        _schriften.Add((schrift, glyphen));
        return _schriftIndex[schrift] = bekannt;
    }

    private void PruefeMittel()
    {
        // The check counts object slots, not calls. With MaxMittel at 100 000, more than 400 000
        // reserved objects cause an exception before a new resource is created.
        if (_orte.Count > MaxMittel * 4)
            throw new InvalidOperationException($"Die PDF hätte mehr als {MaxMittel} Mittel.");
    }

    /// <summary>
    /// Bettet die Schriften ein und schreibt danach die aufgeschobenen Seiten und Gruppen mit den
    /// echten Glyphencodes sowie das gemeinsame Ressourcenwoerterbuch.
    /// </summary>
    private void SchreibeAufgeschobenes()
    {
        // No vector page or group was added, so there is nothing deferred to write.
        if (_ressourcen == 0)
            return;
        var codes = new Dictionary<int, int>[_schriften.Count];
        var schriftNummern = new int[_schriften.Count];
        for (int i = 0; i < _schriften.Count; i++)
        {
            var (schrift, glyphen) = _schriften[i];
            // The embedder receives the next free object number and numbers its own objects from
            // there.
            var ergebnis = FontEmbedder.Embed(schrift, glyphen, _orte.Count + 1, true, null);
            // _orte is padded so that every number up to the embedder's last one has a slot before
            // Beginne records it.
            while (_orte.Count < ergebnis.NextObjectNumber - 1)
                _orte.Add(0L);
            foreach (var (kennung, objekt) in ergebnis.Objects)
            {
                Beginne(kennung.Number);
                Schreibe(PdfObjectWriter.ToBytes(objekt));
                Schreibe("\nendobj\n");
            }
            // The Type0 font object is the one the /Font entry F{i} must reference.
            schriftNummern[i] = ((PdfReference)ergebnis.Type0Reference).Id.Number;
            codes[i] = new Dictionary<int, int>(ergebnis.GlyphMap);
        }

        foreach (var (nummer, inhalt, breite, hoehe, gruppe) in _aufgeschoben)
        {
            byte[] daten = Encoding.Latin1.GetBytes(Platzhalter().Replace(inhalt, m =>
            {
                int schrift = int.Parse(m.Groups[1].ValueSpan, CultureInfo.InvariantCulture);
                int glyphe = int.Parse(m.Groups[2].ValueSpan, CultureInfo.InvariantCulture);
                int code = codes[schrift].TryGetValue(glyphe, out int c) ? c : 0;
                return "<" + code.ToString("X4", CultureInfo.InvariantCulture) + ">";
            }));
            if (gruppe)
            {
                // The group is written under the number Gruppe reserved, as a form that uses the
                // shared resources.
                Strom(nummer, $"/Type /XObject /Subtype /Form /BBox {Rahmen} /Group << /S /Transparency >> /Resources {_ressourcen} 0 R", daten);
            }
            else
            {
                // Only the content stream gets a new number now. The page object keeps the number
                // reserved when the page was added, so the page order stays intact.
                int nInhalt = Neu();
                Strom(nInhalt, "", daten);
                Objekt(nummer, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Zahl(breite)} {Zahl(hoehe)}] /Resources {_ressourcen} 0 R /Contents {nInhalt} 0 R >>");
            }
        }

        var r = new StringBuilder("<< /ProcSet [/PDF /Text /ImageB /ImageC]");
        // The font names F0, F1, … match the names that Schrift handed out.
        Liste(r, "/Font", Enumerable.Range(0, _schriften.Count)
            .Select(i => ("F" + i.ToString(CultureInfo.InvariantCulture), schriftNummern[i])));
        Liste(r, "/XObject", _xobjekte.Select(e => (e.Key, e.Value)));
        Liste(r, "/ExtGState", _zustaende.Select(e => (e.Key, e.Value)));
        Liste(r, "/Shading", _verlaufNamen.Select(e => (e.Key, e.Value)));
        Objekt(_ressourcen, r.Append(" >>").ToString());
    }

    /// <summary>Haengt ein Teilwoerterbuch der Ressourcen an, falls es Eintraege hat.</summary>
    private static void Liste(StringBuilder r, string art, IEnumerable<(string Name, int Ref)> eintraege)
    {
        // The entries are collected first so that an empty category is left out entirely.
        var alle = eintraege.ToList();
        if (alle.Count == 0)
            return;
        r.Append(' ').Append(art).Append(" <<");
        foreach (var (name, num) in alle)
            r.Append(" /").Append(name).Append(' ').Append(num).Append(" 0 R");
        r.Append(" >>");
    }

    /// <summary>Stopps eines Verlaufes, geordnet, im Bereich 0–1, mit Stopps an beiden Enden.</summary>
    private static List<(double Stelle, Color Farbe)> Stopps(GradientBrush pinsel)
    {
        var s = new List<(double Stelle, Color Farbe)>();
        foreach (var st in pinsel.Stops)
            s.Add((double.IsFinite(st.Offset) ? Math.Clamp(st.Offset, 0d, 1d) : 0d, st.Color));
        s.Sort(static (a, b) => a.Stelle.CompareTo(b.Stelle));
        // A brush without stops gets a single stop in the default Color.
        if (s.Count == 0)
            s.Add((0, default));
        // Ends are padded with copies of the outer colours. For example, stops at 0.2 red and 0.7
        // blue become 0 red, 0.2 red, 0.7 blue and 1 blue.
        if (s[0].Stelle > 0)
            s.Insert(0, (0, s[0].Farbe));
        if (s[^1].Stelle < 1)
            s.Add((1, s[^1].Farbe));
        if (s.Count == 1)
            s.Add((1, s[0].Farbe));
        return s;
    }

    /// <summary>PDF-Funktion eines Verlaufes: eine lineare Funktion je Abschnitt zwischen zwei Stopps.</summary>
    private static string Funktion(List<(double Stelle, Color Farbe)> stopps, Func<Color, string> werte)
    {
        string Linear(Color a, Color b) =>
            $"<< /FunctionType 2 /Domain [0 1] /C0 [{werte(a)}] /C1 [{werte(b)}] /N 1 >>";
        // Two stops need only one exponential function with N 1, which is linear. More stops are
        // stitched with type 3, with the inner stop positions as /Bounds and each segment encoded
        // to 0–1.
        if (stopps.Count == 2)
            return Linear(stopps[0].Farbe, stopps[1].Farbe);
        var e = new StringBuilder();
        var grenzen = new StringBuilder();
        var kodierung = new StringBuilder();
        double grenze = 0;
        for (int i = 0; i + 1 < stopps.Count; i++)
        {
            e.Append(Linear(stopps[i].Farbe, stopps[i + 1].Farbe)).Append(' ');
            kodierung.Append("0 1 ");
            if (i + 2 < stopps.Count)
            {
                // Grenzen muessen streng steigen
                grenze = Math.Max(stopps[i + 1].Stelle, grenze + 1e-6);
                grenzen.Append(PdfVektor.Z(Math.Min(grenze, 1d))).Append(' ');
            }
        }
        return $"<< /FunctionType 3 /Domain [0 1] /Functions [{e.ToString().TrimEnd()}] /Bounds [{grenzen.ToString().TrimEnd()}] /Encode [{kodierung.ToString().TrimEnd()}] >>";
    }

    /// <summary>Schreibt ein ganzes Objekt.</summary>
    private void Objekt(int nummer, string inhalt)
    {
        Beginne(nummer);
        Schreibe(inhalt);
        Schreibe("\nendobj\n");
    }

    /// <summary>Schreibt ein Stromobjekt, mit zlib gepackt.</summary>
    private void Strom(int nummer, string kopf, byte[] daten)
    {
        using var m = new MemoryStream();
        // The data is compressed before the object begins, so /Length can give the compressed
        // size. Disposing zlib flushes everything into m.
        using (var zl = new ZLibStream(m, CompressionLevel.Optimal, true))
            zl.Write(daten);
        Beginne(nummer);
        // An empty header leaves out the extra space before /Filter.
        Schreibe($"<< {kopf}{(kopf.Length > 0 ? " " : "")}/Filter /FlateDecode /Length {m.Length} >>\nstream\n");
        // Only the used part of the buffer is written, not its spare capacity.
        Schreibe(m.GetBuffer().AsSpan(0, (int)m.Length).ToArray());
        Schreibe("\nendstream\nendobj\n");
    }
}
