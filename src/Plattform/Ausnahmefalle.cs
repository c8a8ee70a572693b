using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Text;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>
/// Hält eine Ausnahme aus einem Rückruf der Plattform fest, bis der Host sie außerhalb des nativen
/// Rückrufs mit ihrer ursprünglichen Stapelspur erneut werfen kann.
/// </summary>
public static class Ausnahmefalle
{
    /// <summary>
    /// Per thread, because each native callback runs on the host's own thread and its exception is
    /// rethrown there.
    /// </summary>
    [ThreadStatic]
    private static ExceptionDispatchInfo? _ausstehend;

    /// <summary><see langword="true"/>, solange eine aufgenommene Ausnahme noch nicht geworfen ist.</summary>
    public static bool HatAusstehende => _ausstehend is not null;

    /// <summary>
    /// Nimmt die erste Ausnahme mit ihrer Stapelspur auf; jede weitere geht an
    /// <see cref="Anwendung.MeldeAusnahme(Exception)"/>.
    /// </summary>
    public static void Merke(Exception ausnahme)
    {
        ArgumentNullException.ThrowIfNull(ausnahme);
        // Only the first exception keeps its stack trace for rethrowing; later ones are only
        // reported.
        if (_ausstehend is null)
        {
            _ausstehend = ExceptionDispatchInfo.Capture(ausnahme);
        }
        else
        {
            try
            {
                Anwendung.MeldeAusnahme(ausnahme);
            }
            catch
            {
            }
        }
    }

    /// <summary>Wirft die aufgenommene Ausnahme mit ihrer Herkunft erneut und hebt sie auf.</summary>
    public static void WirfAusstehende()
    {
        var ausstehend = _ausstehend;
        // Cleared before the throw, so the exception is not thrown a second time on the next call.
        _ausstehend = null;
        ausstehend?.Throw();
    }

    /// <summary>
    /// Ruft jeden Schritt einer Rückruf-Liste mit <paramref name="wert"/>. Geworfene Ausnahmen gehen an
    /// <see cref="Anwendung.MeldeAusnahme(Exception)"/>; die erste, die dort nicht behandelt wird, wirft
    /// der Aufruf nach allen Schritten erneut.
    /// </summary>
    public static void Rufe<T>(Action<T>? ereignis, T wert)
    {
        if (ereignis is null) return;
        ExceptionDispatchInfo? erste = null;
        // Calls each subscriber on its own so that one throwing subscriber does not skip the rest.
        foreach (var schritt in Delegate.EnumerateInvocationList(ereignis))
        {
            try
            {
                schritt(wert);
            }
            catch (Exception ausnahme)
            {
                bool behandelt;
                try
                {
                    behandelt = Anwendung.MeldeAusnahme(ausnahme);
                }
                catch
                {
                    // If the report itself fails, the original exception counts as unhandled and
                    // is rethrown.
                    behandelt = false;
                }
                if (!behandelt) erste ??= ExceptionDispatchInfo.Capture(ausnahme);
            }
        }
        erste?.Throw();
    }
}

/// <summary>Setzt die Kompositionsmeldungen einer Eingabemethode in Eingabeereignisse um.</summary>
public sealed class Kompositionsfolge
{
    private readonly Action<EingabeEreignis> _ziel;

