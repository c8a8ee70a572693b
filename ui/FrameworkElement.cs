using Wellavik.UI.Themes;

namespace Wellavik.UI;

/// <summary>Ein Element mit Thema.</summary>
public class FrameworkElement : UIElement {
    private Theme? _theme;

    /// <summary>Das eigene Thema; ein neues läßt den Teilbaum neu messen und zeichnen.</summary>
    public Theme? Theme {
        get => _theme;
        set {
            if (ReferenceEquals(_theme, value)) return;
            _theme = value;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>Das eigene Thema, sonst das des nächsten Vorfahren, sonst das vorgegebene.</summary>
    public Theme WirksamesTheme {
        get {
            for (Visual? v = this; v is not null; v = v.VisualParent)
                if (v is FrameworkElement { _theme: { } t }) return t;
            return Theme.Vorgabe;
        }
    }
}

/// <summary>Ordnet einen Baum in einer Größe an.</summary>
public static class LayoutManager {
    /// <summary>Mißt und ordnet den Baum in <paramref name="groesse"/>.</summary>
    public static void Aktualisiere(UIElement wurzel, Media.Size groesse) {
        ArgumentNullException.ThrowIfNull(wurzel);
        wurzel.Measure(groesse);
        wurzel.Arrange(new(0, 0, groesse.Width, groesse.Height));
    }
}
