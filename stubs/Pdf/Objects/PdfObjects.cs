// Replacement of the outside library Wellavik.Global (not available here): minimal PDF object model.
using System.Collections;
using System.IO.Compression;
using System.Text;

namespace Wellavik.Global.Pdf.Objects;

/// <summary>Base of all PDF objects.</summary>
public abstract class PdfObject;

/// <summary>Number of an indirect object (generation 0).</summary>
public readonly record struct PdfObjectId(int Number);

/// <summary>Reference to an indirect object, written as <c>N G R</c>.</summary>
public sealed class PdfReference(PdfObjectId id) : PdfObject
{
    /// <summary>The referenced object.</summary>
    public PdfObjectId Id { get; } = id;
}

/// <summary>A name such as <c>/Type</c>; <see cref="Value"/> holds it without the slash.</summary>
public sealed class PdfName(string value) : PdfObject
{
    /// <summary>The name without the leading slash.</summary>
    public string Value { get; } = value;
}

/// <summary>An integer.</summary>
public sealed class PdfNumber : PdfObject
{
    /// <summary>Creates an integer.</summary>
    public PdfNumber(long value) => Value = value;

    /// <summary>The numeric value.</summary>
    public long Value { get; }
}

/// <summary>A string, written as literal <c>(...)</c>.</summary>
public sealed class PdfString : PdfObject
{
    /// <summary>Creates a text string in Latin-1.</summary>
    public PdfString(string text) => Bytes = Encoding.Latin1.GetBytes(text);

    /// <summary>The string bytes.</summary>
    public byte[] Bytes { get; }
}

/// <summary>An array of objects.</summary>
public sealed class PdfArray : PdfObject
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
    public void Add(PdfObject item) => _items.Add(item);
}

/// <summary>A dictionary keyed by name (without slash), keeping insertion order.</summary>
public sealed class PdfDictionary : PdfObject, IEnumerable<KeyValuePair<string, PdfObject>>
{
    private readonly OrderedDictionary<string, PdfObject> _entries = new(StringComparer.Ordinal);

    /// <summary>Sets an entry; setting an existing key keeps its position.</summary>
    public PdfObject this[string key]
    {
        set => _entries[key] = value;
    }

    /// <inheritdoc/>
    public IEnumerator<KeyValuePair<string, PdfObject>> GetEnumerator() => _entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A stream: dictionary plus data. The writer sets /Length itself.</summary>
public sealed class PdfStream(PdfDictionary dictionary, byte[] data) : PdfObject
{
    /// <summary>The stream dictionary (without /Length, which the writer adds).</summary>
    public PdfDictionary Dictionary { get; } = dictionary;

    /// <summary>The (possibly encoded) stream data.</summary>
    public byte[] Data { get; } = data;

    /// <summary>Creates a stream whose data is <paramref name="raw"/> compressed with /FlateDecode.</summary>
    public static PdfStream Compressed(byte[] raw, PdfDictionary? dictionary = null)
    {
        var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(raw);
        dictionary ??= new PdfDictionary();
        dictionary["Filter"] = new PdfName("FlateDecode");
        return new PdfStream(dictionary, output.ToArray());
    }
}
