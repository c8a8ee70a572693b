// Replacement of the outside library Wellavik.Global (not available here): builds TrueType subsets that keep glyph ids.
using System.Buffers.Binary;
using System.Text;
using Wellavik.Global.Fonts;

namespace Wellavik.Global.Pdf.Fonts;

/// <summary>
/// Builds a reduced TrueType file for embedding: glyph ids stay unchanged, glyf data is kept only for the
/// used glyphs and the components of used composite glyphs, and glyphs after the highest kept id are cut off.
/// </summary>
internal static class TrueTypeSubsetter
{
    private static readonly string[] CopiedTables = ["cvt ", "fpgm", "prep"];

    public static byte[] Subset(TrueTypeFont font, IEnumerable<int> glyphs)
    {
        var keep = new HashSet<int>();
        var pending = new Stack<int>(glyphs);
        while (pending.TryPop(out int glyph))
        {
            if (!keep.Add(glyph)) continue;
            foreach (int component in font.GetComponents(glyph)) pending.Push(component);
        }

        int count = keep.Max() + 1;
        var glyf = new MemoryStream();
        var loca = new byte[(count + 1) * 4];
        for (int glyph = 0; glyph < count; glyph++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(loca.AsSpan(glyph * 4), (uint)glyf.Length);
            if (!keep.Contains(glyph)) continue;
            glyf.Write(font.GetGlyphData(glyph));
            while (glyf.Length % 4 != 0) glyf.WriteByte(0);
        }
        BinaryPrimitives.WriteUInt32BigEndian(loca.AsSpan(count * 4), (uint)glyf.Length);

        // hmtx with fewer glyphs is a prefix of the original: min(count, numberOfHMetrics) long metrics, then bare side bearings.
        int hMetrics = Math.Min(count, font.NumberOfHMetrics);
        var hmtx = new byte[hMetrics * 4 + (count - hMetrics) * 2];
        var hmtxSource = font.Table("hmtx");
        hmtxSource[..Math.Min(hmtx.Length, hmtxSource.Length)].CopyTo(hmtx);

        var head = font.Table("head").ToArray();
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(8), 0);
        BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(50), 1);
        var hhea = font.Table("hhea").ToArray();
        BinaryPrimitives.WriteUInt16BigEndian(hhea.AsSpan(34), (ushort)hMetrics);
        var maxp = font.Table("maxp").ToArray();
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(4), (ushort)count);

        var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["glyf"] = glyf.ToArray(),
            ["head"] = head,
            ["hhea"] = hhea,
            ["hmtx"] = hmtx,
            ["loca"] = loca,
            ["maxp"] = maxp,
        };
        foreach (string tag in CopiedTables)
        {
            var data = font.Table(tag);
            if (!data.IsEmpty) tables[tag] = data.ToArray();
        }
        return Assemble(tables);
    }

    private static byte[] Assemble(SortedDictionary<string, byte[]> tables)
    {
        int n = tables.Count;
        int entrySelector = (int)Math.Log2(n);
        int searchRange = (1 << entrySelector) * 16;
        int position = 12 + n * 16;
        var file = new byte[position + tables.Values.Sum(t => Align(t.Length))];
        var span = file.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(span[4..], (ushort)n);
        BinaryPrimitives.WriteUInt16BigEndian(span[6..], (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(span[8..], (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(span[10..], (ushort)(n * 16 - searchRange));

        int record = 12, headOffset = -1;
        foreach (var (tag, data) in tables)
        {
            data.CopyTo(span[position..]);
            Encoding.ASCII.GetBytes(tag, span.Slice(record, 4));
            BinaryPrimitives.WriteUInt32BigEndian(span[(record + 4)..], Checksum(span.Slice(position, Align(data.Length))));
            BinaryPrimitives.WriteUInt32BigEndian(span[(record + 8)..], (uint)position);
            BinaryPrimitives.WriteUInt32BigEndian(span[(record + 12)..], (uint)data.Length);
            if (tag == "head") headOffset = position;
            position += Align(data.Length);
            record += 16;
        }
        BinaryPrimitives.WriteUInt32BigEndian(span[(headOffset + 8)..], 0xB1B0AFBAu - Checksum(span));
        return file;
    }

    private static int Align(int length) => (length + 3) & ~3;

    private static uint Checksum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        for (int i = 0; i + 4 <= data.Length; i += 4) sum += BinaryPrimitives.ReadUInt32BigEndian(data[i..]);
        return sum;
    }
}
