/*
 * Unit tests for the host platform helpers, feeding edge values such as NaN, infinities,
 * negatives, overlarge sizes, stale times and broken bytes into them and pinning the clamped
 * results. The inset, scale and pixel-copy tests check pure arithmetic. The key-repeat and
 * soft-keyboard tests drive one instance through a fixed call sequence, so each assertion depends
 * on the calls before it. The state-store test covers validation, limits and a byte-exact archive
 * that does not depend on insertion order.
 */
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;
using static Wellavik.UI.Controls.WindowState;

namespace Wellavik.UI.Hosts.Tests;

public class PlattformTests
{
    [Fact]
    public void FenstereinzuegeWerdenBegrenzt()
    {
        // NaN, negative and infinite insets become 0 and 2e5 is capped at 1e5; Verdeckt shows the
        // 30 of the second thickness together with the capped bottom of the first.
        var roh = new Fenstereinzuege(new Thickness(double.NaN, -5, double.PositiveInfinity, 2e5), new Thickness(0, 30, 0, 0));
        Assert.Equal((new Thickness(0, 0, 0, 1e5), new Thickness(0, 30, 0, 1e5)), (roh.Sicher, roh.Verdeckt));
        // Right and bottom get only what left and top leave.
        var b = Fenstereinzuege.Begrenzt(new Thickness(200, 80, 150, 50), new Thickness(400, 0, 0, 0), new Size(300, 100));
        // Traced for 300×100: left 200 leaves 100 for the right (150 cut), top 80 leaves 20 for
        // the bottom (50 cut), and the keyboard's 400 is cut to the width 300.
        Assert.Equal((new Thickness(200, 80, 100, 20), new Thickness(300, 0, 0, 0)), (b.Sicher, b.Tastatur));
        // A NaN width zeroes both horizontal insets while the valid height keeps 10 at top and
        // bottom.
        Assert.Equal(new Thickness(0, 10, 0, 10), Fenstereinzuege.Begrenzt(new Thickness(10), default, new Size(double.NaN, 100)).Sicher);
    }

    [Fact]
    public void PlattformmassRechnetUm()
    {
        // NaN, infinity, zero and negative scales become 1; finite ones are clamped to 0.25..16.
        Assert.Equal([1.0, 1.0, 1.0, 1.0, 16.0, 0.25, 1.5],
            new[] { double.NaN, double.PositiveInfinity, 0, -2, 40, 0.1, 1.5 }.Select(Plattformmass.Begrenze));
        // Dividing by the scale gives 300 / 2 = 150, a NaN coordinate becomes 0, and scale 0 acts
        // as 1.
        Assert.Equal((new Point(150, 0), new Point(300, 7)), (Plattformmass.InEinheiten(300, double.NaN, 2), Plattformmass.InEinheiten(300, 7, 0)));
        // Sizes become whole pixels of at least 1: 0.2 × 1.5 = 0.3 gives 1, NaN gives 1, and 1e9
        // is capped at 16384.
        Assert.Equal(((150, 1), (16384, 1)), (Plattformmass.InPixel(new Size(100, 0.2), 1.5), Plattformmass.InPixel(new Size(1e9, double.NaN), 1)));
        Assert.Equal((2.0, 0.0), (Plattformmass.RastenAusEinheiten(96), Plattformmass.RastenAusEinheiten(double.NaN)));
    }

    [Fact]
    public void PixelkopieBeschneidetUndTauscht()
    {
        var quelle = new PixelFlaeche(12, 4);
        // Each pixel carries its index in the third byte, so a copied value tells which source
        // pixel it came from.
        for (var i = 0; i < quelle.Pixel.Length; i++) quelle.Pixel[i] = 0x11223344u + (uint)i * 0x100;
        // The swap exchanges the second and fourth bytes and leaves the third, so the index
        // survives it.
        uint Getauscht(int i) => 0x11443322u + (uint)i * 0x100;
        // Stride 10 in 25 elements clips to two rows; rows of 9 take the vector path and the tail.
        var ziel = new uint[25];
        // The rectangle clips to source columns 1..11, lands at the same coordinates, and stops at
        // column 9 of the 10-wide row and after row 1: 9 × 2 = 18.
        Assert.Equal(18, Pixelkopie.Kopiere(quelle, new PixelRechteck(1, 0, 20, 20), ziel, 10, 4, true));
        Assert.Equal([0u, Getauscht(1), Getauscht(9), 0u, Getauscht(13), Getauscht(21), 0u], [ziel[0], ziel[1], ziel[9], ziel[10], ziel[11], ziel[19], ziel[20]]);
        // Without the swap, source row 1 (index 12) goes to target row 1 (index 10).
        Assert.Equal((2, quelle.Pixel[12]), (Pixelkopie.Kopiere(quelle, new PixelRechteck(0, 1, 2, 1), ziel, 10, 9, false), ziel[10]));
        Assert.Equal(0, Pixelkopie.Kopiere(quelle, new PixelRechteck(0, 0, 4, 4), ziel, 0, 4, false));
        var a = new PixelRechteck(2, 3, 4, 5);
        // An empty rectangle drops out of the hull; x 2..6, y 3..8 joined with x 0..1, y 8..10
        // spans x 0..6, y 3..10.
        Assert.Equal((a, new PixelRechteck(0, 3, 6, 7)), (Pixelkopie.Huelle(default, a), Pixelkopie.Huelle(a, new PixelRechteck(0, 8, 1, 2))));
    }