    public Kompositionsfolge(Action<EingabeEreignis> ziel)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        _ziel = ziel;
    }

    /// <summary><see langword="true"/>, solange eine Komposition offen ist (nach <see cref="EingabeArt.KompositionBeginn"/>).</summary>
    public bool Aktiv { get; private set; }

    /// <summary>
    /// Meldet den vorläufigen Text <paramref name="text"/> mit dem Cursor <paramref name="cursor"/>.
    /// Die erste Meldung mit Text beginnt die Komposition; ohne offene Komposition wird leerer Text übergangen.
    /// </summary>
    public void Vorlaeufig(string text, int cursor, long zeit)
    {
        // Null is treated like empty text.
        text ??= "";
        if (!Aktiv)
        {
            // Empty text without an open composition would announce a composition that never
            // produced any text.
            if (text.Length == 0) return;
            Aktiv = true;
            // The begin event carries no text and cursor -1; the text follows in the progress
            // event.
            _ziel(EingabeEreignis.Komposition(EingabeArt.KompositionBeginn, "", -1, zeit));
        }
        _ziel(EingabeEreignis.Komposition(EingabeArt.KompositionFortschritt, text, cursor, zeit));
    }

    /// <summary>
    /// Übernimmt den endgültigen Text <paramref name="text"/>: Bei offener Komposition schließt er sie ab,
    /// sonst geht er Zeichen für Zeichen als Texteingabe ein.
    /// </summary>
    public void Uebernimm(string text, long zeit, ModifierKeys modifikatoren = ModifierKeys.None)
    {
        text ??= "";
        if (Aktiv)
        {
            Aktiv = false;
            // The final text goes out with the end event instead of as separate text input.
            _ziel(EingabeEreignis.Komposition(EingabeArt.KompositionEnde, text, -1, zeit));
            return;
        }
        // Höchstens 4096 UTF-16-Stellen, ohne ein Ersatzzeichenpaar zu trennen; Steuerzeichen entfallen.
        var grenze = Math.Min(text.Length, 4096);
        // Trims one unit more when the cut would split a surrogate pair, e.g. at 4096 with a high
        // surrogate at position 4095, 4095 units remain.
        if (grenze < text.Length && char.IsHighSurrogate(text[grenze - 1])) grenze--;
        var rest = text.AsSpan(0, grenze);
        while (!rest.IsEmpty)
        {
            // An unpaired surrogate decodes as the replacement character and is passed on as such.
            Rune.DecodeFromUtf16(rest, out var zeichen, out var verbraucht);
            rest = rest[verbraucht..];
            // Drops C0 control characters and DEL; C1 controls and everything above them still go
            // through.
            if (zeichen.Value >= 0x20 && zeichen.Value != 0x7F)
                _ziel(EingabeEreignis.Text(zeichen, modifikatoren, zeit));
        }
    }

    /// <summary>Bricht eine offene Komposition ab.</summary>
    public void Breche(long zeit)
    {
        if (!Aktiv) return;
        Aktiv = false;
        _ziel(EingabeEreignis.Komposition(EingabeArt.KompositionEnde, "", -1, zeit));
    }
}

/// <summary>
/// Der markierte, noch vorläufige Text einer Eingabemethode; er wird über eine
/// <see cref="Kompositionsfolge"/> gemeldet.
/// </summary>
public sealed class MarkierterText
{
    private readonly Kompositionsfolge _folge;
    private int _auswahl;
    private string _text = "";

    public MarkierterText(Kompositionsfolge folge)
    {
        ArgumentNullException.ThrowIfNull(folge);
        _folge = folge;
    }

    /// <summary>Der markierte Text; leer, wenn die Komposition inzwischen beendet wurde.</summary>
    public string Text
    {
        // Read access first drops text that is still held after the composition has been closed by
        // the composition sequence directly.
        get { Gleiche(); return _text; }
        private set => _text = value;
    }

    /// <summary>Der Cursor in Stellen.</summary>
    public int Auswahl
    {
        get { Gleiche(); return _auswahl; }
        private set => _auswahl = value;
    }

    /// <summary><see langword="true"/>, wenn ein markierter Text vorliegt.</summary>
    public bool HatMarkierung => Text.Length > 0;

    /// <summary>Verwirft den markierten Text, wenn die Komposition anderweitig beendet wurde.</summary>
    private void Gleiche()
    {
        // Aktiv can go false without this object, e.g. after a direct Uebernimm or Breche on the
        // composition sequence.
        if (_text.Length > 0 && !_folge.Aktiv)
        {
            _text = "";
            _auswahl = 0;
        }
    }

