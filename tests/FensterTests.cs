/*
 * Drives a headless window through its host connection. Properties given at creation reach the
 * surface before it is shown. Setters show up on the surface and are echoed by the connection's
 * events. A SchliessenAngefragt handler can refuse a close request that comes from the surface.
 * Each connected window counts in OffeneFenster until it is closed.
 */
using Wellavik.UI.Controls;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Tests;

public class FensterTests
{
    [Fact]
    public void FensterOeffnenUndSteuern()
    {
        var host = new HeadlessHost();
        var fenster = new List<HeadlessFenster>();
        host.BeiNeuemFenster = fenster.Add;
        var window = new Window { Title = "Start", Wunschgroesse = new Size(320, 240), ShowInTaskbar = false, Content = new Flaeche(Color.FromRgb(0, 0, 255)) };
        IFensterVerbindung v = null!;
        // The connection is made inside Starte, and BeiNeuemFenster hands over the surface it
        // creates.
        host.Starte(() => v = ((IFensterHost)host).Verbinde(window));
        var f = Assert.Single(fenster);
        // Title, wished size and taskbar flag reach the surface when it is created, before it is shown.
        Assert.Equal(("Start", new Size(320, 240), false, false), (f.Titel, f.Groesse, f.ImTaskleiste, f.IstSichtbar));
        Assert.True(f.BildAngefordert);
        v.Zeige();

        Size? groesse = null; WindowState? zustand = null; Point? lage = null;
        var aktiv = new List<bool>();
        v.GroesseGeaendert += g => groesse = g;
        v.ZustandGeaendert += z => zustand = z;
        v.AktivGeaendert += aktiv.Add;
        v.LageGeaendert += l => lage = l;
        v.SetzeTitel("Neu");
        v.SetzeGroesse(new Size(300, 150));
        v.SetzeZustand(WindowState.Maximiert);
        v.SetzeLage(new Point(10, 20));
        v.Sperre(true);
        v.Aktiviere();
        // Aktiviere reported true; this deactivation from the surface adds false.
        f.Melde(FensterAenderungsArt.Deaktiviert);
        Assert.Equal(("Neu", new Size(300, 150), WindowState.Maximiert, new Point(10, 20), true, true), (f.Titel, f.Groesse, f.Zustand, f.Lage, f.IstGesperrt, f.IstSichtbar));
        Assert.Equal((new Size(300, 150), WindowState.Maximiert, new Point(10, 20)), (groesse, zustand, lage));
        Assert.Equal([true, false], aktiv);

        bool closed = false, geschlossen = false;
        window.Closed += (_, _) => closed = true;
        v.Geschlossen += () => geschlossen = true;
        bool abbrechen = true;
        v.SchliessenAngefragt += e => e.Cancel = abbrechen;
        // Refused: FrageSchliessen returns false, neither close event fires and the window stays
        // counted.
        Assert.False(f.FrageSchliessen());
        Assert.False(closed || geschlossen);
        Assert.Equal(1, host.OffeneFenster);
        abbrechen = false;
        Assert.True(f.FrageSchliessen());
        Assert.True(closed && geschlossen);
        Assert.Equal(0, host.OffeneFenster);

        // Closing from the app side takes the same way.
        var zweites = ((IFensterHost)host).Verbinde(new Window());
        bool auch = false;
        zweites.Geschlossen += () => auch = true;
        Assert.Equal(1, host.OffeneFenster);
        zweites.Schliesse();
        Assert.True(auch);
        Assert.Equal(0, host.OffeneFenster);
    }
}