    [Fact]
    public void MobilZustandKenntNurVollbildUndNormal()
    {
        // From full screen, Maximiert gives Normal; a repeat, minimising, or maximising from
        // Normal gives null.
        Assert.Equal([Vollbild, Normal, null, null, null], [MobilZustand.Wechsel(Normal, Vollbild), MobilZustand.Wechsel(Vollbild, Maximiert),
            MobilZustand.Wechsel(Vollbild, Vollbild), MobilZustand.Wechsel(Vollbild, Minimiert), MobilZustand.Wechsel(Normal, Maximiert)]);
    }

    [Fact]
    public void TaktplanWartetHoechstensEinenAbstand()
    {
        // The interval is 16: at 105 after a tick at 100 the wait is 16 - 5 = 11, and a clock
        // behind the last tick still waits only 16.
        Assert.Equal([0, 11, 0, 16], [Taktplan.Wartezeit(100, long.MinValue), Taktplan.Wartezeit(105, 100), Taktplan.Wartezeit(200, 100), Taktplan.Wartezeit(50, 100)]);
        // -1 means no deadline: the other value wins, otherwise the smaller one.
        Assert.Equal([5, 3, 3, -1], [Taktplan.Kuerzeste(-1, 5), Taktplan.Kuerzeste(3, -1), Taktplan.Kuerzeste(5, 3), Taktplan.Kuerzeste(-1, -1)]);
    }

    [Fact]
    public void TastenwiederholungHaeltDenRhythmus()
    {
        var w = new Tastenwiederholung();
        // Key 7 pressed at 1000 first repeats at 1600, then every 40.
        w.Beginne(7, 1000);
        Assert.False(w.Nimm(1599, out _));
        Assert.True(w.Nimm(1600, out var taste));
        Assert.Equal((7u, 1640L), (taste, w.Faellig));
        // Slightly late keeps the rhythm; a full interval late restarts from now.
        w.Nimm(1650, out _);
        // Taken 10 late at 1650, the next stays on the grid: 1640 + 40.
        Assert.Equal(1680, w.Faellig);
        w.Nimm(1730, out _);
        w.Ende(8);
        // At 1730 the take is 50 late, a full interval, so 1730 + 40; releasing another key
        // changes nothing.
        Assert.Equal(1770, w.Faellig);
        w.Ende(7);
        Assert.Equal(long.MaxValue, w.Faellig);

        w.Setze(500, 9000);
        w.Beginne(1, 0);
        Assert.True(w.Nimm(5000, out _));
        Assert.Equal(5010, w.Faellig);
        w.Setze(0, 10);
        // With a first value of 0 nothing is ever due, even at long.MaxValue - 1.
        Assert.Equal(long.MaxValue, w.Faellig);
        w.Beginne(1, 0);
        Assert.False(w.Nimm(long.MaxValue - 1, out _));
    }

