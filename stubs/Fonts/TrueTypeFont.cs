// Replacement of the outside library Wellavik.Global (not available here): TrueType font parsing (tables, cmap, metrics, glyph outlines).
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.Global.Fonts;

/// <summary>Drawing command of a glyph outline; see <see cref="TrueTypeFont.GetOutline"/>.</summary>
public enum OutlineVerb : byte
{
    /// <summary>Starts a contour; takes one point.</summary>
    MoveTo,
    /// <summary>Straight line; takes one point.</summary>
    LineTo,
    /// <summary>Quadratic Bézier; takes two points (control, end).</summary>
    QuadTo,
    /// <summary>Closes the current contour; takes no point.</summary>
    Close,
}

/// <summary>A point of a glyph outline in font units, y pointing up.</summary>
public readonly record struct OutlinePoint(float X, float Y);

/// <summary>A parsed TrueType font with glyf outlines.</summary>
public sealed class TrueTypeFont
{
    private readonly Dictionary<string, (int Offset, int Length)> _tables = [];
    private readonly bool _longLoca;
    private readonly int _cmapOffset = -1;
    private readonly int _cmapFormat;
    private int[]? _codePoints;

    /// <summary>Parses a font from its file bytes.</summary>
    public TrueTypeFont(ReadOnlyMemory<byte> data)
    {
        Bytes = data;
        var s = data.Span;
        int count = U16(s, 4);
        for (int i = 0; i < count && 12 + i * 16 + 16 <= s.Length; i++)
        {
            int rec = 12 + i * 16;
            long offset = U32(s, rec + 8), length = U32(s, rec + 12);
            if (offset + length <= s.Length)
                _tables[Encoding.ASCII.GetString(s.Slice(rec, 4))] = ((int)offset, (int)length);
        }
        var head = Table("head");
        UnitsPerEm = U16(head, 18);
        Bounds = (I16(head, 36), I16(head, 38), I16(head, 40), I16(head, 42));
        _longLoca = I16(head, 50) != 0;
        GlyphCount = U16(Table("maxp"), 4);
        var hhea = Table("hhea");
        Ascender = I16(hhea, 4);
        Descender = I16(hhea, 6);
        NumberOfHMetrics = Math.Min(U16(hhea, 34), Table("hmtx").Length / 4);
        var os2 = Table("OS/2");
        CapHeight = os2.Length >= 90 && U16(os2, 0) >= 2 ? I16(os2, 88) : Ascender;
        FamilyName = ReadFamilyName(Table("name"));

        var cmap = Table("cmap");
        int best = 0;
        for (int i = 0; cmap.Length >= 4 && i < U16(cmap, 2) && 4 + i * 8 + 8 <= cmap.Length; i++)
        {
            int rec = 4 + i * 8;
            long off = U32(cmap, rec + 4);
            if (off + 16 > cmap.Length) continue;
            int format = U16(cmap, (int)off);
            int score = (format, U16(cmap, rec), U16(cmap, rec + 2)) switch
            {
                (12, 3, 10) or (12, 0, 4) => 4,
                (4, 3, 1) or (4, 0, 3) => 3,
                (12, 0, _) or (4, 0, _) => 2,
                (4, 3, 0) => 1,
                _ => 0,
            };
            if (score > best) (best, _cmapOffset, _cmapFormat) = (score, (int)off, format);
        }
    }

    /// <summary>Loads a font file.</summary>
    public static TrueTypeFont FromFile(string path) => new(File.ReadAllBytes(path));

    /// <summary>The whole font file.</summary>
    public ReadOnlyMemory<byte> Bytes { get; }

    /// <summary>Number of glyphs (maxp).</summary>
    public int GlyphCount { get; }

    /// <summary>Font units per em (head).</summary>
    public int UnitsPerEm { get; }

    /// <summary>Typographic ascender in font units (hhea).</summary>
    public int Ascender { get; }

    /// <summary>Typographic descender in font units, negative below the baseline (hhea).</summary>
    public int Descender { get; }

    /// <summary>Family name from the name table, or "Font".</summary>
    public string FamilyName { get; }

    internal (int XMin, int YMin, int XMax, int YMax) Bounds { get; }

    internal int CapHeight { get; }

    internal int NumberOfHMetrics { get; }

    /// <summary>Maps a Unicode code point to a glyph id; 0 when the font has no glyph for it.</summary>
    public int GetGlyphId(int codePoint)
    {
        if (_cmapOffset < 0) return 0;
        var t = Table("cmap");
        int glyph = _cmapFormat == 12 ? Format12Lookup(t, _cmapOffset, codePoint) : Format4Lookup(t, _cmapOffset, codePoint);
        return glyph < GlyphCount ? glyph : 0;
    }

