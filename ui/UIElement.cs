using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;

namespace Wellavik.UI;

/// <summary>
/// Ein Element mit Layout, Eingabe und Automationsdaten. Es misst sich, nimmt seinen Platz an und meldet jede
/// Ungültigkeit bis zur <see cref="Fensterwurzel"/>.
/// </summary>
public class UIElement : Visual {
    private readonly int _faden = Environment.CurrentManagedThreadId;
    private Thickness _margin;
    private double _width = double.NaN, _height = double.NaN;
    private double? _skalierung;
    private bool _isEnabled = true;
    private TexteingabeZustand _texteingabe;
    private Size _verfuegbar;
    private Rect _rahmen;

    public UIElement() => Automation = new Automationsdaten(this);

    /// <summary>Die vom Anordnen gesetzte Lage im Elternteil.</summary>
    public Rect Bounds { get; private set; }

    public Size DesiredSize { get; private set; }

    public bool IsMeasureValid { get; private set; }

    public bool IsArrangeValid { get; private set; }

    /// <summary>Die Automationsdaten, die der Vorgabe-Peer liest.</summary>
    public Automationsdaten Automation { get; }

    /// <summary>Der Peer, sobald er angelegt ist (<see cref="UIElementAutomationPeer.CreatePeerForElement"/>).</summary>
    public AutomationPeer? Peer { get; internal set; }

    public Thickness Margin {
        get => _margin;
        set { if (_margin != value) { _margin = value; InvalidateMeasure(); } }
    }

    /// <summary>Die eigene Breite; <see cref="double.NaN"/> nimmt den angebotenen Platz.</summary>
    public double Width {
        get => _width;
        set { if (!_width.Equals(value)) { _width = value; InvalidateMeasure(); } }
    }

    /// <summary>Die eigene Höhe; <see cref="double.NaN"/> nimmt den angebotenen Platz.</summary>
    public double Height {
        get => _height;
        set { if (!_height.Equals(value)) { _height = value; InvalidateMeasure(); } }
    }

    /// <summary>Gerätepixel je Layouteinheit; ohne eigenen Wert die des Elternteils.</summary>
    public double Skalierung {
        get => _skalierung ?? (VisualParent as UIElement)?.Skalierung ?? 1;
        set {
            if (_skalierung == value) return;
            _skalierung = value;
            InvalidateMeasure();
        }
    }

    public bool IsEnabled {
        get => _isEnabled;
        set { if (_isEnabled != value) { _isEnabled = value; InvalidateVisual(); } }
    }

    /// <summary>Ob das Element samt allen Vorfahren bedienbar ist.</summary>
    public bool IstBedienbar => _isEnabled && (VisualParent as UIElement)?.IstBedienbar != false;

    /// <summary>Ob ein Druck das Element fokussiert.</summary>
    public bool Fokussierbar { get; set; }

    /// <summary>Der Zeigerumriß über dem Element; ohne eigenen gilt der des Elternteils.</summary>
    public Cursor? Cursor { get; set; }

    /// <summary>Die Texteingabe, die das Element verlangt, solange es den Fokus hat.</summary>
    public TexteingabeZustand Texteingabe {
        get => _texteingabe;
        set {
            if (_texteingabe == value) return;
            _texteingabe = value;
            EingabeVerwaltung.Von(this)?.PruefeTexteingabe(this);
        }
    }

    /// <summary>Die Abbildung von lokalen in Wurzelkoordinaten.</summary>
    public Matrix LokalZuWurzel {
        get {
            var m = Matrix.Identity;
            for (Visual? v = this; v is not null; v = v.VisualParent)
                if (v is UIElement e) m *= Matrix.Verschiebung(e.Bounds.X, e.Bounds.Y);
            return m;
        }
    }

    /// <summary>Die Fensterwurzel, in der das Element hängt.</summary>
    public Fensterwurzel? Wurzel {
        get {
            Visual v = this;
            while (v.VisualParent is { } p) v = p;
            return v as Fensterwurzel;
        }
    }

    /// <summary>Wirft außerhalb des Fadens, der das Element angelegt hat.</summary>
    public void PruefeZugriff() {
        if (Environment.CurrentManagedThreadId != _faden)
            throw new InvalidOperationException("Das Element gehört einem anderen Faden.");
    }

    public void FuegeHinzu(UIElement kind) => HaengeAn(kind);

    public bool Entferne(UIElement kind) => Loese(kind);

    /// <summary>Mißt das Element im angebotenen Platz.</summary>
    public void Measure(Size verfuegbar) {
        if (IsMeasureValid && _verfuegbar == verfuegbar) return;
        _verfuegbar = verfuegbar;
        // Set before the override, so an invalidation during measuring leaves the element invalid.
        IsMeasureValid = true;
        IsArrangeValid = false;
        var innen = new Size(Rest(verfuegbar.Width, _margin.Left + _margin.Right), Rest(verfuegbar.Height, _margin.Top + _margin.Bottom));
        if (!double.IsNaN(_width)) innen = innen with { Width = _width };
        if (!double.IsNaN(_height)) innen = innen with { Height = _height };
        var g = MeasureOverride(innen);
        if (!double.IsNaN(_width)) g = g with { Width = _width };
        if (!double.IsNaN(_height)) g = g with { Height = _height };
        DesiredSize = new(g.Width + _margin.Left + _margin.Right, g.Height + _margin.Top + _margin.Bottom);
    }

