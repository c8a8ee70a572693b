using Wellavik.UI.Animation;
using Wellavik.UI.Controls;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Hosts;

/// <summary>
/// Die Themefolge eines Wurzelelements: setzt das Design aus der vom Host gemeldeten Darstellung des
/// Systems und den eigenen Hinweisen zusammen und folgt Änderungen des Systems sofort. Ein Hinweis geht
/// der Meldung des Systems vor. Das Thema wird ans Wurzelelement gesetzt und gilt für alles darunter.
/// </summary>
public sealed class Themefolge : IDisposable
{
    private readonly IWellavikHost _host;
    private readonly FrameworkElement _wurzel;
    /// <summary>
    /// The platform's design language is detected once per instance and is used whenever no Sprache
    /// hint is set.
    /// </summary>
    private readonly Designsprache _erkannt = ThemeAuswahl.Erkenne();
    private SystemDarstellung _system;
    private Designsprache? _sprache;
    private bool? _dunkel;
    private bool? _kontrast;
    private bool? _bewegung;
    private Color? _akzent;
    private string? _schrift;
    private bool _geloest;
    private readonly EventHandler? _beiGeschlossen;

    private Themefolge(IWellavikHost host, FrameworkElement wurzel)
    {
        _host = host;
        _wurzel = wurzel;
        // Reads the system appearance before subscribing, so Verbinde can apply a full theme
        // straight away.
        _system = host.LeseSystemDarstellung();
        host.SystemDarstellungGeaendert += SystemGeaendert;
        if (wurzel is Window fenster)
        {
            // Schließt das Fenster, löst sich die Folge selbst vom Host, sonst hielte der Host
            // das Abonnement fest.
            _beiGeschlossen = (_, _) => Dispose();
            fenster.Closed += _beiGeschlossen;
        }
    }

    /// <summary>Verbindet die Folge mit einem Wurzelelement und setzt das Thema sofort.</summary>
    public static Themefolge Verbinde(IWellavikHost host, FrameworkElement wurzel)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(wurzel);
        // Checks thread access before subscribing, so a call from the wrong thread leaves no
        // subscription on the host.
        wurzel.PruefeZugriff();
        var folge = new Themefolge(host, wurzel);
        folge.Wende();
        return folge;
    }

    /// <summary>Die Designsprache; ohne Hinweis gilt die für die Plattform erkannte.</summary>
    public Designsprache? Sprache
    {
        get => _sprache;
        set => Setze(ref _sprache, value);
    }

    /// <summary>Der Hinweis für die Helligkeit; <c>null</c> übernimmt, was der Host meldet.</summary>
    public bool? Dunkel
    {
        get => _dunkel;
        set => Setze(ref _dunkel, value);
    }

    /// <summary>Der Hinweis für den Akzent; <c>null</c> übernimmt, was der Host meldet.</summary>
    public Color? Akzent
    {
        get => _akzent;
        set => Setze(ref _akzent, value);
    }

    /// <summary>Der Hinweis für den hohen Kontrast; <c>null</c> übernimmt die Meldung des Hosts.</summary>
    public bool? Kontrast
    {
        get => _kontrast;
        set => Setze(ref _kontrast, value);
    }

    /// <summary>
    /// Der Hinweis für reduzierte Bewegung; <c>null</c> übernimmt die Meldung des Hosts. Er setzt
    /// <see cref="Bewegung.ReduziertProperty"/> am Wurzelelement.
    /// </summary>
    public bool? BewegungReduziert
    {
        get => _bewegung;
        set => Setze(ref _bewegung, value);
    }

    /// <summary>Die gewünschte Schrift; <c>null</c> übernimmt die bevorzugte Schrift des Systems.</summary>
    public string? Schrift
    {
        get => _schrift;
        set => Setze(ref _schrift, value);
    }

    /// <summary>Die Designsprache, die aus Hinweis oder Plattform gewählt wird.</summary>
    public Designsprache WirksameSprache => _sprache ?? _erkannt;

    /// <summary>Das Thema des Wurzelelements, wie es gerade wirkt.</summary>
    public Theme Theme => _wurzel.WirksamesTheme;

    /// <summary>Gibt die Folge frei; das Thema am Wurzelelement bleibt, wie es steht.</summary>
    public void Dispose()
    {
        // Can run twice, from Closed and from an explicit call; the flag makes the second run do
        // nothing.
        if (_geloest) return;
        _geloest = true;
        _host.SystemDarstellungGeaendert -= SystemGeaendert;
        if (_beiGeschlossen is not null) ((Window)_wurzel).Closed -= _beiGeschlossen;
    }

    private void Setze<T>(ref T feld, T wert)
    {
        _wurzel.PruefeZugriff();
        // Setting an unchanged hint does not rebuild the theme.
        if (EqualityComparer<T>.Default.Equals(feld, wert)) return;
        feld = wert;
        Wende();
    }

    private void SystemGeaendert(SystemDarstellung neu)
    {
        _system = neu;
        Wende();
    }

    private void Wende()
    {
        // After Dispose, a system report that is still queued no longer changes the root element.
        if (_geloest) return;
        // The high-contrast colours are passed on only when contrast is wanted and the system
        // itself reports high contrast; a forced hint on a normal system gets none.
        var kontrast = _kontrast ?? _system.HoherKontrast;
        var theme = ThemeAuswahl.Erzeuge(WirksameSprache, _dunkel ?? _system.Dunkel,
            _akzent ?? _system.Akzent, _schrift ?? _system.Systemschrift, kontrast,
            kontrast && _system.HoherKontrast ? _system.Kontrastfarben : null);
        // Only writes on a new instance, so an identical theme does not trigger a fresh theme pass
        // in the tree below.
        if (!ReferenceEquals(_wurzel.Theme, theme)) _wurzel.Theme = theme;
        var bewegung = _bewegung ?? _system.BewegungReduziert;
        if (Bewegung.GetReduziert(_wurzel) != bewegung) Bewegung.SetReduziert(_wurzel, bewegung);
    }
}
