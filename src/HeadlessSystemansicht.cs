/*
 * Test doubles for native system views on a host with no real window system. Erzeuge picks a web
 * view, a media view or a plain view from the requested kind. Each view records its layout calls
 * and removes itself from the owning window's Systemansichten list on Dispose. The web view keeps
 * a history list with a cursor and asks Navigiert handlers before each move. The media view
 * derives its position from the window clock Zeit, and only Pruefe raises its open, error and end
 * events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Wellavik.UI.Dienste;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts;

/// <summary>Prüfbare Darstellungsinstanz des ausführungsfreien Hosts.</summary>
public class HeadlessSystemansicht : ISystemansicht
{
    /// <summary>
    /// The owning window; Dispose removes this instance from its Systemansichten list.
    /// </summary>
    private readonly HeadlessFenster _fenster;

    /// <summary>Erzeugt die passende Instanz für die angeforderte Systemansichtsart.</summary>
    protected HeadlessSystemansicht(HeadlessFenster fenster, Systemansichtsart art)
    {
        _fenster = fenster;
        Art = art;
    }

    /// <summary>
    /// Only Web and Medien get a subclass; any other kind gets this base class, which only tracks
    /// layout and visibility.
    /// </summary>
    internal static HeadlessSystemansicht Erzeuge(HeadlessFenster fenster, Systemansichtsart art) => art switch
    {
        Systemansichtsart.Web => new HeadlessWebAnsicht(fenster),
        Systemansichtsart.Medien => new HeadlessMedienAnsicht(fenster),
        _ => new HeadlessSystemansicht(fenster, art)
    };

    /// <inheritdoc />
    public Systemansichtsart Art { get; }

    /// <inheritdoc />
    public Rect Lage { get; private set; }

    /// <inheritdoc />
    public Rect Sichtbar { get; private set; }

    /// <inheritdoc />
    public bool Gezeigt { get; private set; }

    /// <summary>Zählt alle Ziel- und Sichtbarkeitsänderungen für Tests.</summary>
    public int Lagen { get; private set; }

    /// <summary>Meldet, ob `Dispose` diese Anzeigeinstanz bereits gelöst hat.</summary>
    public bool Entsorgt { get; private set; }

    /// <inheritdoc />
    public void SetzeLage(Rect lage, Rect sichtbar, bool zeigen)
    {
        // Once disposed, layout calls throw instead of changing state.
        ObjectDisposedException.ThrowIf(Entsorgt, this);

        Lage = lage;
        Sichtbar = sichtbar;
        Gezeigt = zeigen;

        // Counts every call, even one that repeats the same values, so tests can count layout
        // passes.
        Lagen++;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // A repeated Dispose does nothing, so the window list is touched only once.
        if (Entsorgt) return;

        Entsorgt = true;
        Gezeigt = false;
        _fenster.Systemansichten.Remove(this);

        GC.SuppressFinalize(this);
    }
}

/// <summary>Prüfbare Webansicht des ausführungsfreien Hosts.</summary>
public sealed class HeadlessWebAnsicht : HeadlessSystemansicht, IWebAnsicht
{
    private readonly List<Uri> _verlauf = [];
    /// <summary>
    /// Index of the current history entry; -1 means nothing was visited yet, so Adresse is null and
    /// both KannZurueck and KannVor are false.
    /// </summary>
    private int _stelle = -1;

    /// <summary>Hält die Seitentitel der adressierbaren Seiten.</summary>
    public Dictionary<Uri, string> Seiten { get; } = [];

    /// <summary>Hält die an die Seite gesendeten Nachrichten chronologisch fest.</summary>
    public List<string> Gesendet { get; } = [];

    internal HeadlessWebAnsicht(HeadlessFenster fenster)
        : base(fenster, Systemansichtsart.Web)
    { }

    /// <summary>Liefert zu einem Skriptauftrag das gemeldete Ergebnis; ohne Delegat ist dies `null`.</summary>
    public Func<string, string>? BeiSkript { get; set; }

    /// <inheritdoc />
    public string? Html { get; private set; }

    /// <inheritdoc />
    public Uri? Adresse => _stelle < 0 ? null : _verlauf[_stelle];

    /// <inheritdoc />
    public string? Titel { get; private set; }

    /// <inheritdoc />
    public bool KannZurueck => _stelle > 0;

    /// <inheritdoc />
    public bool KannVor => _stelle >= 0 && _stelle < _verlauf.Count - 1;

    /// <inheritdoc />
    public event Action<WebNavigationArgs>? Navigiert;

    /// <inheritdoc />
    public event Action<Uri, bool>? Geladen;

    /// <inheritdoc />
    public event Action<string>? NachrichtEmpfangen;

    /// <inheritdoc />
    public void Navigiere(Uri ziel)
    {
        if (ziel is null) throw new ArgumentNullException(nameof(ziel));
        // A handler that sets Cancel stops the navigation before the history changes.
        if (!Erlaubt(ziel)) return;

        // Forward entries past the cursor are dropped, as in a browser: history [a,b,c] at index 0
        // followed by navigating to d becomes [a,d] at index 1.
        _verlauf.RemoveRange(_stelle + 1, _verlauf.Count - _stelle - 1);
        _verlauf.Add(ziel);
        _stelle = _verlauf.Count - 1;
        Lade();
    }

    /// <inheritdoc />
    public void ZeigeHtml(string html)
    {
        if (html is null) throw new ArgumentNullException(nameof(html));

        // Inline HTML gets about:blank as its history address, and Html is set only after the
        // handlers allow it.
        Uri ziel = new("about:blank");
        if (!Erlaubt(ziel)) return;
        Html = html;

        _verlauf.RemoveRange(_stelle + 1, _verlauf.Count - _stelle - 1);
        _verlauf.Add(ziel);
        _stelle = _verlauf.Count - 1;

        // Uses the first opening and the first closing tag; 7 is the length of "<title>", so
        // "<TITLE>Hi</title>" yields "Hi". A missing tag, or a closing tag before the opening one,
        // yields null.
        int anfang = html.IndexOf("<title>", StringComparison.OrdinalIgnoreCase);
        int ende = html.IndexOf("</title>", StringComparison.OrdinalIgnoreCase);
        Titel = anfang < 0 || ende <= anfang
            ? null
            : html[(anfang + 7)..ende];

        // Inline HTML always reports success, unlike Lade, which depends on Seiten.
        Geladen?.Invoke(ziel, true);
    }

    /// <inheritdoc />
    public void Zurueck()
    {
        // The target entry is offered to the handlers before the cursor moves, so a cancel leaves
        // the position unchanged.
        if (!KannZurueck || !Erlaubt(_verlauf[_stelle - 1])) return;
        _stelle--;
        Lade();
    }

    /// <inheritdoc />
    public void Vor()
    {
        if (!KannVor || !Erlaubt(_verlauf[_stelle + 1])) return;
        _stelle++;
        Lade();
    }

    /// <inheritdoc />
    public void Neuladen()
    {
        // Reloads only when there is a current address and the handlers allow it.
        if (Adresse is Uri aktuell && Erlaubt(aktuell)) Lade();
    }

    /// <inheritdoc />
    public void Stopp() { }

    /// <inheritdoc />
    public Task<string?> FuehreSkriptAus(string skript)
    {
        if (skript is null) throw new ArgumentNullException(nameof(skript));

        // Completes synchronously; the result is null when no delegate is set.
        return Task.FromResult(BeiSkript?.Invoke(skript));
    }

    /// <inheritdoc />
    public void SendeNachricht(string nachricht)
    {
        Gesendet.Add(nachricht ?? throw new ArgumentNullException(nameof(nachricht)));
    }

    /// <summary>Meldet eine Nachricht aus der Seite sofort weiter.</summary>
    public void Empfange(string nachricht)
    {
        NachrichtEmpfangen?.Invoke(nachricht);
    }

    /// <summary>
    /// Each check raises Navigiert with fresh arguments; with no subscribers every target is
    /// allowed.
    /// </summary>
    private bool Erlaubt(Uri ziel)
    {
        WebNavigationArgs args = new(ziel);
        Navigiert?.Invoke(args);
        return !args.Cancel;
    }

    /// <summary>
    /// Expects _stelle &gt;= 0. Clears inline Html, takes the title from Seiten, and reports false
    /// for an address that is not registered there.
    /// </summary>
    private void Lade()
    {
        Uri ziel = Adresse!;
        Html = null;
        bool vorhanden = Seiten.TryGetValue(ziel, out var titel);
        Titel = vorhanden ? titel : null;
        Geladen?.Invoke(ziel, vorhanden);
    }
}

/// <summary>Prüfbare Medienansicht des ausführungsfreien Hosts.</summary>
public sealed class HeadlessMedienAnsicht : HeadlessSystemansicht, IMedienAnsicht
{
    private readonly HeadlessFenster _fenster;
    /// <summary>
    /// Playback position at the last anchor point.
    /// </summary>
    private TimeSpan _basis;
    /// <summary>
    /// Window clock value at the last anchor point; elapsed clock units since then are scaled by
    /// _tempo.
    /// </summary>
    private long _start;
    /// <summary>
    /// Set by Oeffne and consumed by the next Pruefe call.
    /// </summary>
    private bool _oeffnet;
    private double _tempo = 1d;

    /// <summary>Erlaubt das Registrieren statischer Medienlängen für Tests.</summary>
    public Dictionary<Uri, TimeSpan> Medien { get; } = [];

    internal HeadlessMedienAnsicht(HeadlessFenster fenster)
        : base(fenster, Systemansichtsart.Medien)
    {
        _fenster = fenster;
    }

    /// <inheritdoc />
    public Uri? Quelle { get; private set; }

    /// <inheritdoc />
    public bool Spielt { get; private set; }

    /// <inheritdoc />
    public TimeSpan? Dauer { get; private set; }

    /// <inheritdoc />
    public double Lautstaerke { get; set; }

    /// <inheritdoc />
    public bool Stumm { get; set; }

    /// <inheritdoc />
    public bool Schleife { get; set; }

    /// <inheritdoc />
    public Medienfuellung Fuellung { get; set; }

    /// <inheritdoc />
    public double Tempo
    {
        get => _tempo;
        set
        {
            // Rebases so the time already played counts at the old rate: at basis 0, after 1000
            // units at tempo 1, setting 2 gives basis 1 s, and 500 more units then add another 1
            // s.
            _basis = Position;
            _start = _fenster.Zeit;
            _tempo = value;
        }
    }

    /// <inheritdoc />
    public TimeSpan Position
    {
        get
        {
            if (!Spielt) return _basis;

            // Clock units are read as milliseconds: basis 2 s plus 500 units at tempo 2 gives 3 s.
            // Without looping the value is capped at Dauer; with looping it can exceed Dauer until
            // Pruefe wraps it.
            TimeSpan laufzeit = _basis + TimeSpan.FromMilliseconds((_fenster.Zeit - _start) * _tempo);
            return Dauer is TimeSpan dauer && laufzeit > dauer && !Schleife
                ? dauer
                : laufzeit;
        }
        set
        {
            // Setting the position re-anchors it at the current clock value.
            _basis = value;
            _start = _fenster.Zeit;
        }
    }

    /// <inheritdoc />
    public event Action? Geoeffnet;

    /// <inheritdoc />
    public event Action? Ende;

    /// <inheritdoc />
    public event Action<string>? Fehler;

    /// <inheritdoc />
    public void Oeffne(Uri quelle)
    {
        // Duration stays unknown until Pruefe finds the source in Medien.
        Quelle = quelle ?? throw new ArgumentNullException(nameof(quelle));
        _basis = TimeSpan.Zero;
        Spielt = false;
        Dauer = null;
        _oeffnet = true;
    }

    /// <inheritdoc />
    public void Spiele()
    {
        // A repeated call does not reset the anchor, so playback keeps running from where it is.
        if (Spielt) return;

        // Playback resumes from _basis, which is zero after Oeffne or Stoppe.
        _start = _fenster.Zeit;
        Spielt = true;
    }

    /// <inheritdoc />
    public void Pausiere()
    {
        // Freezes the current, capped position before stopping.
        _basis = Position;
        Spielt = false;
    }

    /// <inheritdoc />
    public void Stoppe()
    {
        // Unlike Pausiere, this rewinds to zero.
        Spielt = false;
        _basis = TimeSpan.Zero;
    }

    /// <summary>Verarbeitet Öffnen und einen möglichen Endwechsel genau einmal.</summary>
    public void Pruefe()
    {
        // The first call after Oeffne only resolves the open and returns without checking for the
        // end.
        if (_oeffnet)
        {
            _oeffnet = false;
            if (Quelle is Uri quelle && Medien.TryGetValue(quelle, out TimeSpan dauer))
            {
                Dauer = dauer;
                Geoeffnet?.Invoke();
            }
            else
            {
                // Dauer stays null, so later calls skip the end check.
                Fehler?.Invoke("Das Medium wurde nicht gefunden.");
            }

            return;
        }

        // The non-positive duration check also prevents a modulo by zero below.
        if (!Spielt || Dauer is not TimeSpan gesamt || gesamt <= TimeSpan.Zero) return;

        // Uncapped position, so the overrun past the end can be measured.
        TimeSpan laufzeit = _basis + TimeSpan.FromMilliseconds((_fenster.Zeit - _start) * _tempo);
        if (laufzeit < gesamt) return;

        if (Schleife)
        {
            // Wraps the overrun: with a duration of 10 s, a position of 23 s becomes 3 s.
            _basis = TimeSpan.FromTicks(laufzeit.Ticks % gesamt.Ticks);
            _start = _fenster.Zeit;
        }
        else
        {
            // Stops exactly at the end; because Spielt is now false, Ende is raised only once.
            Spielt = false;
            _basis = gesamt;
            Ende?.Invoke();
        }
    }
}