    [Fact]
    public void TastaturplanZeigtLaedtUndVerbirgt()
    {
        var plan = new Tastaturplan();
        TexteingabeZustand text = new(true), zahl = new(true, Tastaturart.Zahl), keine = new(true, Tastaturart.Keine);
        Assert.Equal([Tastaturschritt.Zeigen, Tastaturschritt.Nichts, Tastaturschritt.NeuLaden], [plan.Melde(text), plan.Melde(text), plan.Melde(zahl)]);
        // A hide cancelled within the same pass reloads, since the platform may have begun closing.
        Assert.Equal(Tastaturschritt.Nichts, plan.Melde(keine));
        // Keine does not hide at once; the hide waits for Pruefe while the keyboard still counts
        // as open.
        Assert.True(plan.VerbergenAusstehend && plan.Offen);
        Assert.Equal(Tastaturschritt.NeuLaden, plan.Melde(zahl));
        plan.Melde(default);
        // The deferred hide is reported once; with no field focused a touch shows nothing.
        Assert.Equal([Tastaturschritt.Verbergen, Tastaturschritt.Nichts, Tastaturschritt.Nichts], [plan.Pruefe(), plan.Pruefe(), plan.NachBeruehrung()]);
        Assert.False(plan.Offen);
        plan.Melde(text);
        plan.VomSystemGeschlossen();
        // Closed by the system under a focused field, the keyboard returns on the next touch.
        Assert.Equal(Tastaturschritt.Zeigen, plan.NachBeruehrung());
    }

    [Fact]
    public unsafe void TextumwandlungKuerztAufGrenzen()
    {
        var utf8 = "a€😀"u8.ToArray();
        // The raw cut backs off to a code point boundary instead of leaving U+FFFD, and no pair is split.
        Assert.Equal(["a€😀", "€", "a€", "", "\uFFFDx"], [Textumwandlung.AusUtf8(utf8), Textumwandlung.AusUtf8("€😀"u8, 2),
            Textumwandlung.AusUtf8(utf8, 3), Textumwandlung.AusUtf8(utf8, 0), Textumwandlung.AusUtf8([0xFF, (byte)'x'])]);
        // Byte offsets map to UTF-16 indexes: 1→1, 4→2, 8→4; offsets inside a character fall back
        // to its start, 99 is capped, and an invalid byte counts as one unit.
        Assert.Equal([0, 1, 1, 2, 2, 4, 4, 1], new[] { -1, 1, 2, 4, 7, 8, 99 }.Select(n => Textumwandlung.Utf16Index(utf8, n)).Append(Textumwandlung.Utf16Index([0xFF], 1)));
        fixed (byte* z = "hallo\0x"u8)
        {
            Assert.Equal(("hallo", "hal", ""), (Textumwandlung.AusUtf8Zeiger(z), Textumwandlung.AusUtf8Zeiger(z, 3), Textumwandlung.AusUtf8Zeiger(null)));
        }
    }

    [Fact]
    public void ZustandsspeicherPrueftUndSchreibtGeordnet()
    {
        var s = new Zustandsspeicher();
        // Rejected: empty key, a 257-character key, a lone surrogate in a key or in a value.
        Assert.False(s.Setze("", "x") || s.Setze(new string('k', 257), "x") || s.Setze("\uD800", "x") || s.Setze("k", "a\uDC00"));
        Assert.True(s.Setze("ab", "xyz"));
        // An empty store counts 6; the entry adds a 2-byte key length, 2 key bytes, a 4-byte value
        // length and 3 value bytes.
        Assert.Equal(6 + 2 + 2 + 4 + 3, s.Bytes);
        Assert.False(s.Setze("gross", new string('x', Zustandsspeicher.MaxBytes)));
        // A null value removes the entry, so the size drops back to 6.
        Assert.True(s.Setze("ab", null) && !s.Entferne("ab") && s.Bytes == 6);
        for (var i = 0; i < Zustandsspeicher.MaxEintraege; i++) Assert.True(s.Setze($"{i:D3}", "w"));
        Assert.False(s.Setze("neu", "w"));
        Assert.True(s.Setze("000", "ersetzt"));

        Zustandsspeicher andersrum = new(), vorwaerts = new();
        andersrum.Setze("b", "2");
        andersrum.Setze("a", "1");
        vorwaerts.Setze("a", "1");
        vorwaerts.Setze("b", "2");
        var daten = andersrum.Schreibe();
        // Keys are written sorted, so insertion order does not change the bytes.
        Assert.Equal(daten, vorwaerts.Schreibe());
        // Keys out of order, trailing bytes and a bad value byte each make the archive empty.
        byte[] vertauscht = [.. daten], kaputt = [.. daten];
        (vertauscht[8], vertauscht[16]) = (daten[16], daten[8]);
        kaputt[13] = 0xFF;
        Assert.All([vertauscht, [.. daten, 0], kaputt], d => Assert.Equal(0, Zustandsspeicher.Aus(d).Anzahl));
    }
}
