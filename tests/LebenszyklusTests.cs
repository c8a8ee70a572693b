/*
 * Tests Lebenszyklus. A phase report walks one step at a time and raises PhaseGeaendert for each
 * step. A report made inside a handler ends the walk in progress. Handler exceptions are thrown
 * after the walk or passed to an error callback. Sichern handlers write values that
 * StelleWiederHer reads back.
 */
using static Wellavik.UI.Hosts.Lebensphase;

namespace Wellavik.UI.Hosts.Tests;

public class LebenszyklusTests
{
    [Fact]
    public void PhasenSchreitenEinzelnVoran()
    {
        var lz = new Lebenszyklus();
        List<Lebensphase> gesehen = [];
        lz.PhaseGeaendert += gesehen.Add;
        // The first report jumps straight to its target.
        foreach (var p in new[] { Hintergrund, Vordergrund, Vordergrund, Erstellt, (Lebensphase)9, Beendet, Vordergrund }) lz.Melde(p);
        // Hintergrund is set directly and Vordergrund steps through Inaktiv. The repeat, Erstellt
        // and the undefined 9 change nothing. Beendet steps down through Inaktiv and Hintergrund.
        // Vordergrund after Beendet is ignored.
        Assert.Equal([Hintergrund, Inaktiv, Vordergrund,
            Inaktiv, Hintergrund, Beendet], gesehen);
        Assert.Equal(Beendet, lz.Phase);
    }

    [Fact]
    public void VerschachtelteMeldungBrichtDieLaufendeAb()
    {
        var lz = new Lebenszyklus();
        lz.Melde(Vordergrund);
        List<string> gesehen = [];
        lz.PhaseGeaendert += p =>
        {
            gesehen.Add($"a{p}");
            // This nested report replaces the walk from Vordergrund to Hintergrund while it stands
            // at Inaktiv.
            if (p == Inaktiv) lz.Melde(Vordergrund);
        };
        lz.PhaseGeaendert += p => gesehen.Add($"b{p}");
        lz.Melde(Hintergrund);
        // b never hears the stale Inaktiv, and the walk to Hintergrund ends.
        Assert.Equal(["aInaktiv", "aVordergrund", "bVordergrund"], gesehen);
        Assert.Equal(Vordergrund, lz.Phase);

        List<Exception> fehler = [];
        var tief = new Lebenszyklus(fehler.Add);
        int rufe = 0;
        tief.PhaseGeaendert += p =>
        {
            rufe++;
            // Each step reports the opposite phase, so the nesting goes on until the depth limit;
            // the error then goes to the callback instead of being thrown.
            tief.Melde(p == Vordergrund ? Inaktiv : Vordergrund);
        };
        tief.Melde(Vordergrund);
        Assert.Equal(Lebenszyklus.MaxTiefe, rufe);
        Assert.IsType<InvalidOperationException>(Assert.Single(fehler));
    }

    [Fact]
    public void WerfendeAbonnentenUndFehlerweg()
    {
        var lz = new Lebenszyklus();
        lz.Melde(Vordergrund);
        var erste = new InvalidOperationException("erste");
        List<Lebensphase> gesehen = [];
        lz.PhaseGeaendert += _ => throw erste;
        lz.PhaseGeaendert += _ => throw new ArgumentException();
        // Still runs after the two throwing handlers before it.
        lz.PhaseGeaendert += gesehen.Add;
        // The first exception comes back only after every subscriber and every step has run.
        Assert.Same(erste, Assert.Throws<InvalidOperationException>(() => lz.Melde(Hintergrund)));
        Assert.Equal([Inaktiv, Hintergrund], gesehen);

        List<Exception> weg = [];
        var mitWeg = new Lebenszyklus(weg.Add);
        mitWeg.PhaseGeaendert += _ => throw erste;
        mitWeg.Melde(Vordergrund);
        Assert.Equal([erste], weg);

        // An error callback that throws lets its own exception out of Sichere.
        var falscherWeg = new Lebenszyklus(_ => throw new FormatException());
        falscherWeg.Sichern += _ => throw erste;
        Assert.Throws<FormatException>(() => falscherWeg.Sichere());
    }

    [Fact]
    public void SichernUndWiederherstellen()
    {
        var lz = new Lebenszyklus();
        lz.Sichern += s => s.Setze("zähler", "3");
        lz.Sichern += s => s.Setze("name", "Ölfass");
        lz.StelleWiederHer(lz.Sichere());
        Assert.Equal(("3", "Ölfass"), (lz.Gespeichert!.Lies("zähler"), lz.Gespeichert.Lies("name")));
        // Garbage and an empty archive both count as nothing saved.
        lz.StelleWiederHer([1, 2, 3]);
        Assert.Null(lz.Gespeichert);
        // A cycle with no Sichern handlers saves an empty archive.
        lz.StelleWiederHer(new Lebenszyklus().Sichere());
        Assert.Null(lz.Gespeichert);
    }
}
