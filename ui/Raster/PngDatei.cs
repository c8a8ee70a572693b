/*
 * Encodes a premultiplied pixel surface as a PNG stream: signature, IHDR header, one
 * zlib-compressed IDAT chunk holding every row, then IEND. Each pixel is un-premultiplied into
 * RGBA bytes before compression. Block frames each chunk with its length, type and CRC-32, using a
 * table built once when the type loads. Only the compressed data is gathered in memory, so that
 * its length can be written ahead of it.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Wellavik.UI.Raster;

/// <summary>Schreibt eine Pixelfläche als PNG: RGBA mit 8 Bit je Kanal, nicht vormultipliziert.</summary>
public static class PngDatei {
    private static readonly uint[] _tafel = BaueTafel();

    /// <summary>Schreibt die ganze Fläche als PNG-Datei in <paramref name="ziel"/>.</summary>
    public static void Schreibe(PixelFlaeche flaeche, Stream ziel) {
        ziel.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        var kopf = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(kopf, flaeche.Breite);
        BinaryPrimitives.WriteInt32BigEndian(kopf.AsSpan(4), flaeche.Hoehe);
        // Bit depth 8 and colour type 6 (RGBA); bytes 10 to 12 stay zero for the default
        // compression, filter and interlace methods.
        kopf[8] = 8;
        kopf[9] = 6;
        Block(ziel, "IHDR"u8, kopf);

        using var daten = new MemoryStream();
        // The block must close before the IDAT write so the zlib stream flushes its last data into
        // daten; leaveOpen keeps daten readable.
        using (var packer = new ZLibStream(daten, CompressionLevel.Optimal, leaveOpen: true)) {
            // Each row starts with filter byte 0 (none), which the zeroed first byte already is.
            var zeile = new byte[1 + 4 * flaeche.Breite];
            for (int y = 0; y < flaeche.Hoehe; y++) {
                var pixel = flaeche.Pixel.AsSpan(y * flaeche.Breite, flaeche.Breite);
                for (int x = 0; x < pixel.Length; x++) {
                    uint p = pixel[x], a = p >> 24;
                    int i = 1 + 4 * x;
                    zeile[i] = Entmultipliziere(p >> 16, a);
                    zeile[i + 1] = Entmultipliziere(p >> 8, a);
                    zeile[i + 2] = Entmultipliziere(p, a);
                    zeile[i + 3] = (byte)a;
                }
                packer.Write(zeile);
            }
        }
        // GetBuffer can be longer than what was written, so only Length bytes are sent.
        Block(ziel, "IDAT"u8, daten.GetBuffer().AsSpan(0, (int)daten.Length));
        Block(ziel, "IEND"u8, []);
    }

    /// <summary>
    /// Only the low byte of kanal counts; alpha 0 yields 0 instead of dividing by zero. Example:
    /// kanal 64, a 128 gives (16320 + 64) / 128 = 128.
    /// </summary>
    private static byte Entmultipliziere(uint kanal, uint a) =>
        a == 0 ? (byte)0 : (byte)(((kanal & 255) * 255 + a / 2) / a);

    private static void Block(Stream ziel, ReadOnlySpan<byte> art, ReadOnlySpan<byte> daten) {
        Span<byte> kopf = stackalloc byte[8];
        BinaryPrimitives.WriteInt32BigEndian(kopf, daten.Length);
        art.CopyTo(kopf[4..]);
        ziel.Write(kopf);
        ziel.Write(daten);
        // The checksum covers the chunk type and its data, not the length.
        Span<byte> pruefsumme = stackalloc byte[4];
        // The CRC starts at all ones and is inverted at the end.
        BinaryPrimitives.WriteUInt32BigEndian(pruefsumme, ~Crc(Crc(uint.MaxValue, kopf[4..]), daten));
        ziel.Write(pruefsumme);
    }

    private static uint Crc(uint crc, ReadOnlySpan<byte> daten) {
        foreach (byte b in daten) crc = _tafel[(crc ^ b) & 255] ^ (crc >> 8);
        return crc;
    }

    private static uint[] BaueTafel() {
        var tafel = new uint[256];
        for (uint n = 0; n < 256; n++) {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            tafel[n] = c;
        }
        return tafel;
    }
}
