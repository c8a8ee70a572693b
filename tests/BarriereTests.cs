/*
 * Tests the screen-reader tree that a headless window builds from the app's automation peers. The
 * first test checks the tree's roles, names, rectangles, patterns and focus, then drives actions
 * and checks the event log and where an overlay entry is placed. The second test covers unnamed
 * elements, a throwing name and range clamping. Each test opens a window with Aufbau.Oeffne, runs
 * a frame with Takt, announces a screen reader with MeldeBildschirmleser and then reads
 * Barriere.Stand, reading it again after a later Takt to see changes.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Tests;

public class BarriereTests
{
    [Fact]
    public void BildschirmleserSiehtBaumUndFuehrtAus()
    {
        // The margin and size set here are the node rectangle asserted later: 10, 10, 60, 20.
        var titel = Benannt(new Flaeche(Color.FromRgb(0, 0, 255)) { Margin = new(10, 10, 0, 0), Width = 60, Height = 20 }, AutomationRolle.Text, "Titel");
        var regler = Benannt(new Regler { Margin = new(10, 40, 0, 0), Width = 100, Height = 30 }, AutomationRolle.Reihe, "Regler");
        // Stapel has no automation name or role, which is why the root lists titel and regler
        // directly.
        var stapel = new UIElement();
        stapel.FuegeHinzu(titel);
        stapel.FuegeHinzu(regler);
        var (_, _, f, window) = Aufbau.Oeffne(stapel);
        // IstDialog and the window's automation name give the root its Dialog role and the name
        // "Frage"; its rectangle is Aufbau's default size of 200 x 100.
        window.IstDialog = true;
        window.Automation.Name = "Frage";
        // Focus is set before the first frame, so the first snapshot already reports regler as
        // FokusId.
        EingabeVerwaltung.Von(regler)!.Fokussiere(regler);
        f.Takt();

        f.MeldeBildschirmleser();
        var baum = f.Barriere!;
        var stand = baum.Stand!;
        int t = titel.Peer!.Id, r = regler.Peer!.Id;
        // The window content folds into the root, and the private panel adds no node of its own.
        Assert.Equal((AutomationRolle.Dialog, "Frage", new Rect(0, 0, 200, 100)), (stand.Wurzel.Rolle, stand.Wurzel.Name, stand.Wurzel.Rechteck));
        // Kinder appear in the order the elements were added to stapel.
        Assert.Equal([t, r], stand.Wurzel.Kinder.ToArray());
        Assert.Equal((AutomationRolle.Text, "Titel", new Rect(10, 10, 60, 20)), (stand.Knoten(t)!.Rolle, stand.Knoten(t)!.Name, stand.Knoten(t)!.Rechteck));
        Assert.Equal((AutomationRolle.Reihe, "Regler", new Rect(10, 40, 100, 30)), (stand.Knoten(r)!.Rolle, stand.Knoten(r)!.Name, stand.Knoten(r)!.Rechteck));
        // The four flags come from ReglerPeer.GetPattern, which answers for invoke, toggle, value
        // and range.
        Assert.Equal(BarriereMuster.Ausloesen | BarriereMuster.Umschalten | BarriereMuster.Wert | BarriereMuster.Bereich, stand.Knoten(r)!.Muster);
        Assert.Equal(r, stand.FokusId);

        f.LeereBarriereProtokoll();
        titel.Automation.Name = "Neu";
        // A focus move draws nothing, so only the focus change itself can tell the tree to rebuild.
        Assert.True(baum.FuehreAus(t, BarriereAktion.Fokussieren));
        f.Takt();
        // The rename made before the focus action is reported first, and both events carry titel's
        // id.
        Assert.Equal([new(BarriereEreignisArt.EigenschaftGeaendert, t, BarriereEigenschaft.Name), new(BarriereEreignisArt.FokusGeaendert, t)], f.BarriereProtokoll);

        // Each action reaches the app's peer at once, and the next frame shows what the element now holds.
        Assert.True(baum.FuehreAus(r, BarriereAktion.Ausloesen));
        Assert.True(baum.FuehreAus(r, BarriereAktion.Umschalten));
        Assert.True(baum.FuehreAus(r, BarriereAktion.WertSetzen, text: "abc"));
        Assert.True(baum.FuehreAus(r, BarriereAktion.BereichSetzen, 7));
        // The title element has no Regler peer, and the assertion expects its invoke action to be
        // refused.
        Assert.False(baum.FuehreAus(t, BarriereAktion.Ausloesen));
        // Invoke only counts and does not redraw, so the count is checked on the element without a
        // new frame.
        Assert.Equal(1, regler.Ausgeloest);
        f.Takt();
        var knoten = baum.Stand!.Knoten(r)!;
        Assert.Equal(("abc", ToggleState.On, 7.0), (knoten.Wert, knoten.Umschaltzustand, knoten.Bereich.Wert));

        f.LeereBarriereProtokoll();
        // The announcement reaches the log only after the following Takt, as one Meldung event
        // with the text and live setting.
        regler.Melde("Gespeichert", AutomationLiveSetting.Assertive);
        f.Takt();
        Assert.Equal([new BarriereEreignis(BarriereEreignisArt.Meldung, r, BarriereEigenschaft.Keine, "Gespeichert", AutomationLiveSetting.Assertive)], f.BarriereProtokoll);

        // An overlay entry is read under its owner, not under the root where it is drawn.
        var hinweis = Benannt(new Flaeche(Color.FromRgb(255, 0, 0)), AutomationRolle.Text, "Hinweis");
        // The overlay belongs to the root element, while the entry names titel as its owner.
        titel.Wurzel!.Overlay.FuegeHinzu(new OverlayEintrag(titel, hinweis));
        f.Takt();
        stand = baum.Stand!;
        Assert.Equal([hinweis.Peer!.Id], stand.Knoten(t)!.Kinder.ToArray());
        Assert.Equal(t, stand.Knoten(hinweis.Peer.Id)!.ElternId);
        Assert.Equal([t, r], stand.Wurzel.Kinder.ToArray());
    }

    [Fact]
    public void PrivatErhoehenUndWerfenderPeer()
    {
        var innen = Benannt(new Flaeche(Color.FromRgb(0, 255, 0)), AutomationRolle.Text, "Innen");
        var zwischen = new UIElement();
        zwischen.FuegeHinzu(innen);
        var gruppe = Benannt(new Regler { Wert = 9.5, NameWirft = true }, AutomationRolle.Reihe, "Gruppe");
        gruppe.FuegeHinzu(zwischen);
        var gemeldet = 0;
        // Only reports with the peer's message are counted; the increment runs only after the
        // message matches.
        Func<Exception, bool> zaehle = e => e.Message == "Name kaputt" && ++gemeldet > 0;
        // The handler is attached through the type, so the finally block removes it again whatever
        // the asserts do.
        Anwendung.Ausnahme += zaehle;
        try
        {
            var (_, _, f, _) = Aufbau.Oeffne(gruppe);
            f.Takt();
            f.MeldeBildschirmleser();
            var baum = f.Barriere!;
            int g = gruppe.Peer!.Id, i = innen.Peer!.Id;
            // A private element gives no node; its child hangs under the nearest named ancestor.
            Assert.Equal([i], baum.Stand!.Knoten(g)!.Kinder.ToArray());
            Assert.Equal(g, baum.Stand.Knoten(i)!.ElternId);
            // A throwing GetName falls back to the element's own name and is reported once, not on every rebuild.
            Assert.Equal(("Gruppe", 1), (baum.Stand.Knoten(g)!.Name, gemeldet));
            // One small step past the maximum is clamped to it.
            Assert.True(baum.FuehreAus(g, BarriereAktion.Erhoehen));
            f.Takt();
            // Worked numbers: 9.5 plus SmallChange 1 gives 10.5, which is held at Maximum 10. The
            // name still falls back to "Gruppe", and the rebuild does not raise the count above 1.
            Assert.Equal((10.0, "Gruppe", 1), (gruppe.Wert, baum.Stand.Knoten(g)!.Name, gemeldet));
            Assert.Equal(10.0, baum.Stand.Knoten(g)!.Bereich.Wert);
        }
        finally
        {
            Anwendung.Ausnahme -= zaehle;
        }
    }

    /// <summary>
    /// Sets role and name before the element is placed in the tree, and returns the same element so
    /// it can be used inline.
    /// </summary>
    private static T Benannt<T>(T element, AutomationRolle rolle, string name) where T : UIElement
    {
        element.Automation.Rolle = rolle;
        element.Automation.Name = name;
        return element;
    }

    /// <summary>An app control whose own peer offers invoke, toggle, value and range.</summary>
    private sealed class Regler : UIElement
    {
        public int Ausgeloest { get; set; }
        public ToggleState Schalter { get; set; }
        public string Text { get; set; } = "";
        public double Wert { get; set; }
        public bool NameWirft { get; set; }

        protected override AutomationPeer OnCreateAutomationPeer() => new ReglerPeer(this);

        /// <summary>
        /// The provider members read and write Regler's plain properties, so the tests can check
        /// state on the element itself.
        /// </summary>
        private sealed class ReglerPeer(Regler r) : UIElementAutomationPeer(r), IInvokeProvider, IToggleProvider, IValueProvider, IRangeValueProvider
        {
            public override object? GetPattern(PatternInterface muster) =>
                muster is PatternInterface.Invoke or PatternInterface.Toggle or PatternInterface.Value or PatternInterface.RangeValue ? this : null;

            public override string GetName() => r.NameWirft ? throw new InvalidOperationException("Name kaputt") : base.GetName();

            public void Invoke() => r.Ausgeloest++;

            public ToggleState ToggleState => r.Schalter;

            // The control redraws after each change, which is what tells the tree to look again.
            public void Toggle() => Aendere(() => r.Schalter = r.Schalter == ToggleState.On ? ToggleState.Off : ToggleState.On);

            /// <summary>
            /// Value and IsReadOnly are implemented explicitly because both IValueProvider and
            /// IRangeValueProvider declare them.
            /// </summary>
            string IValueProvider.Value => r.Text;

            bool IValueProvider.IsReadOnly => false;

            public void SetValue(string value) => Aendere(() => r.Text = value);

            double IRangeValueProvider.Value => r.Wert;

            public double Minimum => 0;

            public double Maximum => 10;

            public double SmallChange => 1;

            public double LargeChange => 5;

            bool IRangeValueProvider.IsReadOnly => false;

            /// <summary>
            /// This overload backs the range pattern, while SetValue(string) backs the value
            /// pattern.
            /// </summary>
            public void SetValue(double value) => Aendere(() => r.Wert = value);

            private void Aendere(Action aenderung)
            {
                aenderung();
                r.InvalidateVisual();
            }
        }
    }
}
