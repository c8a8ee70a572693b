// Replacement of the outside library Wellavik.Global (not available here): minimal PDF object model.
using System.Collections;
using System.IO.Compression;
using System.Text;
using Wellavik.Global.Pdf.Writer;

namespace Wellavik.Global.Pdf.Objects;

/// <summary>Base of all PDF objects.</summary>
public abstract class PdfObject
{
    /// <summary>The PDF syntax of the object (Latin-1 decoded).</summary>
    public override string ToString() => Encoding.Latin1.GetString(PdfObjectWriter.ToBytes(this));
}

/// <summary>Number and generation of an indirect object.</summary>
public readonly record struct PdfObjectId(int Number, int Generation = 0);

/// <summary>Reference to an indirect object, written as <c>N G R</c>.</summary>
public sealed class PdfReference(PdfObjectId id) : PdfObject
{
    /// <summary>Creates a reference from number and generation.</summary>
    public PdfReference(int number, int generation = 0) : this(new PdfObjectId(number, generation)) { }

    /// <summary>The referenced object.</summary>
    public PdfObjectId Id { get; } = id;
}

/// <summary>A name such as <c>/Type</c>; <see cref="Value"/> holds it without the slash.</summary>
public sealed class PdfName(string value) : PdfObject
{
    /// <summary>The name without the leading slash.</summary>
    public string Value { get; } = value ?? throw new ArgumentNullException(nameof(value));
}

/// <summary>An integer or real number.</summary>
public sealed class PdfNumber : PdfObject
{
    /// <summary>Creates an integer.</summary>
    public PdfNumber(long value) => (Value, IsInteger) = (value, true);

    /// <summary>Creates a real, written with up to four decimals.</summary>
    public PdfNumber(double value) => (Value, IsInteger) = (value, false);

    /// <summary>The numeric value.</summary>
    public double Value { get; }

    /// <summary>Whether the number is written as an integer.</summary>
    public bool IsInteger { get; }
}

/// <summary>A string, written as literal <c>(...)</c> or hex <c>&lt;...&gt;</c>.</summary>
public sealed class PdfString : PdfObject
{
    /// <summary>Creates a string from raw bytes.</summary>
    public PdfString(byte[] bytes, bool hex = false) =>
        (Bytes, IsHex) = (bytes ?? throw new ArgumentNullException(nameof(bytes)), hex);

    /// <summary>Creates a text string: Latin-1 when possible, else UTF-16BE with byte order mark.</summary>
    public PdfString(string text, bool hex = false) : this(Encode(text), hex) { }

    /// <summary>The string bytes.</summary>
    public byte[] Bytes { get; }

    /// <summary>Whether the string is written in hex form.</summary>
    public bool IsHex { get; }

    private static byte[] Encode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text.All(c => c <= 0xFF)
            ? Encoding.Latin1.GetBytes(text)
            : [0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(text)];
    }
}

/// <summary>An array of objects; supports collection expressions.</summary>
public sealed class PdfArray : PdfObject, IEnumerable<PdfObject>
{
    private readonly List<PdfObject> _items = [];

    /// <summary>Creates an empty array.</summary>
    public PdfArray() { }

    /// <summary>Creates an array with the given items.</summary>
    public PdfArray(IEnumerable<PdfObject> items) => _items.AddRange(items);

    /// <summary>Number of items.</summary>
    public int Count => _items.Count;

    /// <summary>The item at <paramref name="index"/>.</summary>
    public PdfObject this[int index] => _items[index];

    /// <summary>Appends an item.</summary>
    public void Add(PdfObject item) => _items.Add(item ?? throw new ArgumentNullException(nameof(item)));

    /// <inheritdoc/>
    public IEnumerator<PdfObject> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A dictionary keyed by name (without slash), keeping insertion order.</summary>
public sealed class PdfDictionary : PdfObject, IEnumerable<KeyValuePair<string, PdfObject>>
{
    private readonly OrderedDictionary<string, PdfObject> _entries = new(StringComparer.Ordinal);

    /// <summary>Number of entries.</summary>
    public int Count => _entries.Count;

    /// <summary>Gets an entry (null when missing); setting null removes the entry, setting an existing key keeps its position.</summary>
    public PdfObject? this[string key]
    {
        get => _entries.GetValueOrDefault(key);
        set
        {
            if (value is null) _entries.Remove(key);
            else _entries[key] = value;
        }
    }

    /// <summary>Adds or replaces an entry.</summary>
    public void Add(string key, PdfObject value) => _entries[key] = value ?? throw new ArgumentNullException(nameof(value));

    /// <summary>Whether the key is present.</summary>
    public bool ContainsKey(string key) => _entries.ContainsKey(key);

    /// <inheritdoc/>
    public IEnumerator<KeyValuePair<string, PdfObject>> GetEnumerator() => _entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A stream: dictionary plus data. The writer sets /Length itself.</summary>
public sealed class PdfStream(PdfDictionary dictionary, byte[] data) : PdfObject
{
    /// <summary>Creates a stream with an empty dictionary.</summary>
    public PdfStream(byte[] data) : this(new PdfDictionary(), data) { }

    /// <summary>The stream dictionary (without /Length, which the writer adds).</summary>
    public PdfDictionary Dictionary { get; } = dictionary ?? throw new ArgumentNullException(nameof(dictionary));

    /// <summary>The (possibly encoded) stream data.</summary>
    public byte[] Data { get; } = data ?? throw new ArgumentNullException(nameof(data));

    /// <summary>Creates a stream whose data is <paramref name="raw"/> compressed with /FlateDecode.</summary>
    public static PdfStream Compressed(byte[] raw, PdfDictionary? dictionary = null)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(raw);
        dictionary ??= new PdfDictionary();
        dictionary["Filter"] = new PdfName("FlateDecode");
        return new PdfStream(dictionary, output.ToArray());
    }
}
