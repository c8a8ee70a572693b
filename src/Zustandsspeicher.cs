using System.Buffers.Binary;
using System.Text;

namespace Wellavik.UI.Hosts;

/// <summary>
/// Die Schlüssel-Wert-Zustände, die eine Anwendung beim Sichern ablegt;
/// <see cref="Lebenszyklus.Gespeichert"/> hält, was vom letzten Lauf wiederhergestellt wurde.
/// </summary>
public sealed class Zustandsspeicher
{
    /// <summary>Die höchste Zahl der Einträge.</summary>
    public const int MaxEintraege = 256;

    /// <summary>Der längste Schlüssel.</summary>
    public const int MaxSchluessel = 256;

    /// <summary>Die Höchstgröße des ganzen Archivs, Kopf und Längenangaben eingeschlossen.</summary>
    public const int MaxBytes = 256 * 1024;

    /// <summary>
    /// Four bytes of identifier plus a two-byte entry count, matching the initial value of Bytes.
    /// </summary>
    private const int Kopf = 6;

    public int Anzahl => _werte.Count;

    /// <summary>
    /// Legt einen Wert ab (<see langword="null"/> hebt einen vorhandenen auf); <see langword="false"/>, wenn der
    /// Schlüssel ungültig ist, kein Platz mehr bleibt oder im Wert unpaarige Ersatzzeichen stehen.
    /// </summary>
    public bool Setze(string schluessel, string? wert)
    {
        if (!Gueltig(schluessel)) return false;
        if (wert is null) return Entferne(schluessel);
        // A cheap bound that runs before encoding, since UTF-8 needs at least one byte for each
        // UTF-16 unit.
        if (wert.Length > MaxBytes) return false;
        int bytes;
        try
        {
            bytes = Strikt.GetByteCount(wert);
        }
        catch (ArgumentException)
        {
            return false;
        }
        // The size an entry takes in the archive is a 2-byte key length, the key, a 4-byte value
        // length and the value; e.g. key "ab" with value "xyz" takes 2+2+4+3 = 11 bytes.
        var neu = 2 + Strikt.GetByteCount(schluessel) + 4 + bytes;
        var alt = _werte.TryGetValue(schluessel, out var bisher)
            ? 2 + Strikt.GetByteCount(schluessel) + 4 + Strikt.GetByteCount(bisher)
            : 0;
        // Replacing an existing key needs no new slot, so only new keys are checked against
        // MaxEintraege.
        if (alt == 0 && _werte.Count >= MaxEintraege) return false;
        // Bytes always equals the exact archive size, so Schreibe can allocate it in one piece and
        // Fuelle never accepts more than MaxBytes.
        if (Bytes - alt + neu > MaxBytes) return false;
        _werte[schluessel] = wert;
        Bytes = Bytes - alt + neu;
        return true;
    }

    /// <summary>Der abgelegte Wert oder <see langword="null"/>.</summary>
    public string? Lies(string schluessel)
        => schluessel is not null && _werte.TryGetValue(schluessel, out var wert) ? wert : null;

    /// <summary><see langword="true"/>, wenn ein Wert vorhanden war.</summary>
    public bool Entferne(string schluessel)
    {
        if (schluessel is null || !_werte.Remove(schluessel, out var wert)) return false;
        Bytes -= 2 + Strikt.GetByteCount(schluessel) + 4 + Strikt.GetByteCount(wert);
        return true;
    }

