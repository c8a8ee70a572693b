/*
 * Tests how a headless host drives an open window through its lifecycle, the system's appearance
 * and safe insets. Each test opens content with Aufbau.Oeffne, which hands back the host, a window
 * handle, a frame double and the window. The test then changes host state directly and checks the
 * recorded frames, pictures, pixels or theme. Theme tests link the window to the host through
 * Themefolge, whose hints override the system values.
 */
using Wellavik.UI.Animation;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Hosts.Tests;

public class LebenTests
{
    [Fact]
    public void HintergrundVerbirgtOffeneFensterUndVordergrundZeigtSie()
    {
        var (host, _, f, _) = Aufbau.Oeffne(new Flaeche(Color.FromRgb(0, 255, 0)));
        var phasen = new List<Lebensphase>();
        host.Lebenszyklus.PhaseGeaendert += phasen.Add;
        host.MeldePhase(Lebensphase.Vordergrund);
        f.Takt();
        var bild = f.Bild;
        Assert.NotNull(bild);

        // Memory pressure reaches the app; a visible window only trims and keeps its picture.
        Speicherdruck? druck = null;
        host.Lebenszyklus.Speicherwarnung += d => druck = d;
        host.MeldeSpeicher(Speicherdruck.Kritisch);
        Assert.Equal(Speicherdruck.Kritisch, druck);
        // After a critical memory warning the next tick reports no drawing, and the picture
        // instance stays the same.
        Assert.False(f.Takt());
        Assert.Same(bild, f.Bild);

        // Moving to the background passes through Inaktiv, and each step raises PhaseGeaendert, so
        // three phases are recorded in order.
        host.MeldePhase(Lebensphase.Hintergrund);
        Assert.Equal([Lebensphase.Vordergrund, Lebensphase.Inaktiv, Lebensphase.Hintergrund], phasen);
        Assert.Null(f.Bild);
        // The protocol is cleared so that GezeigteBereiche holds only what the following tick
        // shows.
        f.LeereProtokoll();
        // A hidden window asks for no frame and draws nothing even when ticked.
        f.Takt();
        Assert.Empty(f.GezeigteBereiche);

        host.MeldePhase(Lebensphase.Vordergrund);
        // Returning to the foreground requests a frame, and the next tick shows the whole 200 by
        // 100 area again.
        Assert.True(f.BildAngefordert);
        f.Takt();
        Assert.Equal(new Raster.PixelRechteck(0, 0, 200, 100), Assert.Single(f.GezeigteBereiche));

        // Saved values come back into the next run; a broken archive gives none.
        host.Lebenszyklus.Sichern += z => z.Setze("seite", "3");
        var gesichert = host.Lebenszyklus.Sichere();
        var neu = new HeadlessHost();
        neu.Lebenszyklus.StelleWiederHer(gesichert);
        Assert.Equal("3", neu.Lebenszyklus.Gespeichert?.Lies("seite"));
        // Cutting the last byte makes the archive broken; restoring it clears the values restored
        // before rather than keeping them.
        neu.Lebenszyklus.StelleWiederHer(gesichert.AsSpan(0, gesichert.Length - 1));
        Assert.Null(neu.Lebenszyklus.Gespeichert);
    }

    [Fact]
    public void ThemeFolgtSystemUndHinweisen()
    {
        var (host, v, _, window) = Aufbau.Oeffne(new Flaeche(default));
        var kind = (UIElement)window.Content!;
        // Verbinde applies the host's appearance to the window's theme and returns the object
        // whose hint properties override it.
        var folge = Themefolge.Verbinde(host, window);
        Assert.False(window.WirksamesTheme.Dunkel);

        var farben = new Systemfarben(Color.FromRgb(0, 0, 0), Color.FromRgb(255, 255, 255), default, default, default, default);
        host.SetzeSystemDarstellung(new SystemDarstellung(Color.FromRgb(200, 0, 0), true, true, "Cantarell", farben, BewegungReduziert: true));
        Assert.Equal((true, Color.FromRgb(200, 0, 0), "Cantarell", true, farben), (window.Theme!.Dunkel, window.Theme.Akzent, window.Theme.Schrift, window.Theme.Kontrast, window.Theme.Kontrastfarben));
        Assert.True(Bewegung.GetReduziert(kind));

        // A hint wins over the system; high-contrast colours come only with the system's own contrast.
        folge.Dunkel = false;
        folge.BewegungReduziert = false;
        Assert.False(window.Theme.Dunkel);
        Assert.False(Bewegung.GetReduziert(kind));
        host.SetzeSystemDarstellung(new SystemDarstellung(Color.FromRgb(200, 0, 0), true, false, "Cantarell"));
        folge.Kontrast = true;
        // The contrast hint turns contrast on, but Kontrastfarben stays null because the system
        // reports no contrast of its own.
        Assert.Equal((true, null), (window.Theme.Kontrast, window.Theme.Kontrastfarben));

        // An unchanged input keeps the same theme instance, so no new theme pass starts.
        var vorher = window.Theme;
        folge.Schrift = null;
        Assert.Same(vorher, window.Theme);

        // Closing the window ends the following.
        v.Schliesse();
        host.SetzeSystemDarstellung(new SystemDarstellung(Color.FromRgb(0, 0, 200), true, false, "Cantarell"));
        // After closing, the new blue accent is ignored and the earlier red remains.
        Assert.Equal(Color.FromRgb(200, 0, 0), window.Theme.Akzent);
    }

    [Fact]
    public void ThemeNenntDieSpracheDesHinweises()
    {
        var (host, _, _, window) = Aufbau.Oeffne(new Flaeche(default));
        var folge = Themefolge.Verbinde(host, window);
        folge.Sprache = Designsprache.Material;
        Assert.Equal(Designsprache.Material, window.Theme!.Sprache);
        folge.Sprache = Designsprache.Fluent;
        Assert.Equal(Designsprache.Fluent, window.Theme.Sprache);
    }

    [Fact]
    public void InhaltLiegtInnerhalbDerSicherenEinzuege()
    {
        var inhalt = new Flaeche(Color.FromRgb(255, 0, 0));
        var (_, _, f, window) = Aufbau.Oeffne(inhalt);
        f.SetzeEinzuege(new Thickness(10, 20, 5, 0), default);
        f.Takt();
        // With a 200 by 100 window and insets of 10 left, 20 top and 5 right, the content gets a
        // width of 200 − 10 − 5 = 185 and a height of 100 − 20 = 80.
        Assert.Equal(new Rect(10, 20, 185, 80), Visual.Transformiere(new Rect(0, 0, inhalt.Bounds.Width, inhalt.Bounds.Height), inhalt.LokalZuWurzel));
        // The inset area keeps the background: the window draws nothing there.
        Assert.Equal(0u, f.Bild!.Pixel[5]);
        Assert.Equal(0xFFFF0000u, f.Bild.Pixel[25 * 200 + 15]);
    }
}
