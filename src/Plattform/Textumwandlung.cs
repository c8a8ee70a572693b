using System.Buffers;
using System.Text;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Wandelt von der Plattform gereichte, nullterminierte UTF-8-Zeiger in ordentliche Strings.</summary>
/// <remarks>
/// Die Längenmessung hat eine Schranke (<c>maxBytes</c>), damit ein fehlender Nullterminator nicht über den Speicher hinaus gelesen wird.
/// </remarks>
public static unsafe class Textumwandlung
{
    /// <summary>Die Höchstzahl an Zeichen, die <see cref="AusUtf8"/> liefert.</summary>
    public const int MaxZeichen = 1048576;

    /// <summary>Die Byte-Schranke für die Längenmessung hinter einem Zeiger.</summary>
    public const int MaxBytes = 65536;

    /// <summary>Wandelt UTF-8 in ein ordentliches String; mangelhaftes UTF-8 wird zu U+FFFD.</summary>
    /// <remarks>
    /// Überlange Rohbytes werden <em>vor</em> der Umwandlung gekürzt, und zwar auf einer Codepunkt-Grenze, damit kein U+FFFD entsteht,
    /// das nicht im Text stand. Danach wird auf <paramref name="maxZeichen"/> gekürzt, ohne ein Surrogatpaar zu zerschneiden.
    /// </remarks>
    public static string AusUtf8(ReadOnlySpan<byte> utf8, int maxZeichen = MaxZeichen)
    {
        if (maxZeichen <= 0 || utf8.IsEmpty) return "";

        if (utf8.Length > maxZeichen * 3L)
        {
            // A UTF-16 unit never needs more than three UTF-8 bytes, so 3 bytes per allowed char
            // keep every char that could survive the later cut; for maxZeichen 2 that is 6 bytes.
            int cut = maxZeichen * 3;                       // 1 Zeichen ≤ 3 Bytes — mehr Roh braucht kein Zeichen
            while (cut > 0 && (utf8[cut] & 0xC0) == 0x80) cut--;    // auf die Codepunkt-Grenze
            utf8 = utf8[..cut];
        }

        string s = Encoding.UTF8.GetString(utf8);
        if (s.Length <= maxZeichen) return s;
        // If the last kept unit is a high surrogate its low half would be cut off, so the string
        // ends one unit earlier.
        int ende = char.IsHighSurrogate(s[maxZeichen - 1]) ? maxZeichen - 1 : maxZeichen;   // kein Paar zerschneiden
        return s[..ende];
    }

    /// <summary>Nullterminiertes UTF-8 (wie von GLFW/Pango gereicht) in ein Text lesen.</summary>
    /// <remarks>Mit <c>maxBytes</c> gedeckelt.</remarks>
    public static string AusUtf8Zeiger(byte* zeiger, int maxBytes = MaxBytes)
    {
        if (zeiger == null || maxBytes <= 0) return "";
        // The span length comes from Laenge, so reading stops at the first zero byte or after
        // maxBytes bytes, whichever comes first.
        return AusUtf8(new ReadOnlySpan<byte>(zeiger, Laenge(zeiger, maxBytes)));
    }

    /// <summary>
    /// Länge des Textes hinter dem Zeiger, hoechstens <paramref name="maxBytes"/> — ohne Textwerdung.
    /// </summary>
    internal static int Laenge(byte* zeiger, int maxBytes)
    {
        if (zeiger == null || maxBytes <= 0) return 0;
        int n = 0;
        while (n < maxBytes && zeiger[n] != 0) n++;
        return n;
    }

    /// <summary>
    /// Der UTF-16-Index in <paramref name="utf8"/>, der den ersten <paramref name="byteVersatz"/> Bytes entspricht.
    /// </summary>
    /// <remarks>
    /// Ein abgeschnittenes Mehrbyte-Zeichen am Ende zählt nicht mit.
    /// </remarks>
    public static int Utf16Index(ReadOnlySpan<byte> utf8, int byteVersatz)
    {
        if (byteVersatz <= 0) return 0;
        var rest = utf8[..Math.Min(byteVersatz, utf8.Length)];
        int n = 0;
        while (!rest.IsEmpty)
        {
            // mangelhafte Folgen zählen wie im Text als U+FFFD
            OperationStatus st = Rune.DecodeFromUtf8(rest, out Rune r, out int verbr);
            // An incomplete sequence at the end of the prefix is not counted; invalid sequences
            // still advance and count one U+FFFD unit, matching GetString.
            if (st == OperationStatus.NeedMoreData) break;      // abgeschnittenes Ende
            rest = rest[verbr..];
            // Supplementary characters add 2 here, so the result is a UTF-16 index, not a
            // character count.
            n += r.Utf16SequenceLength;
        }
        return n;
    }
}
