using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Tests;

public class EingabeTests
{
    [Fact]
    public void EingabeErreichtElementUnterZeigerUndFokus()
    {
        var (zeile, links, rechts) = Zeile();
        var (_, _, f, _) = Aufbau.Oeffne(zeile);
        f.Takt();

        f.Klicke(new(50, 50));
        f.Rad(new(50, 50), -1);
        f.Beruehre(EingabeArt.ZeigerGedrueckt, 2, new(60, 10));
        f.Beruehre(EingabeArt.ZeigerLosgelassen, 2, new(60, 10));
        f.Klicke(new(150, 50));
        f.Taste(Key.A);
        f.Tippe("ä");
        Assert.Equal(["ZeigerBewegt", "ZeigerGedrueckt", "ZeigerLosgelassen", "Rad", "ZeigerGedrueckt", "ZeigerLosgelassen"], Nimm(links));
        Assert.Equal(["ZeigerBewegt", "ZeigerGedrueckt", "ZeigerLosgelassen", "TasteUnten A", "TasteOben A", "Text ä"], Nimm(rechts));
        Assert.Empty(zeile.Gehoert);

        // An overlay entry is hit before the content below it.
        var ueber = new Flaeche(Color.FromRgb(0, 0, 255)) { Width = 50, Height = 50 };
        links.Wurzel!.Overlay.FuegeHinzu(new OverlayEintrag(links, ueber));
        f.Takt();
        f.Klicke(new(25, 25));
        f.Klicke(new(75, 75));
        Assert.Equal(["ZeigerBewegt", "ZeigerGedrueckt", "ZeigerLosgelassen"], Nimm(ueber));
        Assert.Equal(["ZeigerBewegt", "ZeigerGedrueckt", "ZeigerLosgelassen"], Nimm(links));

        // A press starts the element's animation, which gets frames until it asks for no more.
        List<long> zeiten = [];
        links.Behandelt = e =>
        {
            if (e.Art == EingabeArt.ZeigerGedrueckt)
                EingabeVerwaltung.Von(links)!.FordereTakt(zeit => { zeiten.Add(zeit); return zeiten.Count < 3; });
            return true;
        };
        f.Klicke(new(75, 75));
        Assert.Equal(3, f.TakteBisRuhe());
        Assert.Equal([0, 16, 32], zeiten);
    }

    [Fact]
    public void FangBlaseSperreUndDeaktivierung()
    {
        var (zeile, links, rechts) = Zeile();
        var (_, v, f, _) = Aufbau.Oeffne(zeile);
        f.Takt();

        // Capture: the pressed element keeps the pointer until the release, then the hit test rules again.
        f.Druecke(new(50, 50));
        f.Bewege(new(150, 50));
        f.LasseLos(new(150, 50));
        f.Bewege(new(150, 50));
        Assert.Equal(["ZeigerGedrueckt", "ZeigerBewegt", "ZeigerLosgelassen"], Nimm(links));
        Assert.Equal(["ZeigerBewegt"], Nimm(rechts));

        // Bubbling goes on to the ancestors only while no one handles the event.
        links.Behandelt = _ => false;
        f.Rad(new(50, 50), 1);
        Assert.Equal(["Rad"], Nimm(links));
        Assert.Equal(["Rad"], Nimm(zeile));
        links.Behandelt = _ => true;

        // A disabled element hears nothing, nor do the children of a disabled one; the focus stays.
        links.IsEnabled = false;
        f.Klicke(new(50, 50));
        f.Taste(Key.B);
        zeile.IsEnabled = false;
        f.Klicke(new(150, 50));
        Assert.Equal((0, 0), (links.Gehoert.Count, rechts.Gehoert.Count));
        Assert.Equal(["ZeigerBewegt", "ZeigerGedrueckt", "ZeigerLosgelassen", "TasteUnten B", "TasteOben B"], Nimm(zeile));
        zeile.IsEnabled = links.IsEnabled = true;

        v.Sperre(true);
        f.Klicke(new(50, 50));
        Assert.Empty(links.Gehoert);
        v.Sperre(false);

        // Deactivation releases the held button and key to the ones holding them and ends the capture.
        f.Druecke(new(50, 50));
        f.Gib(EingabeEreignis.Taste(true, Key.C, ModifierKeys.None, false, 0));
        f.Melde(FensterAenderungsArt.Deaktiviert);
        Assert.Equal(["ZeigerGedrueckt", "TasteUnten C", "ZeigerLosgelassen", "TasteOben C"], Nimm(links));
        f.Bewege(new(150, 50));
        Assert.Equal(["ZeigerBewegt"], Nimm(rechts));
    }

