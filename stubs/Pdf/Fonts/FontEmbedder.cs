// Replacement of the outside library Wellavik.Global (not available here): embeds TrueType fonts as Type0/CIDFontType2 PDF fonts.
using System.Globalization;
using System.Text;
using Wellavik.Global.Fonts;
using Wellavik.Global.Pdf.Objects;

namespace Wellavik.Global.Pdf.Fonts;

/// <summary>The PDF objects of an embedded font.</summary>
/// <param name="Objects">Indirect objects to write, numbered consecutively.</param>
/// <param name="NextObjectNumber">First object number not used by <paramref name="Objects"/>.</param>
/// <param name="Type0Reference">A <see cref="PdfReference"/> to the Type0 font for page resources.</param>
/// <param name="GlyphMap">Glyph id → two-byte character code used in content streams.</param>
public sealed record FontEmbedResult(
    IReadOnlyList<(PdfObjectId Id, PdfObject Object)> Objects,
    int NextObjectNumber,
    PdfObject Type0Reference,
    IReadOnlyDictionary<int, int> GlyphMap);

/// <summary>Embeds a TrueType font as a Type0 font with Identity-H encoding.</summary>
public static class FontEmbedder
{
    private const int BfCharBlock = 100;

    /// <summary>
    /// Creates Type0 font, CIDFontType2, font descriptor, font file and ToUnicode CMap as objects
    /// <paramref name="firstObjectNumber"/> … +4. Character codes equal glyph ids.
    /// </summary>
    /// <param name="font">The font to embed.</param>
    /// <param name="glyphs">Used glyph ids, 0 among them.</param>
    /// <param name="firstObjectNumber">Number of the first object to create.</param>
    /// <param name="subset">Embed only the used glyph outlines (with a subset tag in the font name).</param>
    /// <param name="fontName">PostScript name; null uses the family name without spaces.</param>
    public static FontEmbedResult Embed(TrueTypeFont font, SortedSet<int> glyphs, int firstObjectNumber, bool subset, string? fontName)
    {
        int[] used = [.. glyphs];

        string name = fontName ?? font.FamilyName.Replace(" ", "", StringComparison.Ordinal);
        if (subset) name = SubsetTag(used) + "+" + name;
        var ids = Enumerable.Range(firstObjectNumber, 5).Select(n => new PdfObjectId(n)).ToArray();
        var refs = ids.Select(id => new PdfReference(id)).ToArray();
        double scale = 1000.0 / font.UnitsPerEm;
        PdfNumber Scaled(int units) => new((long)Math.Round(units * scale));

        var type0 = new PdfDictionary
        {
            ["Type"] = new PdfName("Font"),
            ["Subtype"] = new PdfName("Type0"),
            ["BaseFont"] = new PdfName(name),
            ["Encoding"] = new PdfName("Identity-H"),
            ["DescendantFonts"] = new PdfArray([refs[1]]),
            ["ToUnicode"] = refs[4],
        };
        var cidFont = new PdfDictionary
        {
            ["Type"] = new PdfName("Font"),
            ["Subtype"] = new PdfName("CIDFontType2"),
            ["BaseFont"] = new PdfName(name),
            ["CIDSystemInfo"] = new PdfDictionary
            {
                ["Registry"] = new PdfString("Adobe"),
                ["Ordering"] = new PdfString("Identity"),
                ["Supplement"] = new PdfNumber(0),
            },
            ["FontDescriptor"] = refs[2],
            ["DW"] = new PdfNumber(1000),
            ["W"] = Widths(used, g => Scaled(font.GetAdvanceWidth(g))),
            ["CIDToGIDMap"] = new PdfName("Identity"),
        };
        var box = font.Bounds;
        var descriptor = new PdfDictionary
        {
            ["Type"] = new PdfName("FontDescriptor"),
            ["FontName"] = new PdfName(name),
            ["Flags"] = new PdfNumber(32),
            ["FontBBox"] = new PdfArray([Scaled(box.XMin), Scaled(box.YMin), Scaled(box.XMax), Scaled(box.YMax)]),
            ["ItalicAngle"] = new PdfNumber(0),
            ["Ascent"] = Scaled(font.Ascender),
            ["Descent"] = Scaled(font.Descender),
            ["CapHeight"] = Scaled(font.CapHeight),
            ["StemV"] = new PdfNumber(80),
            ["FontFile2"] = refs[3],
        };
        byte[] fontFile = subset ? TrueTypeSubsetter.Subset(font, used) : font.Bytes.ToArray();
        var fontStream = PdfStream.Compressed(fontFile, new PdfDictionary { ["Length1"] = new PdfNumber(fontFile.Length) });
        var toUnicode = PdfStream.Compressed(Encoding.ASCII.GetBytes(ToUnicodeCMap(font, used)));

        return new FontEmbedResult(
            [(ids[0], type0), (ids[1], cidFont), (ids[2], descriptor), (ids[3], fontStream), (ids[4], toUnicode)],
            firstObjectNumber + ids.Length,
            refs[0],
            used.ToDictionary(g => g, g => g));
    }

    /// <summary>The /W array: runs of consecutive glyph ids as <c>first [w1 w2 …]</c>.</summary>
    private static PdfArray Widths(int[] used, Func<int, PdfNumber> width)
    {
        var result = new PdfArray();
        for (int i = 0; i < used.Length;)
        {
            var run = new PdfArray();
            int first = used[i];
            do run.Add(width(used[i++]));
            while (i < used.Length && used[i] == used[i - 1] + 1);
            result.Add(new PdfNumber(first));
            result.Add(run);
        }
        return result;
    }

    /// <summary>Six letters A–Z derived from the glyph set (FNV-1a hash).</summary>
    private static string SubsetTag(int[] used)
    {
        ulong hash = 14695981039346656037UL;
        foreach (int glyph in used)
            hash = (hash ^ (uint)glyph) * 1099511628211UL;
        var tag = new char[6];
        for (int i = 0; i < tag.Length; i++, hash /= 26) tag[i] = (char)('A' + (int)(hash % 26));
        return new string(tag);
    }

    private static string ToUnicodeCMap(TrueTypeFont font, int[] used)
    {
        var entries = new List<string>();
        foreach (int glyph in used)
        {
            int codePoint = font.GetCodePoint(glyph);
            if (codePoint < 0) continue;
            var utf16 = Encoding.BigEndianUnicode.GetBytes(new Rune(codePoint).ToString());
            entries.Add(string.Create(CultureInfo.InvariantCulture, $"<{glyph:X4}> <{Convert.ToHexString(utf16)}>"));
        }
        var text = new StringBuilder();
        text.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n")
            .Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n")
            .Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n")
            .Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        foreach (var block in entries.Chunk(BfCharBlock))
        {
            text.Append(CultureInfo.InvariantCulture, $"{block.Length} beginbfchar\n");
            foreach (string entry in block) text.Append(entry).Append('\n');
            text.Append("endbfchar\n");
        }
        text.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return text.ToString();
    }
}
