using Wellavik.UI.Automation;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;

namespace Wellavik.UI;

/// <summary>
/// Die Wurzel eines Fensters: hält den Inhalt innerhalb der sicheren Einzüge und darüber die Überlagerung,
/// sammelt die neu zu zeichnenden Bereiche und fordert Bilder an.
/// </summary>
public sealed class Fensterwurzel : UIElement {
    private Thickness _sicher;
    private double _hebung;

    public Fensterwurzel(UIElement inhalt) {
        ArgumentNullException.ThrowIfNull(inhalt);
        Inhalt = inhalt;
        FuegeHinzu(inhalt);
        Overlay = new Ebene();
        FuegeHinzu(Overlay);
    }

    /// <summary>Der Inhalt; nach <see cref="LoeseInhalt"/> <see langword="null"/>.</summary>
    public UIElement? Inhalt { get; private set; }

    /// <summary>Die Ebene über dem Inhalt; ihre Kinder sind <see cref="OverlayEintrag"/>e.</summary>
    public UIElement Overlay { get; }

    /// <summary>Der Beobachter der Automation, solange einer zusieht.</summary>
    public IAutomationsBeobachter? Beobachter { get; set; }

    /// <summary>Die Eingabeverwaltung dieses Fensters.</summary>
    internal EingabeVerwaltung? Eingabe { get; set; }

    /// <summary>Tritt bei jeder Ungültigkeit im Baum ein.</summary>
    public event Action? BildAngefordert;

    /// <summary>Die Vereinigung der seit dem letzten Bild ungültig gewordenen Bereiche.</summary>
    public Rect SchmutzBereich { get; private set; }

    /// <summary>Der Einzug der Bildschirmtastatur.</summary>
    public Thickness Tastatur { get; private set; }

    /// <summary>Übernimmt die sicheren Einzüge und den der Tastatur.</summary>
    public void SetzeEinzuege(Thickness sicher, Thickness tastatur) {
        if (_sicher == sicher && Tastatur == tastatur) return;
        _sicher = sicher;
        Tastatur = tastatur;
        InvalidateMeasure();
        // A lifted content is re-checked, so it drops back once the keyboard is gone; a keyboard that
        // comes after the focus lifts a focused text field as one that came before it does.
        if (_hebung != 0 || (Tastatur != default && Eingabe?.Fokus?.Texteingabe.Aktiv == true)) ZeigeFokus();
    }

    /// <summary>Hebt den Inhalt, bis das fokussierte Element über der Tastatur steht; paßt es, steht er wieder an seinem Platz.</summary>
    public void ZeigeFokus() {
        double neu = 0;
        if (EingabeVerwaltung.Von(this)?.Fokus is { } fokus && Inhalt is { } inhalt && IstUnter(fokus, inhalt)) {
            // Measured from where the content is arranged now, so a second call before the next frame lifts no further.
            double unten = Transformiere(new(0, 0, fokus.Bounds.Width, fokus.Bounds.Height), fokus.LokalZuWurzel).Bottom - inhalt.Bounds.Y + _sicher.Top;
            double sicht = Bounds.Height - Math.Max(_sicher.Bottom, Tastatur.Bottom);
            neu = Math.Max(0, unten - sicht);
        }
        if (neu == _hebung) return;
        _hebung = neu;
        InvalidateArrange();
    }

    /// <summary>Löst den Inhalt; ein <see cref="Window"/> meldet dann, daß es geschlossen ist.</summary>
    public void LoeseInhalt() {
        if (Inhalt is not { } inhalt) return;
        Inhalt = null;
        Entferne(inhalt);
        (inhalt as Window)?.MeldeGeschlossen();
    }

    internal void FordereBildAn() => BildAngefordert?.Invoke();

    internal void Schmutz(Rect bereich) {
        SchmutzBereich = SchmutzBereich.Union(bereich);
        BildAngefordert?.Invoke();
    }

    internal void LeereSchmutz() => SchmutzBereich = default;

    protected override Size MeasureOverride(Size verfuegbar) {
        var innen = new Size(Math.Max(0, verfuegbar.Width - _sicher.Left - _sicher.Right), Math.Max(0, verfuegbar.Height - _sicher.Top - _sicher.Bottom));
        Inhalt?.Measure(innen);
        Overlay.Measure(verfuegbar);
        return verfuegbar;
    }

    protected override void ArrangeOverride(Size groesse) {
        Inhalt?.Arrange(new(_sicher.Left, _sicher.Top - _hebung, Math.Max(0, groesse.Width - _sicher.Left - _sicher.Right), Math.Max(0, groesse.Height - _sicher.Top - _sicher.Bottom)));
        Overlay.Arrange(new(0, 0, groesse.Width, groesse.Height));
    }

    internal override bool Trifft(Point lokal) => false;

    private static bool IstUnter(Visual kind, Visual vorfahr) {
        for (Visual? v = kind; v is not null; v = v.VisualParent)
            if (v == vorfahr) return true;
        return false;
    }

    /// <summary>Die Überlagerungsebene: nur ihre Einträge werden getroffen.</summary>
    private sealed class Ebene : UIElement {
        internal override bool Trifft(Point lokal) => false;
    }
}

/// <summary>Ein Eintrag der Überlagerung (Aufklapper, Hinweis) mit dem Element, dem er gehört.</summary>
public sealed class OverlayEintrag : UIElement {
    public OverlayEintrag(UIElement besitzer, UIElement inhalt) {
        ArgumentNullException.ThrowIfNull(besitzer);
        Besitzer = besitzer;
        FuegeHinzu(inhalt);
    }

    public UIElement Besitzer { get; }

    internal override bool Trifft(Point lokal) => false;
}

/// <summary>Die Anwendung: nimmt Ausnahmen auf, die sonst niemand fängt.</summary>
public static class Anwendung {
    /// <summary>Die Behandler; gibt einer <see langword="true"/> zurück, gilt die Ausnahme als genommen.</summary>
    public static event Func<Exception, bool>? Ausnahme;

    /// <summary>Reicht eine Ausnahme an die Behandler; <see langword="true"/>, wenn einer sie genommen hat.</summary>
    public static bool MeldeAusnahme(Exception ausnahme) {
        ArgumentNullException.ThrowIfNull(ausnahme);
        bool genommen = false;
        // Every handler hears the exception, even after one has taken it.
        foreach (var behandler in Delegate.EnumerateInvocationList(Ausnahme)) genommen |= behandler(ausnahme);
        return genommen;
    }

    /// <summary>Meldet eine Ausnahme, ohne zu werfen; nimmt sie niemand, geht sie auf die Fehlerausgabe.</summary>
    public static void Melde(Exception ausnahme) {
        if (!MeldeAusnahme(ausnahme)) Console.Error.WriteLine(ausnahme);
    }
}
