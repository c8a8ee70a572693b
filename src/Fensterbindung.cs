/*
 * Binds a host window surface to a root element: the constructor wires the host's input, change
 * and frame-tick events to an input manager and a renderer, and attaches whichever optional host
 * services the window also implements. Each frame tick runs input timing, draws dirty regions,
 * updates the system menu and accessibility tree, then decides whether to request another frame.
 * Frame requests are suppressed while a frame is running, after disposal and while hidden, and a
 * throttle stops requesting frames when layout stays invalid. Dispose undoes every subscription
 * and service link and frees the root and renderer; closing the host surface triggers it.
 */
namespace Wellavik.UI.Hosts;

using System;
using Wellavik.UI.Raster;
using Wellavik.UI.Text;
using Wellavik.UI.Themes;

/// <summary>
/// Verbindet eine Host-Fensteroberfläche mit einer Wellavik-Wurzel.
/// </summary>
public sealed class Fensterbindung : IDisposable {
    private readonly IHostWindow _fenster;

    /// <summary>Erstellt die Bindung und meldet sie an der Fensteroberfläche an.</summary>
    /// <param name="fenster">Die Fensteroberfläche.</param>
    /// <param name="wurzel">Die zu zeichnende Wurzel.</param>
    /// <param name="hintergrund">Die Hintergrundfarbe oder <see langword="null"/>.</param>
    public Fensterbindung(IHostWindow fenster, UIElement wurzel, Media.Color? hintergrund = null) {
        ArgumentNullException.ThrowIfNull(fenster);
        ArgumentNullException.ThrowIfNull(wurzel);
        _fenster = fenster;
        Wurzel = wurzel;
        Fensterwurzel = new Fensterwurzel(wurzel);
        // If any wiring step throws, the catch unhooks the host events and detaches the root
        // before rethrowing.
        try {
            Eingabe = new Eingabe.EingabeVerwaltung(Fensterwurzel);
            Darstellung = new Darstellung(Fensterwurzel, hintergrund);
            fenster.Eingabe += BeiEingabe;
            fenster.Geaendert += BeiAenderung;
            fenster.BildTakt += BeiBildTakt;
            Fensterwurzel.BildAngefordert += FordereBildAn;
            Eingabe.TaktAngefordert += FordereBildAn;
            if (fenster is UI.Eingabe.IZwischenablage zwischenablage) Eingabe.Zwischenablage = zwischenablage;
            if (fenster is UI.Eingabe.IHostZiehen ziehen) Eingabe.ZiehenHinaus = ziehen;
            if (fenster is IHostAblage ablage) ablage.SetzeAblageziel(Eingabe);
            if (fenster is Dienste.IDateiauswahl dateiauswahl) Eingabe.Dateiauswahl = dateiauswahl;
            if (fenster is Dienste.IDruckdienst druckdienst) Eingabe.Druckdienst = druckdienst;
            if (fenster is Dienste.IPipette pipette) Eingabe.Pipette = pipette;
            if (fenster is Dienste.IHostSystemansichten systemansichten) Eingabe.Systemansichten = systemansichten;
            // Both delegates added here are removed again in Dispose, where the text input host is
            // also released with Loese.
            if (fenster is IHostTexteingabe texteingabe) Eingabe.TexteingabeGeaendert += texteingabe.SetzeTexteingabe;
            if (fenster is IHostCursor cursor) Eingabe.CursorGeaendert += cursor.SetzeCursor;
            if (fenster is IHostBarriere barriere) barriere.SetzeBarriere(Barriere);
            // Insets are read once here; later updates arrive as an Einzuege change.
            if (fenster is IHostEinzuege) UebernimmEinzuege();
            Eingabe.TexteingabeGeaendert += BeiTexteingabe;
            // The first frame is requested straight from the host, since nothing has run through
            // FordereBildAn yet.
            fenster.FordereBildAn();
        } catch {
            // Marking the binding as released makes any handler that still fires return at once,
            // and makes a later Dispose a no-op.
            _geloest = true;
            fenster.Eingabe -= BeiEingabe;
            fenster.Geaendert -= BeiAenderung;
            fenster.BildTakt -= BeiBildTakt;
            try { Fensterwurzel.LoeseInhalt(); } catch { }
            throw;
        }
    }

