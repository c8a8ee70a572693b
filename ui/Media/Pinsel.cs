namespace Wellavik.UI.Media;

/// <summary>Womit eine Fläche gefüllt wird.</summary>
public abstract class Brush;

/// <summary>Eine einfarbige Füllung.</summary>
public sealed class SolidColorBrush(Color color) : Brush {
    public Color Color { get; } = color;
}

/// <summary>Ein Farbhalt eines Verlaufs an der Stelle 0 bis 1.</summary>
public readonly record struct GradientStop(Color Color, double Offset);

/// <summary>Ein Verlauf über seine Farbhalte.</summary>
public abstract class GradientBrush(IReadOnlyList<GradientStop> stops) : Brush {
    public IReadOnlyList<GradientStop> Stops { get; } = stops;
}

/// <summary>Ein geradliniger Verlauf zwischen zwei Punkten in Nutzerkoordinaten.</summary>
public sealed class LinearGradientBrush(IReadOnlyList<GradientStop> stops, Point start, Point ende) : GradientBrush(stops) {
    public Point StartPoint { get; } = start;
    public Point EndPoint { get; } = ende;
}

/// <summary>Ein Kreisverlauf: der Einheitskreis, auf die Ellipse um <see cref="Center"/> abgebildet.</summary>
public sealed class RadialGradientBrush(IReadOnlyList<GradientStop> stops, Point mitte, double radiusX, double radiusY) : GradientBrush(stops) {
    public Point Center { get; } = mitte;
    public double RadiusX { get; } = radiusX;
    public double RadiusY { get; } = radiusY;
}

public enum PenLineCap : byte { Flat, Round, Square }

public enum PenLineJoin : byte { Miter, Round, Bevel }

/// <summary>Womit ein Umriss nachgezogen wird; Striche in Vielfachen der Breite.</summary>
public sealed class Pen(Brush brush, double thickness) {
    private readonly double[] _striche = [];

    public Brush Brush { get; } = brush;
    public double Thickness { get; } = thickness;
    public PenLineCap LineCap { get; init; }
    public PenLineJoin LineJoin { get; init; }
    public double MiterLimit { get; init; } = 10;
    public double DashOffset { get; init; }

    public ReadOnlySpan<double> DashArray { get => _striche; init => _striche = value.ToArray(); }
}
