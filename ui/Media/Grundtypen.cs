namespace Wellavik.UI.Media;

/// <summary>Eine Farbe aus Deckkraft und den drei Grundfarben, je 0 bis 255.</summary>
public readonly record struct Color(byte A, byte R, byte G, byte B) {
    /// <summary>Eine deckende Farbe.</summary>
    public static Color FromRgb(byte r, byte g, byte b) => new(255, r, g, b);

    /// <summary>Eine Farbe mit eigener Deckkraft.</summary>
    public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
}

/// <summary>Ein Punkt in geräteunabhängigen Einheiten.</summary>
public readonly record struct Point(double X, double Y);

/// <summary>Eine Größe in geräteunabhängigen Einheiten.</summary>
public readonly record struct Size(double Width, double Height);

/// <summary>Ein achsenparalleles Rechteck.</summary>
public readonly record struct Rect(double X, double Y, double Width, double Height) {
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;

    /// <summary>Ob das Rechteck keine Fläche hat.</summary>
    public bool IsEmpty => !(Width > 0 && Height > 0);

    public bool Contains(Point p) => p.X >= X && p.Y >= Y && p.X < Right && p.Y < Bottom;

    /// <summary>Das kleinste Rechteck, das beide enthält; ein leeres zählt nicht.</summary>
    public Rect Union(Rect r) {
        if (r.IsEmpty) return this;
        if (IsEmpty) return r;
        double x = Math.Min(X, r.X), y = Math.Min(Y, r.Y);
        return new(x, y, Math.Max(Right, r.Right) - x, Math.Max(Bottom, r.Bottom) - y);
    }

    /// <summary>Die gemeinsame Fläche; ohne Überschneidung leer.</summary>
    public Rect Intersect(Rect r) {
        double x = Math.Max(X, r.X), y = Math.Max(Y, r.Y);
        double b = Math.Min(Right, r.Right) - x, h = Math.Min(Bottom, r.Bottom) - y;
        return b > 0 && h > 0 ? new(x, y, b, h) : default;
    }
}

/// <summary>Die vier Randmaße eines Elements oder eines Sichtraums.</summary>
public readonly record struct Thickness(double Left, double Top, double Right, double Bottom) {
    public Thickness(double alle) : this(alle, alle, alle, alle) { }
}

/// <summary>Eine affine Abbildung der Ebene: x' = x·M11 + y·M21 + OffsetX, y' = x·M12 + y·M22 + OffsetY.</summary>
public readonly record struct Matrix(double M11, double M12, double M21, double M22, double OffsetX, double OffsetY) {
    public static Matrix Identity { get; } = new(1, 0, 0, 1, 0, 0);

    public static Matrix Verschiebung(double x, double y) => new(1, 0, 0, 1, x, y);

    public static Matrix Skalierung(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);

    /// <summary>Erst <paramref name="a"/>, dann <paramref name="b"/>.</summary>
    public static Matrix operator *(Matrix a, Matrix b) => new(
        a.M11 * b.M11 + a.M12 * b.M21, a.M11 * b.M12 + a.M12 * b.M22,
        a.M21 * b.M11 + a.M22 * b.M21, a.M21 * b.M12 + a.M22 * b.M22,
        a.OffsetX * b.M11 + a.OffsetY * b.M21 + b.OffsetX, a.OffsetX * b.M12 + a.OffsetY * b.M22 + b.OffsetY);

    public Point Transform(Point p) => new(p.X * M11 + p.Y * M21 + OffsetX, p.X * M12 + p.Y * M22 + OffsetY);

    /// <summary>Die Umkehrung; eine nicht umkehrbare Abbildung gibt <see langword="null"/>.</summary>
    public Matrix? Umgekehrt() {
        double d = M11 * M22 - M12 * M21;
        if (d == 0 || !double.IsFinite(d)) return null;
        return new(M22 / d, -M12 / d, -M21 / d, M11 / d,
            (M21 * OffsetY - M22 * OffsetX) / d, (M12 * OffsetX - M11 * OffsetY) / d);
    }
}