    /// <summary>The lowest code point that maps to <paramref name="glyph"/>, or -1.</summary>
    public int GetCodePoint(int glyph)
    {
        if ((uint)glyph >= (uint)GlyphCount) return -1;
        _codePoints ??= BuildReverseMap();
        return _codePoints[glyph];
    }

    /// <summary>Horizontal advance of a glyph in font units (hmtx).</summary>
    public int GetAdvanceWidth(int glyph)
    {
        if ((uint)glyph >= (uint)GlyphCount || NumberOfHMetrics == 0) return 0;
        return U16(Table("hmtx"), Math.Min(glyph, NumberOfHMetrics - 1) * 4);
    }

    /// <summary>Appends the contours of a glyph in font units (y up) with composite glyphs resolved.</summary>
    public void GetOutline(int glyph, List<OutlineVerb> verbs, List<OutlinePoint> points) =>
        AppendGlyph(glyph, Affine.Identity, verbs, points);

    internal ReadOnlySpan<byte> Table(string tag) =>
        _tables.TryGetValue(tag, out var t) ? Bytes.Span.Slice(t.Offset, t.Length) : [];

    /// <summary>The raw glyf record of a glyph; empty for empty or broken glyphs.</summary>
    internal ReadOnlySpan<byte> GetGlyphData(int glyph)
    {
        if ((uint)glyph >= (uint)GlyphCount) return [];
        var loca = Table("loca");
        var glyf = Table("glyf");
        long start, end;
        if (_longLoca)
        {
            if ((glyph + 2) * 4 > loca.Length) return [];
            (start, end) = (U32(loca, glyph * 4), U32(loca, glyph * 4 + 4));
        }
        else
        {
            if ((glyph + 2) * 2 > loca.Length) return [];
            (start, end) = (U16(loca, glyph * 2) * 2L, U16(loca, glyph * 2 + 2) * 2L);
        }
        return start < end && end <= glyf.Length ? glyf[(int)start..(int)end] : [];
    }

    /// <summary>The direct component glyph ids of a composite glyph.</summary>
    internal List<int> GetComponents(int glyph)
    {
        var g = GetGlyphData(glyph);
        List<int> result = [];
        if (g.Length < 10 || I16(g, 0) >= 0) return result;
        int p = 10;
        while (ReadComponent(g, ref p, out var component, out _, out bool more))
        {
            result.Add(component);
            if (!more) break;
        }
        return result;
    }

    private void AppendGlyph(int glyph, Affine m, List<OutlineVerb> verbs, List<OutlinePoint> points)
    {
        var g = GetGlyphData(glyph);
        if (g.Length < 10) return;
        int contours = I16(g, 0);
        if (contours >= 0)
        {
            AppendSimple(g, contours, m, verbs, points);
            return;
        }
        int p = 10;
        while (ReadComponent(g, ref p, out int component, out var local, out bool more))
        {
            AppendGlyph(component, local.Then(m), verbs, points);
            if (!more) break;
        }
    }

    private static bool ReadComponent(ReadOnlySpan<byte> g, ref int p, out int glyph, out Affine transform, out bool more)
    {
        (glyph, transform, more) = (0, Affine.Identity, false);
        if (p + 4 > g.Length) return false;
        int flags = U16(g, p);
        glyph = U16(g, p + 2);
        more = (flags & 0x20) != 0;
        int argSize = (flags & 0x01) != 0 ? 4 : 2;
        int matrixSize = (flags & 0x08) != 0 ? 2 : (flags & 0x40) != 0 ? 4 : (flags & 0x80) != 0 ? 8 : 0;
        if (p + 4 + argSize + matrixSize > g.Length) return false;
        p += 4;
        int arg1 = argSize == 4 ? I16(g, p) : (sbyte)g[p];
        int arg2 = argSize == 4 ? I16(g, p + 2) : (sbyte)g[p + 1];
        p += argSize;
        float a = 1, b = 0, c = 0, d = 1;
        if (matrixSize == 2) a = d = F2Dot14(g, p);
        else if (matrixSize == 4) (a, d) = (F2Dot14(g, p), F2Dot14(g, p + 2));
        else if (matrixSize == 8) (a, b, c, d) = (F2Dot14(g, p), F2Dot14(g, p + 2), F2Dot14(g, p + 4), F2Dot14(g, p + 6));
        p += matrixSize;
        float e = 0, f = 0;
        if ((flags & 0x02) != 0)
        {
            (e, f) = (arg1, arg2);
            if ((flags & 0x0800) != 0 && (flags & 0x1000) == 0) (e, f) = (a * e + c * f, b * e + d * f);
        }
        transform = new Affine(a, b, c, d, e, f);
        return true;
    }