    public UIElement Wurzel { get; }
    public Fensterwurzel Fensterwurzel { get; }

    public Eingabe.EingabeVerwaltung Eingabe { get; }
    public Darstellung Darstellung { get; }

    /// <summary>Das Barriere-Gerüst des Fensters, beim ersten Zugriff angelegt.</summary>
    public Barriere.Barrierebaum Barriere {
        get {
            // Created lazily, so Dispose only unhooks and deactivates it if something read this
            // property.
            if (_barriere is { } vorhanden) return vorhanden;
            var neu = new Barriere.Barrierebaum(Fensterwurzel);
            neu.AktualisierungAngefordert += FordereBildAn;
            return _barriere = neu;
        }
    }

    /// <summary>Tritt ein, wenn die Fensteroberfläche geschlossen wurde.</summary>
    public event Action? Geschlossen;

    /// <summary>Ob die Fensteroberfläche gerade verborgen ist.</summary>
    public bool Verborgen => _verborgen;

    private bool _imBild;
    private bool _geloest;
    /// <summary>
    /// Set once layout stayed invalid for MaxUngueltigeBilder frames; cleared by Entdrossle on
    /// input, size changes or explicit requests.
    /// </summary>
    private bool _gedrosselt;
    /// <summary>
    /// Keeps the invalid-layout report to one per streak; reset only by a frame with valid layout.
    /// </summary>
    private bool _gemeldet;
    private bool _verborgen;
    /// <summary>Zählt aufeinanderfolgende Bilder, nach denen das Layout ungültig blieb.</summary>
    private int _ungueltigeBilder;
    /// <summary>
    /// Example: frame one ends with invalid layout, counter 1; frame two also invalid, counter 2
    /// reaches the limit, so throttling starts and the report is sent once.
    /// </summary>
    private const int MaxUngueltigeBilder = 2;
    /// <summary>Das Barriere-Gerüst des Fensters, erst bei Bedarf angelegt.</summary>
    private Barriere.Barrierebaum? _barriere;

    /// <summary>Löst die Bindung von der Fensteroberfläche und gibt die Wurzel frei.</summary>
    public void Dispose() {
        // Repeated calls, and calls after a failed constructor, return here.
        if (_geloest) return;
        _geloest = true;
        // The finally ensures every unhook below runs even if resetting input throws.
        try {
            Eingabe.TrenneSystemansichten();
            Eingabe.SetzeZurueck();
        } finally {
            _fenster.Eingabe -= BeiEingabe;
            _fenster.Geaendert -= BeiAenderung;
            _fenster.BildTakt -= BeiBildTakt;
            Fensterwurzel.BildAngefordert -= FordereBildAn;
            Eingabe.TaktAngefordert -= FordereBildAn;
            if (_fenster is IHostTexteingabe texteingabe) {
                Eingabe.TexteingabeGeaendert -= texteingabe.SetzeTexteingabe;
                texteingabe.Loese();
            }
            if (_fenster is IHostCursor cursor) Eingabe.CursorGeaendert -= cursor.SetzeCursor;
            Eingabe.TexteingabeGeaendert -= BeiTexteingabe;
            (_fenster as IHostBarriere)?.SetzeBarriere(null);
            if (_barriere is { } barriere) {
                barriere.AktualisierungAngefordert -= FordereBildAn;
                if (barriere.IstAktiv) barriere.Deaktiviere();
            }
            // Service slots are cleared only while they still hold this window, so a service
            // someone else assigned stays in place.
            if (ReferenceEquals(Eingabe.Zwischenablage, _fenster)) Eingabe.Zwischenablage = null;
            if (ReferenceEquals(Eingabe.ZiehenHinaus, _fenster)) Eingabe.ZiehenHinaus = null;
            (_fenster as IHostAblage)?.SetzeAblageziel(null);
            if (ReferenceEquals(Eingabe.Dateiauswahl, _fenster)) Eingabe.Dateiauswahl = null;
            if (ReferenceEquals(Eingabe.Druckdienst, _fenster)) Eingabe.Druckdienst = null;
            if (ReferenceEquals(Eingabe.Pipette, _fenster)) Eingabe.Pipette = null;
            if (_systemmenue is { } menue) {
                _systemmenue = null;
                menue.SetzeImSystem(false);
                (_fenster as Dienste.IMenueleiste)?.SetzeMenue(null);
            }
            // The root and renderer are released last, after no host event can reach them.
            Fensterwurzel.LoeseInhalt();
            Darstellung.GibFrei();
        }
    }