    /// <summary>Das Archiv in nach den Schlüsseln geordneter Reihenfolge: unabhängig von der Reihenfolge, in der die Werte gesetzt wurden.</summary>
    public byte[] Schreibe()
    {
        var schluessel = new List<string>(_werte.Keys);
        // Ordinal sorting gives the same bytes for the same content, and it is the strictly
        // ascending order that Fuelle requires when reading.
        schluessel.Sort(StringComparer.Ordinal);
        // Sized exactly from Bytes; the running totals in Setze and Entferne must stay consistent
        // with the encoding, or the spans below would overrun.
        var daten = new byte[Bytes];
        Kennung.CopyTo(daten, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(daten.AsSpan(4), (ushort)schluessel.Count);
        var o = Kopf;
        foreach (var s in schluessel)
        {
            var sb = Strikt.GetBytes(s.AsSpan(), daten.AsSpan(o + 2));
            BinaryPrimitives.WriteUInt16LittleEndian(daten.AsSpan(o), (ushort)sb);
            o += 2 + sb;
            var wb = Strikt.GetBytes(_werte[s].AsSpan(), daten.AsSpan(o + 4));
            BinaryPrimitives.WriteUInt32LittleEndian(daten.AsSpan(o), (uint)wb);
            o += 4 + wb;
        }
        return daten;
    }

    /// <summary>Liest ein Archiv; kaputte Daten ergeben einen leeren Speicher.</summary>
    public static Zustandsspeicher Aus(ReadOnlySpan<byte> daten)
    {
        var speicher = new Zustandsspeicher();
        // Fuelle may have taken in some entries before it fails; a fresh instance makes sure
        // broken data yields nothing at all.
        if (!speicher.Fuelle(daten)) return new Zustandsspeicher();
        return speicher;
    }

    private bool Fuelle(ReadOnlySpan<byte> daten)
    {
        if (daten.Length < Kopf || daten.Length > MaxBytes
            || !daten[..4].SequenceEqual(Kennung)) return false;
        var anzahl = BinaryPrimitives.ReadUInt16LittleEndian(daten[4..]);
        if (anzahl > MaxEintraege) return false;
        var rest = daten[Kopf..];
        // Die Schlüssel müssen streng aufsteigend geordnet sein; so trägt ein gelesenes Archiv
        // keinen Schlüssel doppelt.
        string? vorher = null;
        try
        {
            for (var n = 0; n < anzahl; n++)
            {
                if (rest.Length < 2) return false;
                var nameBytes = BinaryPrimitives.ReadUInt16LittleEndian(rest);
                // Each length is checked against the bytes that remain before slicing, so a wrong
                // length ends the read instead of throwing outside the range.
                if (nameBytes > rest.Length - 2) return false;
                var name = Strikt.GetString(rest.Slice(2, nameBytes));
                rest = rest[(2 + nameBytes)..];
                if (rest.Length < 4) return false;
                var wertBytes = BinaryPrimitives.ReadUInt32LittleEndian(rest);
                // Compared as uint, so a length above int.MaxValue is rejected before the cast to
                // int.
                if (wertBytes > (uint)(rest.Length - 4)) return false;
                var wert = Strikt.GetString(rest.Slice(4, (int)wertBytes));
                rest = rest[(4 + (int)wertBytes)..];
                if (!Gueltig(name) || (vorher is not null && string.CompareOrdinal(vorher, name) >= 0)
                    || !Setze(name, wert)) return false;
                vorher = name;
            }
        }
        catch (ArgumentException)
        {
            // `DecoderFallbackException` erbt von `ArgumentException`: ein ungültiges Zeichen
            // im Archiv darf den Start des Hosts nicht scheitern lassen.
            return false;
        }
        // Trailing bytes after the declared entries make the archive count as broken.
        return rest.IsEmpty;
    }

    private static bool Gueltig(string? schluessel)
    {
        if (string.IsNullOrEmpty(schluessel) || schluessel.Length > MaxSchluessel) return false;
        try
        {
            Strikt.GetByteCount(schluessel);
        }
        catch (ArgumentException)
        {
            return false;
        }
        return true;
    }

    /// <summary>Die Kennung am Anfang jedes Archivs.</summary>
    private static readonly byte[] Kennung = "KZS1"u8.ToArray();

    /// <summary>Strenges UTF-8 ohne BOM: ungültige Zeichen werfen, statt ersetzt zu werden.</summary>
    private static readonly UTF8Encoding Strikt = new(false, true);

    private readonly Dictionary<string, string> _werte = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at the header size, which is also the size of an empty archive.
    /// </summary>
    public int Bytes { get; private set; } = Kopf;
}
