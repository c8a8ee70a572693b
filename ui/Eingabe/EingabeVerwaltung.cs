using Wellavik.UI.Dienste;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Die Eingabe eines Fensters: leitet Zeiger zum obersten getroffenen Element, Tasten, Text und Komposition
/// zum Fokus, und reicht jedes Ereignis zu den Vorfahren, bis eines es behandelt. Sie hält auch die Dienste,
/// die der Host dem Fenster gibt.
/// </summary>
public sealed class EingabeVerwaltung {
    private readonly Fensterwurzel _wurzel;
    private readonly List<Func<long, bool>> _takte = [];
    private readonly List<(UIElement Element, ISystemansicht Ansicht, Rect Lage, Rect Sichtbar, bool Gezeigt)> _ansichten = [];
    private readonly HashSet<Key> _tasten = [];
    private UIElement? _fang;
    private ZeigerTasten _gehalten;
    private Point _zeiger;
    private Cursor _cursor = Cursors.Arrow;
    private TexteingabeZustand _texteingabe;
    private bool _komposition;

    public EingabeVerwaltung(Fensterwurzel wurzel) {
        ArgumentNullException.ThrowIfNull(wurzel);
        _wurzel = wurzel;
        wurzel.Eingabe = this;
    }

    /// <summary>Die Eingabeverwaltung des Fensters, in dem das Element hängt.</summary>
    public static EingabeVerwaltung? Von(UIElement element) => element?.Wurzel?.Eingabe;

    /// <summary>Das Element, das Tasten und Text bekommt.</summary>
    public UIElement? Fokus { get; private set; }

    public event Action? TaktAngefordert;
    public event Action<TexteingabeZustand>? TexteingabeGeaendert;
    public event Action<Cursor>? CursorGeaendert;

    public IZwischenablage? Zwischenablage { get; set; }
    public IHostZiehen? ZiehenHinaus { get; set; }
    public IDateiauswahl? Dateiauswahl { get; set; }
    public IDruckdienst? Druckdienst { get; set; }
    public IPipette? Pipette { get; set; }
    public IHostSystemansichten? Systemansichten { get; set; }

    /// <summary>Ob ein angemeldeter Taktrückruf noch ein Bild will.</summary>
    public bool BrauchtTakt => _takte.Count > 0;

    /// <summary>Gibt einem bedienbaren Element dieses Fensters den Fokus, oder nimmt ihn mit <see langword="null"/>.</summary>
    public bool Fokussiere(UIElement? element) {
        if (element is not null && (!element.IstBedienbar || element.Wurzel != _wurzel)) return false;
        if (Fokus == element) return true;
        Fokus = element;
        // Focus is part of what a screen reader reads, so the observer hears of the move.
        (element ?? _wurzel).Beobachte();
        MeldeTexteingabe();
        // A field of the same kind reports no change, yet it still has to come into view above the open keyboard.
        if (_texteingabe.Aktiv && _wurzel.Tastatur != default) _wurzel.ZeigeFokus();
        return true;
    }

    /// <summary>Leitet ein Ereignis weiter; <see langword="true"/>, wenn ein Element es behandelt hat.</summary>
    public bool Verarbeite(ref EingabeEreignis e) {
        switch (e.Art) {
            case EingabeArt.ZeigerBewegt: {
                _zeiger = e.Lage;
                var ziel = _fang ?? Treffer(e.Lage);
                PruefeCursor(ziel);
                return Reiche(ziel, e);
            }
            case EingabeArt.ZeigerGedrueckt: {
                var ziel = Treffer(e.Lage);
                _fang = ziel;
                _gehalten = e.Gehalten;
                // The press focuses the nearest focusable element, before the element hears the press.
                for (var f = ziel; f is not null; f = f.VisualParent as UIElement)
                    if (f.Fokussierbar && f.IstBedienbar) { Fokussiere(f); break; }
                return Reiche(ziel, e);
            }
            case EingabeArt.ZeigerLosgelassen: {
                var ziel = _fang ?? Treffer(e.Lage);
                _gehalten = e.Gehalten;
                // Capture lasts until the last button is up.
                if (e.Gehalten == ZeigerTasten.Nichts) _fang = null;
                return Reiche(ziel, e);
            }
            case EingabeArt.Rad:
                return Reiche(Treffer(e.Lage), e);
            case EingabeArt.TasteUnten:
                _tasten.Add(e.Key);
                return Reiche(Fokus, e);
            case EingabeArt.TasteOben:
                _tasten.Remove(e.Key);
                return Reiche(Fokus, e);
            case EingabeArt.KompositionBeginn:
                _komposition = true;
                return Reiche(Fokus, e);
            case EingabeArt.KompositionEnde:
                _komposition = false;
                return Reiche(Fokus, e);
            case EingabeArt.Zurueck:
                return Reiche(Fokus ?? _wurzel.Inhalt, e);
            default:
                return Reiche(Fokus, e);
        }
    }

    /// <summary>Läßt Fang, gehaltene Knöpfe und Tasten los und beendet eine Komposition; die Betroffenen hören das Loslassen.</summary>
    public void SetzeZurueck() {
        var fang = _fang;
        _fang = null;
        if (_gehalten != ZeigerTasten.Nichts && fang is not null)
            Reiche(fang, EingabeEreignis.Zeiger(EingabeArt.ZeigerLosgelassen, 1, ZeigerArt.Maus, _zeiger, ZeigerTasten.Nichts, _gehalten, ModifierKeys.None, 0));
        _gehalten = ZeigerTasten.Nichts;
        foreach (var taste in _tasten.ToArray()) Reiche(Fokus, EingabeEreignis.Taste(false, taste, ModifierKeys.None, false, 0));
        _tasten.Clear();
        if (_komposition) {
            _komposition = false;
            Reiche(Fokus, EingabeEreignis.Komposition(EingabeArt.KompositionEnde, "", -1, 0));
        }
    }