    /// <summary>Zeigt den vorläufigen Text <paramref name="text"/> mit dem Cursor <paramref name="auswahl"/> an.</summary>
    public void Markiere(string text, int auswahl, long zeit)
    {
        text ??= "";
        if (text.Length > 4096)
            text = text[..(char.IsHighSurrogate(text[4095]) ? 4095 : 4096)];
        _text = text;
        // The cursor is kept within the text, e.g. -3 becomes 0 and 10 on a 4-character text
        // becomes 4.
        _auswahl = Math.Clamp(auswahl, 0, text.Length);
        // Empty marked text closes an open composition instead of reporting empty progress.
        if (text.Length == 0)
            _folge.Breche(zeit);
        else
            _folge.Vorlaeufig(text, _auswahl, zeit);
    }

    /// <summary>Übernimmt den endgültigen Text und leert die Markierung.</summary>
    public void Fuege(string text, long zeit, ModifierKeys modifikatoren = ModifierKeys.None)
    {
        // Cleared before handing on, so a reentrant read during the event already sees no marking.
        Text = "";
        Auswahl = 0;
        _folge.Uebernimm(text, zeit, modifikatoren);
    }

    /// <summary>Bricht die Markierung und die offene Komposition ab.</summary>
    public void Breche(long zeit)
    {
        Text = "";
        Auswahl = 0;
        _folge.Breche(zeit);
    }

    /// <summary>
    /// Löst die Markierung auf: Ein markierter Text wird als endgültiger übernommen, sonst wird eine
    /// offene Komposition abgebrochen.
    /// </summary>
    public void Entmarkiere(long zeit)
    {
        if (!HatMarkierung)
        {
            _folge.Breche(zeit);
            return;
        }
        // Reads Text once, which also clears it if the composition has already ended.
        var bestand = Text;
        Text = "";
        Auswahl = 0;
        _folge.Uebernimm(bestand, zeit);
    }
}

/// <summary>Der Fensterzustand auf mobilen Plattformen, die nur Vollbild und Normal kennen.</summary>
public static class MobilZustand
{
    /// <summary>Der Zustand, in den vom jetzigen zum gewünschten zu wechseln ist; <c>null</c>, wenn nichts zu tun ist.</summary>
    public static WindowState? Wechsel(WindowState jetzt, WindowState ziel) => (ziel, jetzt) switch
    {
        (WindowState.Vollbild, not WindowState.Vollbild) => WindowState.Vollbild,
        (WindowState.Normal or WindowState.Maximiert, WindowState.Vollbild) => WindowState.Normal,
        _ => null,
    };
}

/// <summary>Die Kopie einer Bildwiedergabe in die Speicherabbildung des Hosts.</summary>
public static class Pixelkopie
{
    /// <summary>
    /// Kopiert <paramref name="bereich"/> aus <paramref name="quelle"/> in <paramref name="ziel"/> mit
    /// <paramref name="zielSchritt"/> Pixeln je Zeile, vertauscht auf Wunsch Rot und Blau und gibt die Zahl
    /// der kopierten Pixel zurück. Der Bereich wird auf Quelle und Ziel beschnitten.
    /// </summary>
    public static int Kopiere(PixelFlaeche quelle, PixelRechteck bereich, Span<uint> ziel, int zielSchritt,
        int zielHoehe, bool rotBlauTauschen)
    {
        ArgumentNullException.ThrowIfNull(quelle);
        // A non-positive stride or height would make the row division meaningless.
        if (zielSchritt <= 0 || zielHoehe <= 0) return 0;
        // Limits the height to the full rows that fit into the target, e.g. 1000 elements at
        // stride 300 give 3 rows.
        zielHoehe = Math.Min(zielHoehe, ziel.Length / zielSchritt);
        // Clipping to both the source and the target keeps every row slice below within range.
        bereich = bereich.Schnitt(quelle.Gesamt).Schnitt(new PixelRechteck(0, 0, zielSchritt, zielHoehe));
        if (bereich.IstLeer) return 0;
        var pixel = quelle.Pixel.AsSpan();
        for (var y = bereich.Y; y < bereich.Unten; y++)
        {
            // Source rows are laid out contiguously with no padding, so the row stride is the
            // source width.
            var von = pixel.Slice(y * quelle.Breite + bereich.X, bereich.Breite);
            var nach = ziel.Slice(y * zielSchritt + bereich.X, bereich.Breite);
            if (rotBlauTauschen)
                Tausche(von, nach);
            else
                von.CopyTo(nach);
        }
        return bereich.Breite * bereich.Hoehe;
    }

