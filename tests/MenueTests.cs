using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Tests;

// HeadlessHost.Starte swaps the static TrayIcon.Dienst, so these tests must not overlap another start.
[CollectionDefinition(nameof(MenueTests), DisableParallelization = true)]
public class MenueFolge;

[Collection(nameof(MenueTests))]
public class MenueTests
{
    /// <summary>Datei (with Oeffnen, a separator and a disabled Gesperrt), a separator and Ende.</summary>
    private static Menu Baue(out MenuItem datei, out MenuItem oeffnen, out MenuItem gesperrt)
    {
        oeffnen = new MenuItem { Header = "Oeffnen" };
        gesperrt = new MenuItem { Header = "Gesperrt", IsEnabled = false };
        // A height gives the menu room in the window, since an item measures nothing itself.
        datei = new MenuItem { Header = "Datei", Height = 20 };
        datei.FuegeHinzu(oeffnen);
        datei.FuegeHinzu(new Separator());
        datei.FuegeHinzu(gesperrt);
        var menue = new Menu();
        menue.FuegeHinzu(datei);
        menue.FuegeHinzu(new Separator());
        menue.FuegeHinzu(new MenuItem { Header = "Ende" });
        return menue;
    }

    [Fact]
    public void MenueSitztInDerSystemleiste()
    {
        var menue = Baue(out _, out var oeffnen, out _);
        menue.ImSystemGewuenscht = true;
        var (_, v, f, _) = Aufbau.Oeffne(menue, vorher: f => f.HatSystemleiste = true);
        f.TakteBisRuhe();
        Assert.Same(menue, f.Menueleiste);
        Assert.Equal(default, menue.DesiredSize);

        int klicks = 0;
        oeffnen.Click += (_, _) => klicks++;
        NativesMenue.Aus(f.Menueleiste)[0].Unter[0].Waehle();
        Assert.Equal(1, klicks);

        v.Schliesse();
        Assert.Null(f.Menueleiste);
        Assert.False(menue.ImSystem);

        // Without a system bar the wish is not met and the menu keeps its room in the window.
        var ohne = Baue(out _, out _, out _);
        ohne.ImSystemGewuenscht = true;
        var (_, _, g, _) = Aufbau.Oeffne(ohne);
        g.TakteBisRuhe();
        Assert.Null(g.Menueleiste);
        Assert.Equal(20, ohne.DesiredSize.Height);
    }

    [Fact]
    public void SystemwunschNachDemErstenBild()
    {
        var menue = Baue(out _, out _, out _);
        var (_, _, f, _) = Aufbau.Oeffne(menue, vorher: f => f.HatSystemleiste = true);
        f.TakteBisRuhe();
        Assert.Null(f.Menueleiste);

        // The window only looks after an invalid measure, which the wish itself has to cause.
        menue.ImSystemGewuenscht = true;
        f.TakteBisRuhe();
        Assert.Same(menue, f.Menueleiste);
        Assert.Equal(default, menue.DesiredSize);

        menue.ImSystemGewuenscht = false;
        f.TakteBisRuhe();
        Assert.Null(f.Menueleiste);
        Assert.Equal(20, menue.DesiredSize.Height);
    }

    [Fact]
    public void TaskleistensymbolMitMenue()
    {
        var alt = TrayIcon.Dienst;
        var vorige = new HeadlessTaskleiste();
        TrayIcon.Dienst = vorige;
        try
        {
            var host = new HeadlessHost();
            var icon = new TrayIcon { Menu = Baue(out _, out var oeffnen, out _) };
            host.Starte(() => icon.Zeige());
            Assert.Same(vorige, TrayIcon.Dienst);
            Assert.Equal([icon], host.Taskleiste.Symbole);

            int klicks = 0, gewaehlt = 0;
            icon.Click += (_, _) => klicks++;
            oeffnen.Click += (_, _) => gewaehlt++;
            Assert.True(host.Taskleiste.Klicke(icon));
            Assert.True(host.Taskleiste.Waehle(icon, "Datei", "Oeffnen"));
            Assert.Equal((1, 1), (klicks, gewaehlt));

            // A disabled leaf, a separator (empty caption) and a submenu entry are refused.
            Assert.False(host.Taskleiste.Waehle(icon, "Datei", "Gesperrt"));
            Assert.False(host.Taskleiste.Waehle(icon, "Datei", ""));
            Assert.False(host.Taskleiste.Waehle(icon, "Datei"));

            // Shown again under the restored service, the icon leaves the host's bar; it is then
            // removed from the service that holds it even with no service set.
            icon.Zeige();
            Assert.Empty(host.Taskleiste.Symbole);
            Assert.Equal([icon], vorige.Symbole);
            TrayIcon.Dienst = null;
            icon.Entferne();
            Assert.False(icon.IstSichtbar);
            Assert.Empty(vorige.Symbole);
            Assert.False(host.Taskleiste.Klicke(icon));
        }
        finally
        {
            TrayIcon.Dienst = alt;
        }
    }

    [Fact]
    public void NativesMenueFolgtDenEintraegen()
    {
        Assert.Empty(NativesMenue.Aus(null));
        var menue = Baue(out var datei, out var oeffnen, out var gesperrt);
        // An element that is neither item nor separator has no native form.
        menue.FuegeHinzu(new Flaeche(Color.FromRgb(0, 0, 0)));
        int klicks = 0;
        oeffnen.Click += (_, _) => klicks++;
        gesperrt.Click += (_, _) => klicks++;

        var eintraege = NativesMenue.Aus(menue);
        Assert.Equal(["Datei", "", "Ende"], eintraege.Select(e => e.Anzeige));
        Assert.Equal(["Oeffnen", "", "Gesperrt"], eintraege[0].Unter.Select(e => e.Anzeige));
        var trenner = eintraege[1];
        Assert.Equal((true, false, 0), (trenner.IstTrenner, trenner.IsEnabled, trenner.Unter.Count));
        trenner.Waehle();
        Assert.False(eintraege[0].Unter[2].IsEnabled);
        eintraege[0].Unter[2].Waehle();
        Assert.Equal(0, klicks);

        // Under a disabled parent an entry cannot be used, as in the window.
        datei.IsEnabled = false;
        var unter = NativesMenue.Aus(menue)[0].Unter[0];
        Assert.False(unter.IsEnabled);
        unter.Waehle();
        Assert.Equal(0, klicks);
    }
}
