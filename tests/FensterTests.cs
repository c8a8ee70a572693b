using System.ComponentModel;
using Wellavik.UI.Controls;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Tests;

public class FensterTests
{
    [Fact]
    public void FensterOeffnenUndSteuern()
    {
        var (host, v, f, window) = Aufbau.Oeffne(new Flaeche(Color.FromRgb(0, 0, 255)));
        Size? groesse = null; WindowState? zustand = null; bool? aktiv = null; Point? lage = null;
        v.GroesseGeaendert += g => groesse = g;
        v.ZustandGeaendert += z => zustand = z;
        v.AktivGeaendert += a => aktiv = a;
        v.LageGeaendert += l => lage = l;
        Assert.True(f.IstSichtbar);
        Assert.Equal(1, host.OffeneFenster);

        v.SetzeTitel("Neu");
        v.SetzeGroesse(new Size(300, 150));
        v.SetzeZustand(WindowState.Maximiert);
        v.SetzeLage(new Point(10, 20));
        v.Sperre(true);
        v.Aktiviere();
        Assert.Equal(("Neu", new Size(300, 150), WindowState.Maximiert, new Point(10, 20), true), (f.Titel, f.Groesse, f.Zustand, f.Lage, f.IstGesperrt));
        Assert.Equal((new Size(300, 150), WindowState.Maximiert, true, new Point(10, 20)), (groesse, zustand, aktiv, lage));

        bool closed = false, geschlossen = false;
        window.Closed += (_, _) => closed = true;
        v.Geschlossen += () => geschlossen = true;
        v.SchliessenAngefragt += e => e.Cancel = true;
        Assert.False(f.FrageSchliessen());
        Assert.False(closed);
        v.Schliesse();
        Assert.True(closed && geschlossen);
        Assert.Equal(0, host.OffeneFenster);
    }
}