    [Fact]
    public void ZurueckGeste()
    {
        var (zeile, _, rechts) = Zeile();
        var (host, v, f, window) = Aufbau.Oeffne(zeile);
        f.Takt();
        bool behalten = true, geschlossen = false;
        v.SchliessenAngefragt += e => e.Cancel = behalten;
        window.Closed += (_, _) => geschlossen = true;

        f.Klicke(new(150, 50));
        f.Zurueck();
        Assert.Equal("Zurueck", Nimm(rechts)[^1]);
        Assert.Equal(0, f.ZurueckUnbehandeltAnzahl);

        // Unhandled from the focus up, the gesture becomes a close request, which may be refused.
        rechts.Behandelt = _ => false;
        f.Zurueck();
        Assert.Equal(["Zurueck"], Nimm(rechts));
        Assert.Equal(["Zurueck"], Nimm(zeile));
        Assert.Equal((1, 1, false), (f.ZurueckUnbehandeltAnzahl, host.OffeneFenster, geschlossen));
        behalten = false;
        f.Zurueck();
        Assert.Equal((2, 0, true), (f.ZurueckUnbehandeltAnzahl, host.OffeneFenster, geschlossen));
    }

    [Fact]
    public void TexteingabeHebtTastaturUndFokus()
    {
        var (zeile, _, rechts) = Zeile();
        rechts.Margin = new(100, 70, 0, 0);
        rechts.Texteingabe = new(true);
        var (_, _, f, _) = Aufbau.Oeffne(zeile, vorher: f => f.TastaturHoehe = 40);
        var wurzel = zeile.Wurzel!;
        f.Takt();

        f.Klicke(new(150, 85));
        Assert.Equal((new TexteingabeZustand(true), true, 40d), (f.Texteingabe, f.TastaturOffen, wurzel.Tastatur.Bottom));
        f.Takt();
        Assert.Equal(60, Unterkante(rechts));

        // Leaving text input hides the keyboard only on the next frame; then the content drops back.
        f.Klicke(new(50, 20));
        Assert.Equal((default, true), (f.Texteingabe, f.TastaturOffen));
        f.Takt();
        Assert.Equal((false, 0d, 100d, 2), (f.TastaturOffen, wurzel.Tastatur.Bottom, Unterkante(rechts), f.TexteingabeMeldungen));
    }

    [Fact]
    public void TastaturNachDemFokusHebtDasFeld()
    {
        var (zeile, _, rechts) = Zeile();
        rechts.Margin = new(100, 70, 0, 0);
        rechts.Texteingabe = new(true);
        var (_, _, f, _) = Aufbau.Oeffne(zeile);
        f.Takt();

        // The host reports the keyboard only after the focus moved into the field, as real hosts do.
        f.Klicke(new(150, 85));
        f.SetzeEinzuege(default, new Thickness(0, 0, 0, 80));
        f.Takt();
        Assert.Equal(20, Unterkante(rechts));
        f.SetzeEinzuege(default, default);
        f.Takt();
        Assert.Equal(100, Unterkante(rechts));
    }

    [Fact]
    public void TexteingabeRegeln()
    {
        var (zeile, links, rechts) = Zeile();
        links.Height = 50;
        rechts.Margin = new(100, 70, 0, 0);
        links.Texteingabe = rechts.Texteingabe = new(true);
        var (_, _, f, _) = Aufbau.Oeffne(zeile, vorher: f => f.TastaturHoehe = 40);
        f.Takt();

        // Focus moving between text fields of one kind keeps the keyboard; each field comes into view, one above it is not lifted.
        f.Klicke(new(50, 20));
        f.Takt();
        Assert.Equal((true, 50d), (f.TastaturOffen, Unterkante(links)));
        f.Klicke(new(150, 85));
        f.Takt();
        Assert.Equal((true, 60d), (f.TastaturOffen, Unterkante(rechts)));
        f.Klicke(new(50, 5));
        f.Takt();
        Assert.Equal((true, 50d), (f.TastaturOffen, Unterkante(links)));

        // A change of the focused element's text input reaches the host; one of an unfocused element does not.
        links.Texteingabe = new(true, Tastaturart.Zahl);
        rechts.Texteingabe = new(true, Tastaturart.Email);
        Assert.Equal((new TexteingabeZustand(true, Tastaturart.Zahl), 2), (f.Texteingabe, f.TexteingabeMeldungen));
    }

