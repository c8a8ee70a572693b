/*
 * Tests the services an element reaches through EingabeVerwaltung once its window is shown on a
 * HeadlessHost: the clipboard, dragging out, drag format conversion, file dialogs, the colour
 * picker, and web and media views placed over an element. Each test opens a window through
 * Aufbau.Oeffne with a Flaeche as content. It then drives the HeadlessFenster on one side and the
 * service on the other, checking that both sides agree. Closing the connection is expected to
 * remove the picker and to dispose every system view.
 */
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Tests;

public class DiensteTests
{
    private static readonly Color Rot = Color.FromRgb(255, 0, 0);

    /// <summary>
    /// The null-forgiving operator relies on EingabeVerwaltung.Von finding services for an element
    /// whose window is already shown.
    /// </summary>
    private static (HeadlessFenster Fenster, IFensterVerbindung Verbindung, EingabeVerwaltung Dienste) Oeffne(Flaeche element)
    {
        var (_, v, f, _) = Aufbau.Oeffne(element);
        return (f, v, EingabeVerwaltung.Von(element)!);
    }

    [Fact]
    public void ZwischenablageTraegtTextUndFormate()
    {
        var (f, _, d) = Oeffne(new Flaeche(Rot));
        var ablage = Assert.IsAssignableFrom<IZwischenablageFormate>(d.Zwischenablage);
        Assert.True(ablage.SchreibeFormate("Hallo", [("text/html", "<b>Hallo</b>")]));
        // The window side stores the plain text and each extra format keyed by MIME type.
        Assert.Equal(("Hallo", "<b>Hallo</b>"), (f.ZwischenablageText, f.ZwischenablageFormate["text/html"]));
        Assert.Equal(("Hallo", "<b>Hallo</b>"), (ablage.LeseText(), ablage.LeseFormat("text/html")));
    }

    [Fact]
    public void ZwischenablageVerweigertUndErsetzt()
    {
        var (f, _, d) = Oeffne(new Flaeche(Rot));
        var ablage = (IZwischenablageFormate)d.Zwischenablage!;
        ablage.SchreibeFormate("alt", [("text/html", "<i>alt</i>")]);
        // Plain text replaces the whole clipboard, formats included.
        Assert.True(ablage.SchreibeText("neu"));
        Assert.Null(ablage.LeseFormat("text/html"));

        f.ZwischenablageVerweigert = true;
        Assert.Null(ablage.LeseText());
        Assert.False(ablage.SchreibeText("x"));
        Assert.False(ablage.SchreibeFormate("x", [("text/html", "x")]));
        f.ZwischenablageVerweigert = false;
        // Writes refused while blocked left the content unchanged, so "neu" is still there and the
        // HTML format is still gone.
        Assert.Equal(("neu", null), (ablage.LeseText(), ablage.LeseFormat("text/html")));
    }

    [Fact]
    public async Task ZiehenHinausEndetBeimHost()
    {
        var (f, _, d) = Oeffne(new Flaeche(Rot));
        var daten = new DataObject();
        daten.SetText("Hallo");
        // The returned task stays pending until the host ends the drag. The host side records the
        // data and the allowed effects.
        var wirkung = d.ZiehenHinaus!.ZieheHinausAsync(daten, DragDropEffects.Copy | DragDropEffects.Move);
        Assert.Equal((daten, DragDropEffects.Copy | DragDropEffects.Move), f.ZiehenHinaus);
        Assert.False(wirkung.IsCompleted);

        f.BeendeZiehenHinaus(DragDropEffects.Move);
        // The effect the host chose completes the task, and the host clears its record of the
        // drag.
        Assert.Equal(DragDropEffects.Move, await wirkung);
        Assert.Null(f.ZiehenHinaus);
    }