    /// <summary>Die kleinste Fläche, die beide Flächen enthält; ohne Pixel gilt die andere.</summary>
    public static PixelRechteck Huelle(PixelRechteck a, PixelRechteck b)
    {
        if (a.IstLeer) return b;
        if (b.IstLeer) return a;
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        var rechts = Math.Max(a.Rechts, b.Rechts);
        var unten = Math.Max(a.Unten, b.Unten);
        return new PixelRechteck(x, y, rechts - x, unten - y);
    }

    private static void Tausche(ReadOnlySpan<uint> von, Span<uint> nach)
    {
        var i = 0;
        if (Vector.IsHardwareAccelerated && von.Length >= Vector<uint>.Count)
        {
            // Keeps alpha and green in place and swaps the low and high bytes, e.g. 0x11223344
            // becomes 0x11443322.
            var maske = new Vector<uint>(0xFF00FF00);
            var rot = new Vector<uint>(0xFF);
            for (; i <= von.Length - Vector<uint>.Count; i += Vector<uint>.Count)
            {
                var wert = new Vector<uint>(von[i..]);
                ((wert & maske) | (Vector.ShiftRightLogical(wert, 16) & rot)
                    | (Vector.ShiftLeft(wert & rot, 16))).CopyTo(nach[i..]);
            }
        }
        // Handles the remaining pixels, or all of them when there is no vector support or the row
        // is shorter than one vector.
        for (; i < von.Length; i++)
        {
            var wert = von[i];
            nach[i] = (wert & 0xFF00FF00u) | ((wert >> 16) & 0xFF) | ((wert & 0xFF) << 16);
        }
    }
}

/// <summary>
/// Die Maße, mit denen die Plattformhosts zwischen geräteunabhängigen Einheiten und Pixeln der
/// Speicherabbildung umrechnen.
/// </summary>
public static class Plattformmass
{
    /// <summary>Die untere Grenze der Skalierung.</summary>
    public const double MinSkalierung = 0.25;

    /// <summary>Die obere Grenze der Skalierung.</summary>
    public const double MaxSkalierung = 16.0;

    /// <summary>Die längste Kante einer Bildwiedergabe in Pixeln.</summary>
    public const int MaxPixelKante = 16384;

    /// <summary>Begrenzt eine Skalierung auf den zulässigen Bereich; ungültige oder nicht positive Werte ergeben 1.</summary>
    public static double Begrenze(double skalierung)
    {
        // NaN, infinities, zero and negative values become 1, and the rest is clamped to between
        // 0.25 and 16, e.g. 40 becomes 16.
        return double.IsFinite(skalierung) && skalierung > 0 ? Math.Clamp(skalierung, MinSkalierung, MaxSkalierung) : 1.0;
    }

    /// <summary>Rechnet Pixel in Einheiten um; ungültige Koordinaten gelten als 0.</summary>
    public static Wellavik.UI.Media.Point InEinheiten(double x, double y, double skalierung)
    {
        var s = Begrenze(skalierung);
        return new Wellavik.UI.Media.Point(Endlich(x) / s, Endlich(y) / s);
    }

    /// <summary>Rechnet eine Größe in ganze Pixel um, je Kante zwischen 1 und <see cref="MaxPixelKante"/>.</summary>
    public static (int Breite, int Hoehe) InPixel(Wellavik.UI.Media.Size einheiten, double skalierung)
    {
        var s = Begrenze(skalierung);
        return (Kante(einheiten.Width * s), Kante(einheiten.Height * s));
    }

    /// <summary>Rechnet Einheiten in Rasten zu 48 Einheiten um; ungültige Werte ergeben 0.</summary>
    public static double RastenAusEinheiten(double einheiten)
    {
        return double.IsFinite(einheiten) ? einheiten / 48.0 : 0.0;
    }