    [Fact]
    public void CursorFolgtDemZeiger()
    {
        var (zeile, links, rechts) = Zeile();
        rechts.Cursor = new Cursor("Hand");
        var (_, _, f, _) = Aufbau.Oeffne(zeile);
        f.Takt();

        f.Bewege(new(50, 50));
        Assert.Equal(0, f.CursorMeldungen);
        f.Bewege(new(150, 50));
        f.Bewege(new(160, 60));
        Assert.Equal((new Cursor("Hand"), 1), (f.Cursor, f.CursorMeldungen));
        f.Bewege(new(50, 50));
        Assert.Equal((Cursors.Arrow, 2), (f.Cursor, f.CursorMeldungen));

        // An element without its own cursor shows its ancestor's; a captured pointer keeps the captor's.
        zeile.Cursor = new Cursor("Kreuz");
        f.Bewege(new(50, 50));
        Assert.Equal((new Cursor("Kreuz"), 3), (f.Cursor, f.CursorMeldungen));
        f.Druecke(new(160, 60));
        f.Bewege(new(50, 50));
        Assert.Equal((new Cursor("Hand"), 4), (f.Cursor, f.CursorMeldungen));
    }

    [Fact]
    public void KompositionErreichtFokus()
    {
        var (zeile, _, rechts) = Zeile();
        var (_, _, f, _) = Aufbau.Oeffne(zeile);
        f.Takt();
        f.Klicke(new(150, 50));
        Nimm(rechts);

        f.Komponiere("ni", 2);
        f.Komponiere("你", 1);
        f.BeendeKomposition("你好");
        Assert.Equal(["KompositionBeginn  -1", "KompositionFortschritt ni 2", "KompositionFortschritt 你 1", "KompositionEnde 你好 -1"], Nimm(rechts));

        // A platform host feeds its input method through Kompositionsfolge and MarkierterText.
        var folge = new Kompositionsfolge(e => f.Gib(e));
        var markiert = new MarkierterText(folge);
        markiert.Markiere("ab", 9, 0);
        markiert.Fuege("abc", 0);
        folge.Uebernimm("x\ny", 0);
        markiert.Markiere("q", 1, 0);
        markiert.Markiere("", 0, 0);
        Assert.Equal(["KompositionBeginn  -1", "KompositionFortschritt ab 2", "KompositionEnde abc -1", "Text x", "Text y",
            "KompositionBeginn  -1", "KompositionFortschritt q 1", "KompositionEnde  -1"], Nimm(rechts));

        // Deactivation ends an open composition.
        markiert.Markiere("z", 1, 0);
        f.Melde(FensterAenderungsArt.Deaktiviert);
        Assert.Equal("KompositionEnde  -1", Nimm(rechts)[^1]);
    }

    /// <summary>Eine Zeile der Anwendung mit zwei fokussierbaren Flächen nebeneinander, links 0–100, rechts 100–200.</summary>
    private static (Flaeche Zeile, Flaeche Links, Flaeche Rechts) Zeile()
    {
        var links = new Flaeche(Color.FromRgb(255, 0, 0)) { Width = 100, Fokussierbar = true };
        var rechts = new Flaeche(Color.FromRgb(0, 255, 0)) { Margin = new(100, 0, 0, 0), Fokussierbar = true };
        var zeile = new Flaeche(Color.FromRgb(255, 255, 255)) { Behandelt = _ => false };
        zeile.FuegeHinzu(links);
        zeile.FuegeHinzu(rechts);
        return (zeile, links, rechts);
    }

    /// <summary>Was das Element seit dem letzten Abruf gehört hat, kurz geschrieben; leert die Liste.</summary>
    private static string[] Nimm(Flaeche flaeche)
    {
        string[] kurz = [.. flaeche.Gehoert.Select(e => e.Art switch
        {
            EingabeArt.Text => $"Text {e.Zeichen}",
            EingabeArt.TasteUnten or EingabeArt.TasteOben => $"{e.Art} {e.Key}",
            EingabeArt.KompositionBeginn or EingabeArt.KompositionFortschritt or EingabeArt.KompositionEnde =>
                $"{e.Art} {e.Kompositionstext} {e.Kompositionscursor}",
            _ => e.Art.ToString(),
        })];
        flaeche.Gehoert.Clear();
        return kurz;
    }

    private static double Unterkante(UIElement element) =>
        Visual.Transformiere(new(0, 0, element.Bounds.Width, element.Bounds.Height), element.LokalZuWurzel).Bottom;
}