    /// <summary>Fordert ein neues Host-Bild an, außer während eines Bildes, nach Freigabe oder im verborgenen Zustand.</summary>
    private void FordereBildAn() {
        // Requests made during a frame are dropped because the end of BeiBildTakt re-requests a
        // frame itself when work remains.
        if (_imBild || _geloest || _verborgen) return;
        Entdrossle();
        _fenster.FordereBildAn();
    }

    /// <summary>Hebt die Drosselung auf und beginnt die Zählung ungültiger Bilder neu.</summary>
    private void Entdrossle() {
        _gedrosselt = false;
        _ungueltigeBilder = 0;
    }

    /// <summary>Verarbeitet ein Host-Eingabeereignis.</summary>
    /// <param name="e">Das Eingabeereignis.</param>
    private void BeiEingabe(Eingabe.EingabeEreignis e) {
        if (_geloest) return;
        Entdrossle();
        // The event is passed by reference, so the Art checked below is read after processing.
        bool handled = Eingabe.Verarbeite(ref e);
        // Calls the host directly, so this request is not subject to the guards in FordereBildAn.
        if (!Fensterwurzel.IsMeasureValid || !Fensterwurzel.IsArrangeValid) _fenster.FordereBildAn();
        // Geht der Zurück-Knopf unbehandelt durch, übernimmt ihn der Host.
        if (e.Art == UI.Eingabe.EingabeArt.Zurueck && !handled && !_geloest && _fenster is IHostZurueck z) z.ZurueckUnbehandelt();
    }

    /// <summary>Verarbeitet eine Fensteroberflächenänderung.</summary>
    /// <param name="aenderung">Die Änderung.</param>
    private void BeiAenderung(FensterAenderung aenderung) {
        if (_geloest) return;
        switch (aenderung.Art) {
            case FensterAenderungsArt.Geschlossen:
                // Geschlossen is raised even if Dispose throws; the released flag then makes
                // further changes return early.
                try { Dispose(); } finally { Geschlossen?.Invoke(); }
                return;
            case FensterAenderungsArt.Groesse:
            case FensterAenderungsArt.Skalierung:
            case FensterAenderungsArt.Wiederhergestellt:
            case FensterAenderungsArt.Maximiert:
                Entdrossle();
                if (!_verborgen) _fenster.FordereBildAn(); // Verborgen: erst beim Sichtbarwerden neu zeichnen.
                return;
            case FensterAenderungsArt.Deaktiviert:
                Eingabe.SetzeZurueck();
                return;
            case FensterAenderungsArt.Einzuege:
                UebernimmEinzuege();
                Entdrossle();
                if (!_verborgen) _fenster.FordereBildAn();
                return;
            case FensterAenderungsArt.Verborgen:
                // Repeated hide notices are ignored.
                if (_verborgen) return;
                _verborgen = true;
                Eingabe.SetzeZurueck();
                // Render resources are dropped while hidden; the Sichtbar case requests a fresh
                // frame to rebuild them.
                Darstellung.GibFrei();
                return;
            case FensterAenderungsArt.Sichtbar:
                if (!_verborgen) return;
                _verborgen = false;
                Entdrossle();
                _fenster.FordereBildAn();
                return;
            case FensterAenderungsArt.Speicherknapp:
                // Verborgen: alles freigeben, sichtbar: nur entlasten.
                if (_verborgen) Darstellung.GibFrei();
                else Darstellung.Entlaste();
                return;
        }
    }

    /// <summary>Übernimmt die Sichtraum-Einzüge des Hosts in die Wurzel.</summary>
    private void UebernimmEinzuege() {
        if (_fenster is not IHostEinzuege host) return;
        var e = host.Einzuege;
        Fensterwurzel.SetzeEinzuege(e.Sicher, e.Tastatur);
    }