    private static void AppendSimple(ReadOnlySpan<byte> g, int contours, Affine m, List<OutlineVerb> verbs, List<OutlinePoint> points)
    {
        int p = 10;
        if (contours == 0 || p + contours * 2 + 2 > g.Length) return;
        var ends = new int[contours];
        for (int i = 0, previous = -1; i < contours; i++)
        {
            ends[i] = U16(g, p + i * 2);
            if (ends[i] < previous) return;
            previous = ends[i];
        }
        p += contours * 2;
        p += 2 + U16(g, p);
        int n = ends[^1] + 1;
        var flags = new byte[n];
        for (int i = 0; i < n;)
        {
            if (p >= g.Length) return;
            byte flag = g[p++];
            flags[i++] = flag;
            if ((flag & 0x08) == 0) continue;
            if (p >= g.Length) return;
            for (int repeat = g[p++]; repeat > 0 && i < n; repeat--) flags[i++] = flag;
        }
        var xs = new float[n];
        var ys = new float[n];
        if (!ReadCoordinates(g, ref p, flags, xs, 0x02, 0x10) || !ReadCoordinates(g, ref p, flags, ys, 0x04, 0x20)) return;
        for (int i = 0, start = 0; i < contours; start = ends[i] + 1, i++)
            EmitContour(xs, ys, flags, start, ends[i], m, verbs, points);
    }

    private static bool ReadCoordinates(ReadOnlySpan<byte> g, ref int p, byte[] flags, float[] values, int shortBit, int sameBit)
    {
        int value = 0;
        for (int i = 0; i < flags.Length; i++)
        {
            if ((flags[i] & shortBit) != 0)
            {
                if (p >= g.Length) return false;
                value += (flags[i] & sameBit) != 0 ? g[p] : -g[p];
                p++;
            }
            else if ((flags[i] & sameBit) == 0)
            {
                if (p + 2 > g.Length) return false;
                value += I16(g, p);
                p += 2;
            }
            values[i] = value;
        }
        return true;
    }

    private static void EmitContour(float[] xs, float[] ys, byte[] flags, int start, int end, Affine m, List<OutlineVerb> verbs, List<OutlinePoint> points)
    {
        if (end - start < 1) return;
        bool On(int i) => (flags[i] & 1) != 0;
        OutlinePoint At(int i) => m.Apply(xs[i], ys[i]);
        static OutlinePoint Mid(OutlinePoint a, OutlinePoint b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);

        (OutlinePoint first, int from, int to) =
            On(start) ? (At(start), start + 1, end) :
            On(end) ? (At(end), start, end - 1) :
            (Mid(At(start), At(end)), start, end);
        verbs.Add(OutlineVerb.MoveTo);
        points.Add(first);
        OutlinePoint? control = null;
        for (int i = from; i <= to; i++)
        {
            var q = At(i);
            if (On(i))
            {
                if (control is { } c) { verbs.Add(OutlineVerb.QuadTo); points.Add(c); }
                else verbs.Add(OutlineVerb.LineTo);
                points.Add(q);
                control = null;
            }
            else
            {
                if (control is { } c)
                {
                    verbs.Add(OutlineVerb.QuadTo);
                    points.Add(c);
                    points.Add(Mid(c, q));
                }
                control = q;
            }
        }
        if (control is { } last)
        {
            verbs.Add(OutlineVerb.QuadTo);
            points.Add(last);
            points.Add(first);
        }
        verbs.Add(OutlineVerb.Close);
    }