    private static double Endlich(double wert) => double.IsFinite(wert) ? wert : 0.0;

    /// <summary>
    /// Rounds to the nearest pixel and keeps at least one pixel per edge, e.g. 100 units at a scale
    /// of 1.5 give 150 and 0.2 gives 1.
    /// </summary>
    private static int Kante(double wert) => double.IsFinite(wert) ? (int)Math.Clamp(Math.Round(wert), 1, MaxPixelKante) : 1;
}

/// <summary>Der Takt der Nebenabläufe.</summary>
public static class Taktplan
{
    /// <summary>Der Abstand zweier Takte in Millisekunden.</summary>
    public const int Abstand = 16;

    /// <summary>
    /// Die Zeit bis zum nächsten Takt: <c>0</c> vor dem ersten Takt, sonst zwischen <c>0</c> und
    /// <see cref="Abstand"/>.
    /// </summary>
    public static int Wartezeit(long jetzt, long letzterTakt)
    {
        // long.MinValue marks that no tick has happened yet; the clamp turns an overdue tick into
        // 0 and keeps the result within one interval even if the clock runs backwards.
        return letzterTakt == long.MinValue ? 0 : (int)Math.Clamp(letzterTakt + Abstand - jetzt, 0, Abstand);
    }

    /// <summary>Die kürzere zweier Wartezeiten; ein negativer Wert steht für keine Wartezeit und zählt nicht.</summary>
    public static int Kuerzeste(int a, int b) => a < 0 ? b : (b < 0 ? a : Math.Min(a, b));
}

/// <summary>Die Wiederholung einer gehaltenen Taste.</summary>
public sealed class Tastenwiederholung
{
    /// <summary>Die höchste Wiederholrate je Sekunde.</summary>
    public const int MaxRate = 100;

    /// <summary>Die längste Verzögerung bis zur ersten Wiederholung in Millisekunden.</summary>
    public const int MaxVerzoegerung = 5000;

    private uint _taste;

    /// <summary>Setzt Rate und Verzögerung; eine Rate von 0 oder weniger schaltet die Wiederholung ab.</summary>
    public void Setze(int rateJeSekunde, int verzoegerungMs)
    {
        // Integer division of 1000 ms by the rate, e.g. a rate of 30 gives 33 ms; rates above 100
        // are treated as 100.
        _abstand = rateJeSekunde <= 0 ? 0 : 1000 / Math.Min(rateJeSekunde, MaxRate);
        _verzoegerung = Math.Clamp(verzoegerungMs, 0, MaxVerzoegerung);
        // Turning repetition off also cancels a repeat that is already scheduled.
        if (_abstand == 0) Faellig = long.MaxValue;
    }

    /// <summary>Die Taste wurde gedrückt; die erste Wiederholung folgt nach der Verzögerung.</summary>
    public void Beginne(uint taste, long jetzt)
    {
        _taste = taste;
        Faellig = _abstand == 0 ? long.MaxValue : jetzt + _verzoegerung;
    }

    /// <summary>Die Taste wurde losgelassen; galt die Wiederholung ihr, endet sie.</summary>
    public void Ende(uint taste)
    {
        // Releasing a different key does not stop the repeat of the key still held.
        if (taste == _taste) Faellig = long.MaxValue;
    }

    /// <summary>Beendet jede Wiederholung.</summary>
    public void Stoppe() => Faellig = long.MaxValue;

    /// <summary>
    /// <see langword="true"/>, wenn eine Wiederholung fällig ist. Liegt der fällige Zeitpunkt mehr als einen
    /// Abstand zurück, setzt die nächste Wiederholung ab jetzt an, statt nachzuholen.
    /// </summary>
    public bool Nimm(long jetzt, out uint taste)
    {
        taste = _taste;
        if (jetzt < Faellig) return false;
        // A single tick that is only slightly late keeps the rhythm; a backlog of a full interval
        // or more is dropped, e.g. due at 100, interval 40, now 200 gives the next repeat at 240.
        Faellig = jetzt - Faellig >= _abstand ? jetzt + _abstand : Faellig + _abstand;
        return true;
    }