    /// <summary>Zeigt den Fokus in der Fensterwurzel, wenn eine Texteingabe aktiv ist und die Software-Tastatur Platz einnimmt.</summary>
    private void BeiTexteingabe(Eingabe.TexteingabeZustand zustand) {
        // Skips when the root's keyboard value is its default, meaning the software keyboard takes
        // no space.
        if (_geloest || !zustand.Aktiv || Fensterwurzel.Tastatur == default) return;
        Fensterwurzel.ZeigeFokus();
    }

    /// <summary>
    /// Wie oft der Systemmenü-Auftrag geprüft wurde.
    /// </summary>
    internal int Systemmenuesuchen { get; private set; }

    /// <summary>Das am Fenster hängende Systemmenü.</summary>
    private UI.Controls.Menu? _systemmenue;

    /// <summary>Liest den Systemmenü-Auftrag und hängt oder löst das Menü.</summary>
    private void PruefeSystemmenue() {
        // Only hosts that offer a system bar are checked, and only those checks are counted.
        if (_fenster is not Dienste.IMenueleiste m || !m.HatSystemleiste) return;
        Systemmenuesuchen++;
        var menue = UI.Controls.Menu.Systemmenue(Fensterwurzel);
        // An unchanged menu costs nothing; otherwise the old one is released, the new one marked,
        // and a null menu clears the host's menu.
        if (menue == _systemmenue) return;
        _systemmenue?.SetzeImSystem(false);
        _systemmenue = menue;
        menue?.SetzeImSystem(true);
        m.SetzeMenue(menue);
    }

    /// <summary>Verarbeitet einen Host-Takt.</summary>
    /// <param name="zeit">Die Zeit in Millisekunden.</param>
    private void BeiBildTakt(long zeit) {
        if (_geloest || _verborgen) return;
        bool brauchtTakt, zeichnen;
        // Captured before the frame so measuring during this frame can trigger the system menu
        // check below.
        bool vorher = Fensterwurzel.IsMeasureValid;
        // While set, FordereBildAn ignores requests raised by Takt or drawing.
        _imBild = true;
        try {
            brauchtTakt = Eingabe.Takt(zeit);
            ReadOnlySpan<PixelRechteck> schmutz = Darstellung.Zeichne(_fenster.Groesse, _fenster.Skalierung);
            // With no dirty rectangles nothing is shown and the accessibility tree is not marked
            // as drawn.
            zeichnen = schmutz.Length > 0;
            if (zeichnen) _fenster.ZeigeBereiche(schmutz, Darstellung.Flaeche);
            Eingabe.FuehreSystemansichtenNach();
        } finally { _imBild = false; }
        if (!vorher) PruefeSystemmenue(); // War die Messung vor dem Bild ungültig, das Systemmenü neu prüfen.
        if (_barriere is { IstAktiv: true } barriere) {
            if (zeichnen) barriere.MarkiereGezeichnet();
            barriere.Aktualisiere();
        }
        // A frame with valid layout ends the streak and allows a future report.
        if (Darstellung.LayoutGueltig) {
            _ungueltigeBilder = 0;
            _gemeldet = false;
        } else {
            _ungueltigeBilder++;
            if (_ungueltigeBilder >= MaxUngueltigeBilder && !_gedrosselt) {
                _gedrosselt = true;
                if (!_gemeldet) { _gemeldet = true; Anwendung.Melde(new InvalidOperationException("Der Baum bleibt nach dem Layout ungültig (Layout-Schleife oder behandelte Ausnahme); es werden keine weiteren Bilder angefordert, bis sich etwas ändert.")); }
            }
        }
        // A tick needed by input keeps frames coming even while throttled.
        brauchtTakt |= Eingabe.BrauchtTakt;
        // Example: throttled with an invalid root and no input tick, no frame is requested; once
        // unthrottled, a dirty region or invalid measure or arrange requests one.
        if (brauchtTakt || (!_gedrosselt && (!Fensterwurzel.SchmutzBereich.IsEmpty || !Fensterwurzel.IsMeasureValid || !Fensterwurzel.IsArrangeValid))) _fenster.FordereBildAn();
    }
}