    [Fact]
    public void ZiehformateHinUndZurueck()
    {
        // The temporary file name contains a space, so it must survive conversion into a URI list
        // and back.
        var pfad = Path.Combine(Path.GetTempPath(), "mit leer.txt");
        var daten = new DataObject();
        daten.SetFiles([pfad]);
        daten.SetDateien(new Pfaddatei(pfad));
        daten.SetAdressen([new Uri("https://beispiel.de/a?b=1")]);
        daten.SetText("Grüße");
        // Maps each offered type to the bytes it would supply. The assertion below pins both the
        // set and the order of those types.
        var typen = Ziehformate.Angeboten(daten).ToDictionary(t => t, t => Ziehformate.Inhalt(daten, t)!);
        Assert.Equal([Ziehformate.UriListe, Ziehformate.TextUtf8, Ziehformate.Utf8String, Ziehformate.Text], typen.Keys);

        var zurueck = Ziehformate.AusTypen(typen);
        Assert.Equal([pfad], zurueck.AlleDateipfade());
        Assert.Equal([new Uri("https://beispiel.de/a?b=1")], zurueck.GetAdressen());
        Assert.Equal("Grüße", zurueck.GetText());

        // Without text the URI list stands in as text; a native terminator and HTML are read too.
        var nurAdresse = new DataObject();
        nurAdresse.SetAdressen([new Uri("https://beispiel.de/")]);
        // With no text set, asking for Text yields the URI's bytes.
        Assert.Equal("https://beispiel.de/"u8.ToArray(), Ziehformate.Inhalt(nurAdresse, Ziehformate.Text));
        var gelesen = Ziehformate.AusTypen(new Dictionary<string, byte[]>
        {
            [Ziehformate.Text] = [.. "a\0b"u8],
            [Ziehformate.Html] = [.. "<b>x</b>"u8],
            [Ziehformate.UriListe] = [.. "# Kommentar\r\nfile://anderer/x\r\nfile:///tmp/y\r\n"u8],
        });
        Assert.Equal(("a", "<b>x</b>"), (gelesen.GetText(), gelesen.GetData(Ziehformate.Html)));
        Assert.Equal([new Uri("file:///tmp/y").LocalPath], gelesen.AlleDateipfade());
        // Neither file URI counts as an address.
        Assert.Empty(gelesen.GetAdressen());
        Assert.Empty(Ziehformate.Angeboten(new DataObject()));
    }

    [Fact]
    public async Task DateiauswahlGibtGewaehltes()
    {
        var (f, _, d) = Oeffne(new Flaeche(Rot));
        f.BeiOeffnen = o => [new Pfaddatei("/a.txt"), new Pfaddatei("/b.txt")];
        f.BeiSpeichern = o => new Pfaddatei("/ziel/" + o.Vorschlag);
        f.BeiOrdner = o => [new Ordner("/x/"), new Ordner("/y")];
        var auswahl = d.Dateiauswahl!;

        // Names are the last path segment.
        Assert.Equal(["a.txt", "b.txt"], (await auswahl.OeffneAsync(new() { Mehrfach = true })).Select(x => x.Name));
        Assert.Equal("/ziel/a.txt", Assert.IsType<Pfaddatei>(await auswahl.SpeichereAsync(new() { Vorschlag = "a.txt" })).Pfad);
        // The trailing slash in "/x/" still gives the name "x".
        Assert.Equal(["x", "y"], (await auswahl.WaehleOrdnerAsync(new() { Mehrfach = true })).Select(o => o.Name));
        // Each call reaches the window exactly once.
        Assert.Equal(3, f.Dateianfragen.Count);
    }

