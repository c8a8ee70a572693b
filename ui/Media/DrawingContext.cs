/*
 * Drawing is recorded as a flat list of immutable command records, not painted at once. Each
 * DrawingContext call appends one record. A Push record opens a transform, clip or opacity that a
 * later Hebe record from Pop closes, so the call order sets the nesting. Close takes a snapshot as
 * a DrawingList, which Darstellung hands to the rasterer with the scale matrix.
 */
using Wellavik.Global.Fonts;

namespace Wellavik.UI.Media;

/// <summary>Ein aufgezeichneter Zeichenbefehl.</summary>
public abstract record Zeichenbefehl;

public sealed record ZeichneGeometrie(PathGeometry Geometrie, Brush? Pinsel, Pen? Stift) : Zeichenbefehl;

/// <summary>Ein Bild, in das Rechteck gestreckt.</summary>
public sealed record ZeichneBild(BitmapSource Bild, Rect Ziel) : Zeichenbefehl;

/// <summary>Glyphen einer Schrift in <see cref="Groesse"/> Einheiten je Geviert, jede an ihrem Grundlinienpunkt.</summary>
public sealed record ZeichneGlyphen(TrueTypeFont Schrift, double Groesse, int[] Glyphen, Point[] Ursprung, Brush Pinsel) : Zeichenbefehl;

public sealed record SchiebeTransformation(Matrix Matrix) : Zeichenbefehl;

public sealed record SchiebeAusschnitt(PathGeometry Geometrie) : Zeichenbefehl;

public sealed record SchiebeDeckkraft(double Deckkraft) : Zeichenbefehl;

/// <summary>Hebt das zuletzt geschobene auf.</summary>
public sealed record Hebe : Zeichenbefehl;

/// <summary>Das abgeschlossene Befehlspaket eines <see cref="DrawingContext"/>.</summary>
public sealed class DrawingList(IReadOnlyList<Zeichenbefehl> befehle) {
    public IReadOnlyList<Zeichenbefehl> Befehle { get; } = befehle;
}

/// <summary>Zeichnet auf, was ein Element zeichnet.</summary>
public sealed class DrawingContext {
    private readonly List<Zeichenbefehl> _befehle = [];

    public void DrawGeometry(Brush? pinsel, Pen? stift, PathGeometry geometrie) {
        ArgumentNullException.ThrowIfNull(geometrie);
        // A geometry with neither brush nor pen would paint nothing, so no command is recorded for
        // it.
        if (pinsel is not null || stift is not null) _befehle.Add(new ZeichneGeometrie(geometrie, pinsel, stift));
    }

    /// <summary>
    /// The rectangle goes through the same path as any outline, as a closed Move plus three Lines.
    /// </summary>
    public void DrawRectangle(Brush? pinsel, Pen? stift, Rect r) => DrawGeometry(pinsel, stift, PathGeometry.Rechteck(r));

    public void DrawImage(BitmapSource bild, Rect ziel) => _befehle.Add(new ZeichneBild(bild, ziel));

    public void DrawGlyphs(TrueTypeFont schrift, double groesse, ReadOnlySpan<int> glyphen, ReadOnlySpan<Point> ursprung, Brush pinsel) {
        // Glyph i is placed at origin i, so the counts must match; three glyphs with two origins
        // throw.
        if (glyphen.Length != ursprung.Length) throw new ArgumentException("Jede Glyphe braucht ihren Ursprung.");
        // Both spans are copied into arrays, so later changes to the caller's buffers leave the
        // record as it was.
        _befehle.Add(new ZeichneGlyphen(schrift, groesse, glyphen.ToArray(), ursprung.ToArray(), pinsel));
    }

    public void PushTransform(Matrix m) => _befehle.Add(new SchiebeTransformation(m));

    public void PushClip(PathGeometry g) => _befehle.Add(new SchiebeAusschnitt(g));

    public void PushOpacity(double deckkraft) => _befehle.Add(new SchiebeDeckkraft(deckkraft));

    public void Pop() => _befehle.Add(new Hebe());

    /// <summary>
    /// The spread copies the list, so commands drawn after Close do not reach a list already
    /// returned.
    /// </summary>
    public DrawingList Close() => new([.. _befehle]);
}
