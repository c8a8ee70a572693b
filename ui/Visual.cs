using Wellavik.UI.Media;

namespace Wellavik.UI;

/// <summary>Ob ein Element gezeigt wird; verborgene Teilbäume werden nicht gezeichnet, nicht getroffen und nicht vorgelesen.</summary>
public enum Visibility : byte { Sichtbar, Verborgen }

/// <summary>Ein Knoten des Zeichenbaums: Eltern, Kinder, Sichtbarkeit und das Zeichnen.</summary>
public abstract class Visual {
    private readonly List<Visual> _kinder = [];
    private Visibility _visibility;

    public Visual? VisualParent { get; private set; }

    public int VisualChildrenCount => _kinder.Count;

    /// <summary>Das Kind an der Stelle; außerhalb der Kinder <see langword="false"/>.</summary>
    public bool TryGetVisualChild(int index, ref Visual? kind) {
        if ((uint)index >= (uint)_kinder.Count) return false;
        kind = _kinder[index];
        return true;
    }

    public Visibility Visibility {
        get => _visibility;
        set {
            if (_visibility == value) return;
            // The area is marked while the element still shows, then again after the change.
            BeiAenderung(true);
            _visibility = value;
            BeiAenderung(true);
        }
    }

    /// <summary>Die Kinder in Zeichenreihenfolge.</summary>
    protected IReadOnlyList<Visual> Kinder => _kinder;

    /// <summary>Hängt ein Kind an; ein Kind eines anderen Elternteils wird dort erst gelöst.</summary>
    protected void HaengeAn(Visual kind) {
        ArgumentNullException.ThrowIfNull(kind);
        if (kind.VisualParent == this) return;
        kind.VisualParent?.Loese(kind);
        _kinder.Add(kind);
        kind.VisualParent = this;
        BeiAenderung(false);
        kind.BeiAenderung(true);
    }

    /// <summary>Löst ein Kind; <see langword="false"/>, wenn es keins von diesem ist.</summary>
    protected bool Loese(Visual kind) {
        if (kind.VisualParent != this) return false;
        kind.BeiAenderung(true);
        _kinder.Remove(kind);
        kind.VisualParent = null;
        BeiAenderung(false);
        return true;
    }

    /// <summary>Meldet eine Änderung, die Layout und Bild betrifft; <paramref name="flaeche"/>: die eigene Fläche ist neu zu zeichnen.</summary>
    private protected virtual void BeiAenderung(bool flaeche) { }

    /// <summary>Zeichnet sich selbst und dann die sichtbaren Kinder, jedes unter seinem Versatz.</summary>
    public void Zeichne(DrawingContext ctx) {
        ArgumentNullException.ThrowIfNull(ctx);
        if (Visibility != Visibility.Sichtbar) return;
        OnRender(ctx);
        foreach (var kind in _kinder) {
            if (kind.Visibility != Visibility.Sichtbar) continue;
            var versatz = kind.Versatz;
            bool schieben = versatz != default;
            if (schieben) ctx.PushTransform(Matrix.Verschiebung(versatz.X, versatz.Y));
            kind.Zeichne(ctx);
            if (schieben) ctx.Pop();
        }
    }

    /// <summary>Die Lage im Elternteil.</summary>
    private protected virtual Point Versatz => default;

    /// <summary>Zeichnet den eigenen Inhalt in lokalen Koordinaten.</summary>
    protected virtual void OnRender(DrawingContext ctx) { }

    /// <summary>Die achsenparallele Hülle eines abgebildeten Rechtecks.</summary>
    public static Rect Transformiere(Rect r, Matrix m) {
        Point a = m.Transform(new(r.Left, r.Top)), b = m.Transform(new(r.Right, r.Top));
        Point c = m.Transform(new(r.Left, r.Bottom)), d = m.Transform(new(r.Right, r.Bottom));
        double x = Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)), y = Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y));
        return new(x, y, Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X)) - x, Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)) - y);
    }
}
