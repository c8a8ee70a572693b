// Replacement of the outside library Wellavik.Global (not available here): serializes PDF objects to PDF syntax.
using System.Globalization;
using System.Text;
using Wellavik.Global.Pdf.Objects;

namespace Wellavik.Global.Pdf.Writer;

/// <summary>Writes PDF objects in PDF syntax.</summary>
public static class PdfObjectWriter
{
    private const string Delimiters = "()<>[]{}/%#";

    /// <summary>
    /// The PDF syntax of <paramref name="obj"/> without the <c>N 0 obj</c>/<c>endobj</c> wrapper.
    /// A stream is written as <c>&lt;&lt; ... /Length n &gt;&gt;\nstream\n</c>, its data and <c>\nendstream</c>.
    /// </summary>
    public static byte[] ToBytes(PdfObject obj)
    {
        var output = new MemoryStream();
        if (obj is PdfStream stream)
        {
            var dictionary = new PdfDictionary();
            foreach (var (key, value) in stream.Dictionary)
                dictionary[key] = value;
            dictionary["Length"] = new PdfNumber(stream.Data.Length);
            Write(output, dictionary);
            Text(output, "\nstream\n");
            output.Write(stream.Data);
            Text(output, "\nendstream");
        }
        else
        {
            Write(output, obj);
        }
        return output.ToArray();
    }

    private static void Write(MemoryStream output, PdfObject obj)
    {
        switch (obj)
        {
            case PdfName name:
                WriteName(output, name.Value);
                break;
            case PdfNumber number:
                Text(output, number.Value.ToString(CultureInfo.InvariantCulture));
                break;
            case PdfString text:
                WriteString(output, text);
                break;
            case PdfReference reference:
                Text(output, string.Create(CultureInfo.InvariantCulture, $"{reference.Id.Number} 0 R"));
                break;
            case PdfArray array:
                output.WriteByte((byte)'[');
                for (int i = 0; i < array.Count; i++)
                {
                    if (i > 0) output.WriteByte((byte)' ');
                    Write(output, array[i]);
                }
                output.WriteByte((byte)']');
                break;
            case PdfDictionary dictionary:
                Text(output, "<<");
                foreach (var (key, value) in dictionary)
                {
                    output.WriteByte((byte)' ');
                    WriteName(output, key);
                    output.WriteByte((byte)' ');
                    Write(output, value);
                }
                Text(output, " >>");
                break;
        }
    }

    private static void WriteName(MemoryStream output, string name)
    {
        output.WriteByte((byte)'/');
        foreach (byte b in Encoding.UTF8.GetBytes(name))
        {
            if (b is > 0x20 and < 0x7F && !Delimiters.Contains((char)b)) output.WriteByte(b);
            else Text(output, $"#{b:X2}");
        }
    }

    private static void WriteString(MemoryStream output, PdfString text)
    {
        output.WriteByte((byte)'(');
        foreach (byte b in text.Bytes)
        {
            int escape = "()\\\n\r\t\b\f".IndexOf((char)b);
            if (escape >= 0) Text(output, "\\" + "()\\nrtbf"[escape]);
            else if (b is < 0x20 or 0x7F) Text(output, "\\" + Convert.ToString(b, 8).PadLeft(3, '0'));
            else output.WriteByte(b);
        }
        output.WriteByte((byte)')');
    }

    private static void Text(MemoryStream output, string text) => output.Write(Encoding.Latin1.GetBytes(text));
}
