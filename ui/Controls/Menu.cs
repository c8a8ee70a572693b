using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Menüleiste: ihre Kinder sind <see cref="MenuItem"/>s und <see cref="Separator"/>en, nebeneinander.
/// Sitzt sie in der Menüleiste des Systems, nimmt sie im Fenster keinen Platz.
/// </summary>
public class Menu : UIElement {
    private bool _imSystemGewuenscht, _imSystem;

    /// <summary>Der Wunsch, in der Menüleiste des Systems zu sitzen, wenn es eine hat.</summary>
    public bool ImSystemGewuenscht {
        get => _imSystemGewuenscht;
        set {
            if (_imSystemGewuenscht == value) return;
            _imSystemGewuenscht = value;
            // The window looks for its system menu only after an invalid measure, so the wish has to cause one.
            InvalidateMeasure();
        }
    }

    /// <summary>Ob das Menü gerade in der Menüleiste des Systems sitzt.</summary>
    public bool ImSystem => _imSystem;

    /// <summary>Setzt das Menü in die Menüleiste des Systems oder nimmt es heraus; der Host ruft das.</summary>
    public void SetzeImSystem(bool imSystem) {
        if (_imSystem == imSystem) return;
        _imSystem = imSystem;
        InvalidateMeasure();
    }

    /// <summary>Das erste Menü unter <paramref name="wurzel"/> (Tiefensuche), das in die Systemleiste will.</summary>
    public static Menu? Systemmenue(Fensterwurzel wurzel) {
        ArgumentNullException.ThrowIfNull(wurzel);
        return Suche(wurzel);
    }

    private static Menu? Suche(Visual v) {
        if (v is Menu { ImSystemGewuenscht: true } m) return m;
        Visual? kind = null;
        for (int i = 0; v.TryGetVisualChild(i, ref kind); i++)
            if (Suche(kind!) is { } gefunden) return gefunden;
        return null;
    }

    /// <summary>Die Einträge nebeneinander, so hoch wie der höchste; in der Systemleiste 0 × 0.</summary>
    protected override Size MeasureOverride(Size verfuegbar) {
        if (_imSystem) return default;
        double b = 0, h = 0;
        foreach (var kind in Kinder)
            if (kind is UIElement e) {
                e.Measure(new(double.PositiveInfinity, verfuegbar.Height));
                b += e.DesiredSize.Width;
                h = Math.Max(h, e.DesiredSize.Height);
            }
        return new(b, h);
    }

    protected override void ArrangeOverride(Size groesse) {
        double x = 0;
        foreach (var kind in Kinder)
            if (kind is UIElement e) {
                // In the system bar the items get no area, so nothing of them is hit or drawn over the window.
                double b = _imSystem ? 0 : e.DesiredSize.Width;
                e.Arrange(new(x, 0, b, _imSystem ? 0 : groesse.Height));
                x += b;
            }
    }

    internal override bool Trifft(Point lokal) => !_imSystem && base.Trifft(lokal);
}

/// <summary>Ein Eintrag eines Menüs; seine Kinder sind die Einträge seines Untermenüs.</summary>
public class MenuItem : UIElement {
    private string _header = "";

    /// <summary>Der Text des Eintrags.</summary>
    public string Header {
        get => _header;
        set {
            value ??= "";
            if (_header == value) return;
            _header = value;
            InvalidateMeasure();
        }
    }

    public event EventHandler? Click;

    /// <summary>Löst <see cref="Click"/> aus, wenn der Eintrag bedienbar ist.</summary>
    public void MeldeKlick() {
        if (IstBedienbar) Click?.Invoke(this, EventArgs.Empty);
    }

    // The sub-items belong to the drop-down, which is laid out elsewhere, not to the item's own area.
    protected override Size MeasureOverride(Size verfuegbar) => default;

    protected override void ArrangeOverride(Size groesse) {
        foreach (var kind in Kinder)
            if (kind is UIElement e) e.Arrange(default);
    }
}

/// <summary>Ein Trennstrich zwischen Einträgen eines Menüs.</summary>
public class Separator : UIElement;
