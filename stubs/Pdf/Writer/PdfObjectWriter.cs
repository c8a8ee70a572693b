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
        ArgumentNullException.ThrowIfNull(obj);
        var output = new MemoryStream();
        if (obj is PdfStream stream)
        {
            var dictionary = new PdfDictionary();
            foreach (var (key, value) in stream.Dictionary)
                if (key != "Length") dictionary[key] = value;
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
                Text(output, FormatNumber(number));
                break;
            case PdfString text:
                WriteString(output, text);
                break;
            case PdfReference reference:
                Text(output, string.Create(CultureInfo.InvariantCulture, $"{reference.Id.Number} {reference.Id.Generation} R"));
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
            case PdfStream:
                throw new ArgumentException("A stream can only be written as an indirect object of its own.", nameof(obj));
            default:
                throw new ArgumentException($"Unknown PDF object type {obj.GetType().Name}.", nameof(obj));
        }
    }

    private static string FormatNumber(PdfNumber number)
    {
        if (number.IsInteger) return ((long)number.Value).ToString(CultureInfo.InvariantCulture);
        if (!double.IsFinite(number.Value)) return "0";
        string text = Math.Round(number.Value, 4).ToString("0.####", CultureInfo.InvariantCulture);
        return text == "-0" ? "0" : text;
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
        if (text.IsHex)
        {
            Text(output, $"<{Convert.ToHexString(text.Bytes)}>");
            return;
        }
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