    /// <summary>
    /// The defaults are 40 ms between repeats and 600 ms before the first repeat.
    /// </summary>
    private int _abstand = 40;
    private int _verzoegerung = 600;

    /// <summary>Der Zeitpunkt der nächsten Wiederholung; <see cref="long.MaxValue"/>, wenn keine ansteht.</summary>
    public long Faellig { get; private set; } = long.MaxValue;
}

/// <summary>Plant das Zeigen und Verbergen der Bildschirmtastatur nach dem Zustand der Texteingabe.</summary>
public sealed class Tastaturplan
{
    private TexteingabeZustand _offenFuer;
    private TexteingabeZustand _letzter;
    private bool _verbergen;

    /// <summary><see langword="true"/>, solange die Bildschirmtastatur als offen gilt.</summary>
    public bool Offen { get; private set; }

    /// <summary><see langword="true"/>, wenn das Verbergen vorgemerkt, aber noch nicht ausgeführt ist.</summary>
    public bool VerbergenAusstehend => _verbergen;

    /// <summary><see langword="true"/>, wenn die Texteingabe aktiv ist und eine Tastatur verlangt.</summary>
    public static bool WillTastatur(in TexteingabeZustand zustand)
        => zustand.Aktiv && zustand.Tastatur != Tastaturart.Keine;

    /// <summary>
    /// Meldet einen neuen Zustand der Texteingabe: zeigt die Tastatur, lädt sie bei geänderter Art neu
    /// oder merkt das Verbergen vor.
    /// </summary>
    public Tastaturschritt Melde(in TexteingabeZustand zustand)
    {
        _letzter = zustand;
        if (!WillTastatur(zustand))
        {
            // Hiding is only scheduled, so a focus change to another text field within the same
            // pass can keep the keyboard open.
            if (Offen) _verbergen = true;
            return Tastaturschritt.Nichts;
        }
        // If a hide was pending and gets cancelled, the keyboard is reloaded, because the platform
        // may already have begun closing it.
        var verborgen = _verbergen;
        _verbergen = false;
        var vorher = _offenFuer;
        _offenFuer = zustand;
        if (!Offen)
        {
            Offen = true;
            return Tastaturschritt.Zeigen;
        }
        // Any change in keyboard type, action, multiline, password or IME permission forces a
        // reload of the open keyboard.
        return vorher.Tastatur != zustand.Tastatur || vorher.Aktion != zustand.Aktion
            || vorher.Mehrzeilig != zustand.Mehrzeilig || vorher.Kennwort != zustand.Kennwort
            || vorher.ImeErlaubt != zustand.ImeErlaubt || verborgen
                ? Tastaturschritt.NeuLaden : Tastaturschritt.Nichts;
    }

    /// <summary>Führt ein vorgemerktes Verbergen aus.</summary>
    public Tastaturschritt Pruefe()
    {
        if (!_verbergen) return Tastaturschritt.Nichts;
        _verbergen = false;
        // The system may already have closed the keyboard while the hide was pending.
        if (!Offen) return Tastaturschritt.Nichts;
        Offen = false;
        return Tastaturschritt.Verbergen;
    }

    /// <summary>Öffnet die Tastatur nach einer Berührung wieder, wenn die Texteingabe sie verlangt.</summary>
    public Tastaturschritt NachBeruehrung()
    {
        // _letzter still holds the last reported state even while the keyboard is closed.
        if (Offen || !WillTastatur(_letzter)) return Tastaturschritt.Nichts;
        Offen = true;
        _verbergen = false;
        _offenFuer = _letzter;
        return Tastaturschritt.Zeigen;
    }

    /// <summary>Das System hat die Tastatur geschlossen.</summary>
    public void VomSystemGeschlossen()
    {
        Offen = false;
        _verbergen = false;
    }

    /// <summary>Setzt den Plan zurück.</summary>
    public void Zuruecksetzen() => VomSystemGeschlossen();
}
