namespace Wellavik.UI.Media;

public enum FillRule : byte { EvenOdd, NonZero }

/// <summary>Ein Schritt eines Umrisses: Move und Line nehmen einen Punkt, Quad zwei, Cubic drei, Close keinen.</summary>
public enum PathVerb : byte { Move, Line, Quad, Cubic, Close }

/// <summary>Ein Umriss aus Schritten und ihren Punkten.</summary>
public sealed class PathGeometry(PathVerb[] verbs, Point[] points, FillRule fillRule = FillRule.NonZero) {
    private readonly PathVerb[] _verbs = verbs;
    private readonly Point[] _points = points;

    public ReadOnlySpan<PathVerb> Verbs => _verbs;
    public ReadOnlySpan<Point> Points => _points;
    public FillRule FillRule { get; } = fillRule;

    /// <summary>Der geschlossene Umriss eines Rechtecks.</summary>
    public static PathGeometry Rechteck(Rect r) => new(
        [PathVerb.Move, PathVerb.Line, PathVerb.Line, PathVerb.Line, PathVerb.Close],
        [new(r.Left, r.Top), new(r.Right, r.Top), new(r.Right, r.Bottom), new(r.Left, r.Bottom)]);
}

/// <summary>Ein Bild aus vormultiplizierten ARGB-Pixeln, Zeile für Zeile.</summary>
public sealed class BitmapSource {
    private readonly uint[] _pixel;

    public BitmapSource(int breite, int hoehe, uint[] pixel) {
        PixelWidth = breite;
        PixelHeight = hoehe;
        _pixel = pixel;
    }

    public int PixelWidth { get; }
    public int PixelHeight { get; }
    public ReadOnlySpan<uint> Pixels => _pixel;
}