    /// <summary>Gibt dem Element seine Lage im Elternteil.</summary>
    public void Arrange(Rect rahmen) {
        if (!IsMeasureValid) Measure(new(rahmen.Width, rahmen.Height));
        if (IsArrangeValid && _rahmen == rahmen) return;
        _rahmen = rahmen;
        IsArrangeValid = true;
        var r = new Rect(rahmen.X + _margin.Left, rahmen.Y + _margin.Top,
            double.IsNaN(_width) ? Rest(rahmen.Width, _margin.Left + _margin.Right) : _width,
            double.IsNaN(_height) ? Rest(rahmen.Height, _margin.Top + _margin.Bottom) : _height);
        r = Runde(r, Skalierung);
        if (r != Bounds) {
            // Both the old and the new place are redrawn.
            MarkiereSchmutz();
            Bounds = r;
            MarkiereSchmutz();
            Beobachte();
        }
        ArrangeOverride(new(r.Width, r.Height));
    }

    /// <summary>Mißt die Kinder; das Element wünscht sich das größte Kindmaß.</summary>
    protected virtual Size MeasureOverride(Size verfuegbar) {
        double b = 0, h = 0;
        foreach (var kind in Kinder)
            if (kind is UIElement e) {
                e.Measure(verfuegbar);
                b = Math.Max(b, e.DesiredSize.Width);
                h = Math.Max(h, e.DesiredSize.Height);
            }
        return new(b, h);
    }

    /// <summary>Jedes Kind bekommt die ganze eigene Fläche.</summary>
    protected virtual void ArrangeOverride(Size groesse) {
        foreach (var kind in Kinder)
            if (kind is UIElement e) e.Arrange(new(0, 0, groesse.Width, groesse.Height));
    }

    public void InvalidateMeasure() {
        for (var e = this; e is not null; e = e.VisualParent as UIElement) {
            e.IsMeasureValid = false;
            e.IsArrangeValid = false;
        }
        Wurzel?.FordereBildAn();
        Beobachte();
    }

    public void InvalidateArrange() {
        for (var e = this; e is not null; e = e.VisualParent as UIElement) e.IsArrangeValid = false;
        Wurzel?.FordereBildAn();
        Beobachte();
    }

    /// <summary>Merkt die eigene Fläche zum Neuzeichnen vor.</summary>
    public void InvalidateVisual() {
        MarkiereSchmutz();
        Beobachte();
    }

    /// <summary>Die Eingabe, die bei diesem Element ankommt; <paramref name="lokal"/> ist der Zeigerpunkt in lokalen Koordinaten. <see langword="true"/> behandelt sie.</summary>
    protected internal virtual bool BeiEingabe(in EingabeEreignis e, Point lokal) => false;

    /// <summary>Legt den Peer an; ein Element mit eigenen Mustern gibt hier seinen eigenen.</summary>
    protected internal virtual AutomationPeer OnCreateAutomationPeer() => new UIElementAutomationPeer(this);

    /// <summary>Läßt einen Bildschirmleser den Text vorlesen.</summary>
    public void Melde(string text, AutomationLiveSetting dringlichkeit) {
        ArgumentNullException.ThrowIfNull(text);
        if (AutomationBeobachtung.Aktiv) Wurzel?.Beobachter?.Meldung(this, text, dringlichkeit);
    }

    /// <summary>Sagt dem Beobachter der Wurzel, daß sich das Element geändert hat.</summary>
    internal void Beobachte() {
        if (AutomationBeobachtung.Aktiv) Wurzel?.Beobachter?.Geaendert(this);
    }

    /// <summary>Ob der Punkt das Element selbst trifft; durchlässige Ebenen lassen ihn zu ihren Kindern durch.</summary>
    internal virtual bool Trifft(Point lokal) => lokal.X >= 0 && lokal.Y >= 0 && lokal.X < Bounds.Width && lokal.Y < Bounds.Height;

    private protected override Point Versatz => new(Bounds.X, Bounds.Y);

    private protected override void BeiAenderung(bool flaeche) {
        if (flaeche) MarkiereSchmutz();
        InvalidateMeasure();
    }

    private void MarkiereSchmutz() {
        if (Bounds.IsEmpty || Wurzel is not { } w) return;
        w.Schmutz(Transformiere(new(0, 0, Bounds.Width, Bounds.Height), LokalZuWurzel));
    }

    private static double Rest(double wert, double ab) => double.IsFinite(wert) ? Math.Max(0, wert - ab) : wert;

    /// <summary>Rundet die Kanten auf ganze Gerätepixel.</summary>
    private static Rect Runde(Rect r, double s) {
        double x = Math.Round(r.X * s) / s, y = Math.Round(r.Y * s) / s;
        return new(x, y, Math.Round(r.Right * s) / s - x, Math.Round(r.Bottom * s) / s - y);
    }
}