    private static int Format4Lookup(ReadOnlySpan<byte> t, int off, int codePoint)
    {
        if (codePoint > 0xFFFF) return 0;
        int segments = U16(t, off + 6) / 2;
        if (off + 16 + segments * 8 > t.Length) return 0;
        int lo = 0, hi = segments - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (U16(t, off + 14 + mid * 2) < codePoint) lo = mid + 1; else hi = mid;
        }
        return segments > 0 && U16(t, off + 14 + lo * 2) >= codePoint ? Format4Glyph(t, off, segments, lo, codePoint) : 0;
    }

    private static int Format4Glyph(ReadOnlySpan<byte> t, int off, int segments, int segment, int codePoint)
    {
        int starts = off + 16 + segments * 2, deltas = starts + segments * 2, ranges = deltas + segments * 2;
        int start = U16(t, starts + segment * 2);
        if (codePoint < start) return 0;
        int delta = U16(t, deltas + segment * 2);
        int rangeOffset = U16(t, ranges + segment * 2);
        if (rangeOffset == 0) return (codePoint + delta) & 0xFFFF;
        long address = ranges + segment * 2L + rangeOffset + 2L * (codePoint - start);
        if (address + 2 > t.Length) return 0;
        int glyph = U16(t, (int)address);
        return glyph == 0 ? 0 : (glyph + delta) & 0xFFFF;
    }

    private static int Format12Lookup(ReadOnlySpan<byte> t, int off, int codePoint)
    {
        long lo = 0, hi = Format12Groups(t, off) - 1;
        while (lo <= hi)
        {
            long mid = (lo + hi) / 2;
            int rec = off + 16 + (int)mid * 12;
            if (codePoint < U32(t, rec)) hi = mid - 1;
            else if (codePoint > U32(t, rec + 4)) lo = mid + 1;
            else return (int)(U32(t, rec + 8) + (codePoint - U32(t, rec)));
        }
        return 0;
    }

    private static long Format12Groups(ReadOnlySpan<byte> t, int off) => Math.Min(U32(t, off + 12), (t.Length - off - 16) / 12);

    private int[] BuildReverseMap()
    {
        var map = new int[GlyphCount];
        Array.Fill(map, -1);
        void Add(long codePoint, long glyph)
        {
            if (glyph > 0 && glyph < map.Length && (map[glyph] < 0 || codePoint < map[glyph])) map[glyph] = (int)codePoint;
        }
        var t = Table("cmap");
        if (_cmapFormat == 4 && _cmapOffset >= 0)
        {
            int off = _cmapOffset, segments = U16(t, off + 6) / 2;
            for (int s = 0; off + 16 + segments * 8 <= t.Length && s < segments; s++)
            {
                int end = U16(t, off + 14 + s * 2);
                for (int c = U16(t, off + 16 + segments * 2 + s * 2); c <= end && c < 0xFFFF; c++)
                    Add(c, Format4Glyph(t, off, segments, s, c));
            }
        }
        else if (_cmapFormat == 12 && _cmapOffset >= 0)
        {
            for (long i = 0, groups = Format12Groups(t, _cmapOffset); i < groups; i++)
            {
                int rec = _cmapOffset + 16 + (int)i * 12;
                long first = U32(t, rec), last = U32(t, rec + 4), glyph = U32(t, rec + 8);
                for (long c = first; c <= last && glyph + (c - first) < map.Length; c++) Add(c, glyph + (c - first));
            }
        }
        return map;
    }

    private static string ReadFamilyName(ReadOnlySpan<byte> t)
    {
        string? best = null;
        int bestScore = 0;
        for (int i = 0; t.Length >= 6 && i < U16(t, 2) && 6 + i * 12 + 12 <= t.Length; i++)
        {
            int rec = 6 + i * 12;
            int platform = U16(t, rec), encoding = U16(t, rec + 2), language = U16(t, rec + 4), id = U16(t, rec + 6);
            bool unicode = platform == 0 || (platform == 3 && encoding is 1 or 10);
            bool mac = platform == 1 && encoding == 0;
            if (id is not (1 or 4) || !(unicode || mac)) continue;
            bool english = platform == 0 || (platform == 3 && language == 0x409) || (platform == 1 && language == 0);
            int score = (id == 1 ? 8 : 0) + (unicode ? 4 : 0) + (english ? 2 : 1);
            long start = U16(t, 4) + (long)U16(t, rec + 10), length = U16(t, rec + 8);
            if (score <= bestScore || start + length > t.Length) continue;
            var raw = t.Slice((int)start, (int)length);
            string text = (unicode ? Encoding.BigEndianUnicode.GetString(raw) : Encoding.Latin1.GetString(raw)).Trim('\0', ' ');
            if (text.Length > 0) (best, bestScore) = (text, score);
        }
        return best ?? "Font";
    }

    private static int U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16BigEndian(s[at..]);

    private static short I16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadInt16BigEndian(s[at..]);

    private static long U32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt32BigEndian(s[at..]);

    private static float F2Dot14(ReadOnlySpan<byte> s, int at) => I16(s, at) / 16384f;

    /// <summary>Affine map x' = A·x + C·y + E, y' = B·x + D·y + F.</summary>
    private readonly record struct Affine(float A, float B, float C, float D, float E, float F)
    {
        public static Affine Identity => new(1, 0, 0, 1, 0, 0);

        public OutlinePoint Apply(float x, float y) => new(A * x + C * y + E, B * x + D * y + F);

        /// <summary>This map followed by <paramref name="outer"/>.</summary>
        public Affine Then(Affine outer) => new(
            outer.A * A + outer.C * B, outer.B * A + outer.D * B,
            outer.A * C + outer.C * D, outer.B * C + outer.D * D,
            outer.A * E + outer.C * F + outer.E, outer.B * E + outer.D * F + outer.F);
    }
}