    /// <summary>Meldet einen Rückruf für die nächsten Bilder an; er bleibt, solange er <see langword="true"/> gibt.</summary>
    public void FordereTakt(Func<long, bool> rueckruf) {
        ArgumentNullException.ThrowIfNull(rueckruf);
        _takte.Add(rueckruf);
        TaktAngefordert?.Invoke();
    }

    /// <summary>Ruft die angemeldeten Rückrufe; <see langword="true"/>, wenn einer ein weiteres Bild will.</summary>
    public bool Takt(long zeit) {
        foreach (var rueckruf in _takte.ToArray())
            if (!rueckruf(zeit)) _takte.Remove(rueckruf);
        return _takte.Count > 0;
    }

    /// <summary>Legt über den Host eine Systemansicht für das Element an; ohne Host <see langword="null"/>.</summary>
    public ISystemansicht? ErzeugeSystemansicht(UIElement element, Systemansichtsart art) {
        ArgumentNullException.ThrowIfNull(element);
        if (Systemansichten?.Erzeuge(art) is not { } ansicht) return null;
        _ansichten.Add((element, ansicht, default, default, false));
        _wurzel.FordereBildAn();
        return ansicht;
    }

    /// <summary>Legt jede Systemansicht nach dem Bild auf die Fensterlage ihres Elements, wenn sie sich geändert hat.</summary>
    public void FuehreSystemansichtenNach() {
        var fenster = new Rect(0, 0, _wurzel.Bounds.Width, _wurzel.Bounds.Height);
        for (int i = 0; i < _ansichten.Count; i++) {
            var (element, ansicht, alteLage, altSichtbar, altGezeigt) = _ansichten[i];
            // A view the app disposed itself leaves the list, so it is never moved again.
            if (ansicht.Entsorgt) { _ansichten.RemoveAt(i--); continue; }
            var lage = Visual.Transformiere(new(0, 0, element.Bounds.Width, element.Bounds.Height), element.LokalZuWurzel);
            var sichtbar = lage.Intersect(fenster);
            bool gezeigt = element.Wurzel == _wurzel && IstSichtbar(element) && !sichtbar.IsEmpty;
            if (lage == alteLage && sichtbar == altSichtbar && gezeigt == altGezeigt) continue;
            _ansichten[i] = (element, ansicht, lage, sichtbar, gezeigt);
            ansicht.SetzeLage(lage, sichtbar, gezeigt);
        }
    }

    /// <summary>Gibt alle Systemansichten frei.</summary>
    public void TrenneSystemansichten() {
        var alle = _ansichten.ToArray();
        _ansichten.Clear();
        foreach (var eintrag in alle) eintrag.Ansicht.Dispose();
    }

    internal void PruefeTexteingabe(UIElement element) {
        if (element == Fokus) MeldeTexteingabe();
    }

    private void MeldeTexteingabe() {
        var zustand = Fokus?.Texteingabe ?? default;
        if (zustand == _texteingabe) return;
        _texteingabe = zustand;
        TexteingabeGeaendert?.Invoke(zustand);
    }

    private void PruefeCursor(UIElement? ziel) {
        var cursor = Cursors.Arrow;
        for (var e = ziel; e is not null; e = e.VisualParent as UIElement)
            if (e.Cursor is { } eigener) { cursor = eigener; break; }
        if (cursor == _cursor) return;
        _cursor = cursor;
        CursorGeaendert?.Invoke(cursor);
    }

    /// <summary>Reicht das Ereignis vom Ziel zu den Vorfahren, bis eines es behandelt; nicht bedienbare hören nichts.</summary>
    private static bool Reiche(UIElement? ziel, in EingabeEreignis e) {
        for (var el = ziel; el is not null; el = el.VisualParent as UIElement) {
            if (!el.IstBedienbar) continue;
            var lokal = e.IstZeiger && el.LokalZuWurzel.Umgekehrt() is { } m ? m.Transform(e.Lage) : default;
            if (el.BeiEingabe(e, lokal)) return true;
        }
        return false;
    }

    /// <summary>Das oberste sichtbare Element unter dem Punkt, die Überlagerung zuerst.</summary>
    private UIElement? Treffer(Point lage) => Suche(_wurzel, lage);

    private static UIElement? Suche(UIElement element, Point lokal) {
        if (element.Visibility != Visibility.Sichtbar) return null;
        Visual? kind = null;
        for (int i = element.VisualChildrenCount - 1; i >= 0; i--)
            if (element.TryGetVisualChild(i, ref kind) && kind is UIElement k
                && Suche(k, new(lokal.X - k.Bounds.X, lokal.Y - k.Bounds.Y)) is { } treffer)
                return treffer;
        return element.Trifft(lokal) ? element : null;
    }

    private static bool IstSichtbar(UIElement element) {
        for (Visual? v = element; v is not null; v = v.VisualParent)
            if (v.Visibility != Visibility.Sichtbar) return false;
        return true;
    }
}