    [Fact]
    public async Task DateiauswahlPrueftUndBricht()
    {
        var (f, _, d) = Oeffne(new Flaeche(Rot));
        f.BeiOeffnen = o => [new Pfaddatei("/a.txt"), new Pfaddatei("/b.txt")];
        f.BeiOrdner = o => [new Ordner("/x"), new Ordner("/y")];
        var auswahl = d.Dateiauswahl!;
        List<string> filter = ["*.txt", " ", null!];

        // Without Mehrfach one result, however many the system returns.
        Assert.Single(await auswahl.OeffneAsync(new() { Titel = null!, Filter = filter }));
        Assert.Single(await auswahl.WaehleOrdnerAsync(new()));
        // The suggestion mixes both separator kinds, and the filter list is null.
        await auswahl.SpeichereAsync(new() { Vorschlag = @"C:\tmp/unter\b.txt", Filter = null! });
        // Added after the call, so the options the window received must not see it.
        filter.Add("*.md");
        var geoeffnet = Assert.IsType<DateiOeffnenOptionen>(f.Dateianfragen[0]);
        // A null title became empty. The blank and null filter entries were dropped, and "*.md"
        // added later is absent.
        Assert.Equal(("", "*.txt"), (geoeffnet.Titel, Assert.Single(geoeffnet.Filter)));
        var gespeichert = Assert.IsType<DateiSpeichernOptionen>(f.Dateianfragen[2]);
        // Only the part after the last separator of either kind remains, and the null filter
        // became an empty list.
        Assert.Equal(("b.txt", 0), (gespeichert.Vorschlag, gespeichert.Filter.Count));

        var abbruch = new CancellationToken(true);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => auswahl.OeffneAsync(new(), abbruch));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => auswahl.SpeichereAsync(new(), abbruch));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => auswahl.WaehleOrdnerAsync(new(), abbruch));
        // A token that is already cancelled throws before any request reaches the window, so the
        // count stays at the three from above.
        Assert.Equal(3, f.Dateianfragen.Count);
        f.BeiSpeichern = null;
        // With no handler on the host, saving yields null rather than throwing.
        Assert.Null(await auswahl.SpeichereAsync(new()));
    }

    [Fact]
    public async Task PipetteGibtFarbe()
    {
        var (f, _, d) = Oeffne(new Flaeche(Rot));
        f.BeiPipette = () => Color.FromRgb(1, 2, 3);
        Assert.True(d.Pipette!.KannWaehlen);
        Assert.Equal(Color.FromRgb(1, 2, 3), await d.Pipette.WaehleAsync());
        Assert.Equal(1, f.Pipettenanfragen);
    }

    [Fact]
    public async Task PipetteAbgebrochenUndGeschlossen()
    {
        var (f, v, d) = Oeffne(new Flaeche(Rot));
        var pipette = d.Pipette!;
        f.BeiPipette = () => null;
        Assert.Null(await pipette.WaehleAsync());
        // The cancelled call is not counted. Only the first call above reaches the host, as the
        // count of 1 at the end shows.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pipette.WaehleAsync(new CancellationToken(true)));

        // A service kept past closing answers without asking the system.
        f.BeiPipette = () => Rot;
        v.Schliesse();
        Assert.Null(d.Pipette);
        Assert.False(pipette.KannWaehlen);
        Assert.Null(await pipette.WaehleAsync());
        Assert.Equal(1, f.Pipettenanfragen);
    }

    [Fact]
    public void SystemansichtenSitzenAmElement()
    {
        var e = new Flaeche(Rot) { Margin = new Thickness(10, 20, 30, 40) };
        var (f, v, d) = Oeffne(e);
        var web = Assert.IsAssignableFrom<IWebAnsicht>(d.ErzeugeSystemansicht(e, Systemansichtsart.Web));
        var medien = Assert.IsAssignableFrom<IMedienAnsicht>(d.ErzeugeSystemansicht(e, Systemansichtsart.Medien));
        // Positions are set only by a layout pass, hence running ticks until the window is idle
        // before reading them.
        f.TakteBisRuhe();
        Assert.Equal<ISystemansicht>([web, medien], f.Systemansichten);
        // The default window is 200 by 100. Margins 10, 20, 30, 40 leave 200-10-30 = 160 by
        // 100-20-40 = 40 at (10,20), which lies fully inside the window.
        Assert.Equal((new Rect(10, 20, 160, 40), new Rect(10, 20, 160, 40), true), (web.Lage, web.Sichtbar, web.Gezeigt));
        Assert.Equal(web.Lage, medien.Lage);

        v.Schliesse();
        Assert.Empty(f.Systemansichten);
        // Closing empties the host's list and disposes both views.
        Assert.True(((HeadlessSystemansicht)web).Entsorgt && ((HeadlessSystemansicht)medien).Entsorgt);
    }

    [Fact]
    public void SystemansichtFolgtDemLayout()
    {
        var e = new Flaeche(Rot) { Margin = new Thickness(10, 20, 30, 40) };
        var (f, _, d) = Oeffne(e);
        var ansicht = (HeadlessSystemansicht)d.ErzeugeSystemansicht(e, Systemansichtsart.Web)!;
        f.TakteBisRuhe();

        // A frame that leaves the element where it was does not reach the view.
        e.Farbe = Color.FromRgb(0, 255, 0);
        e.InvalidateVisual();
        f.TakteBisRuhe();
        // Lagen counts position updates. The first layout gave 1, and a repaint that leaves the
        // element in place adds none.
        Assert.Equal(1, ansicht.Lagen);

        e.Margin = new Thickness(150, 50, 0, 0);
        e.Width = 100;
        f.TakteBisRuhe();
        // Width 100 at x 150 gives Lage 150..250 with height 100-50 = 50. The window ends at 200,
        // so the visible part is 50 wide.
        Assert.Equal((new Rect(150, 50, 100, 50), new Rect(150, 50, 50, 50), true), (ansicht.Lage, ansicht.Sichtbar, ansicht.Gezeigt));

        e.Visibility = Visibility.Verborgen;
        f.TakteBisRuhe();
        Assert.False(ansicht.Gezeigt);
        e.Visibility = Visibility.Sichtbar;
        f.TakteBisRuhe();
        Assert.True(ansicht.Gezeigt);
        e.Margin = new Thickness(300, 0, 0, 0);
        f.TakteBisRuhe();
        // At x 300 the element lies wholly outside the 200-wide window, so the visible area is
        // empty and the view is hidden.
        Assert.Equal((default, false), (ansicht.Sichtbar, ansicht.Gezeigt));
    }

    [Fact]
    public void EntsorgteSystemansichtVerlaesstDieListe()
    {
        var weg = new Flaeche(Rot) { Width = 50 };
        var bleibt = new Flaeche(Rot) { Margin = new Thickness(100, 0, 0, 0) };
        var zeile = new Flaeche(Rot);
        zeile.FuegeHinzu(weg);
        zeile.FuegeHinzu(bleibt);
        var (f, _, d) = Oeffne(zeile);
        var web = d.ErzeugeSystemansicht(weg, Systemansichtsart.Web)!;
        var medien = d.ErzeugeSystemansicht(bleibt, Systemansichtsart.Medien)!;
        // The row contains a 50-wide element with the web view and a second element at x 100 with
        // the media view.
        f.TakteBisRuhe();

        // The app is done with the web view: it removes its element and disposes the view.
        zeile.Entferne(weg);
        web.Dispose();
        bleibt.Margin = new Thickness(120, 0, 0, 0);
        f.TakteBisRuhe();
        // The media view still follows layout after the disposed web view leaves the list: x 120
        // leaves 200-120 = 80 of width.
        Assert.Equal(new Rect(120, 0, 80, 100), medien.Lage);
    }

    [Fact]
    public async Task WebansichtNavigiertUndSpricht()
    {
        var e = new Flaeche(Rot);
        var (f, _, d) = Oeffne(e);
        var web = (IWebAnsicht)d.ErzeugeSystemansicht(e, Systemansichtsart.Web)!;
        var host = (HeadlessWebAnsicht)web;
        Uri a = new("https://a.de/"), b = new("https://b.de/"), gesperrt = new("https://gesperrt.de/");
        host.Seiten[a] = "A";
        host.Seiten[b] = "B";
        List<(Uri, bool)> geladen = [];
        web.Geladen += (u, ok) => geladen.Add((u, ok));
        // The handler cancels only navigation to the blocked address.
        web.Navigiert += n => n.Cancel = n.Ziel == gesperrt;

        web.Navigiere(a);
        web.Navigiere(b);
        Assert.Equal((b, "B", true, false), (web.Adresse, web.Titel, web.KannZurueck, web.KannVor));
        web.Zurueck();
        Assert.Equal((a, "A", false, true), (web.Adresse, web.Titel, web.KannZurueck, web.KannVor));
        web.Navigiere(gesperrt);
        // A cancelled navigation keeps the current address and the forward history.
        Assert.Equal((a, true), (web.Adresse, web.KannVor));
        web.ZeigeHtml("<TITLE>Hier</title>");
        // The title is read from TITLE tags regardless of case. Showing HTML moves to about:blank
        // and drops the forward history.
        Assert.Equal((new Uri("about:blank"), "Hier", false), (web.Adresse, web.Titel, web.KannVor));
        web.Navigiere(new Uri("https://fehlt.de/"));
        // Going back raises a load event, an address with no page loads with false, and the
        // cancelled navigation raises none.
        Assert.Equal([(a, true), (b, true), (a, true), (new Uri("about:blank"), true), (new Uri("https://fehlt.de/"), false)], geladen);

        host.BeiSkript = s => s + "!";
        Assert.Equal("los!", await web.FuehreSkriptAus("los"));
        string? empfangen = null;
        web.NachrichtEmpfangen += n => empfangen = n;
        web.SendeNachricht("hin");
        host.Empfange("her");
        // Sent messages are recorded on the host side. Empfange on the host raises
        // NachrichtEmpfangen on the view.
        Assert.Equal(("hin", "her"), (Assert.Single(host.Gesendet), empfangen));
    }

    [Fact]
    public void MedienansichtSpieltUndEndet()
    {
        var e = new Flaeche(Rot);
        var (f, _, d) = Oeffne(e);
        var medien = (IMedienAnsicht)d.ErzeugeSystemansicht(e, Systemansichtsart.Medien)!;
        var host = (HeadlessMedienAnsicht)medien;
        Uri film = new("https://a.de/film.mp4");
        host.Medien[film] = TimeSpan.FromSeconds(10);
        List<string> gehoert = [];
        medien.Geoeffnet += () => gehoert.Add("offen");
        medien.Ende += () => gehoert.Add("ende");
        medien.Fehler += m => gehoert.Add("fehler");

        medien.Oeffne(new Uri("https://a.de/fehlt.mp4"));
        // Pruefe delivers pending media state. An unknown address raises Fehler and leaves the
        // duration unset.
        host.Pruefe();
        Assert.Null(medien.Dauer);
        medien.Oeffne(film);
        host.Pruefe();
        Assert.Equal(TimeSpan.FromSeconds(10), medien.Dauer);

        medien.Spiele();
        // Zeit counts milliseconds, so 4000 gives a position of 4 seconds.
        f.Zeit += 4000;
        Assert.Equal((TimeSpan.FromSeconds(4), true), (medien.Position, medien.Spielt));
        f.Zeit += 7000;
        host.Pruefe();
        // After 11 seconds in total, the 10-second medium stops at its end and raises Ende.
        Assert.Equal((TimeSpan.FromSeconds(10), false), (medien.Position, medien.Spielt));

        medien.Stoppe();
        medien.Schleife = true;
        medien.Spiele();
        f.Zeit += 12000;
        host.Pruefe();
        // With looping on, 12 seconds wrap to 12 - 10 = 2 and playback continues. The event list
        // shows that this wrap raised no second Ende.
        Assert.Equal((TimeSpan.FromSeconds(2), true), (medien.Position, medien.Spielt));
        Assert.Equal(["fehler", "offen", "ende"], gehoert);
    }
}
