using Wellavik.Global.Fonts;
using Wellavik.UI.Media;

namespace Wellavik.UI.Text;

/// <summary>Eine gesetzte Zeile: Glyphen und ihre Grundlinienpunkte.</summary>
public sealed record Textzeile(int[] Glyphen, Point[] Ursprung);

/// <summary>Setzt Text mit einer Schrift: Zeichen über die Zeichentabelle zu Glyphen, Schritt für Schritt über die Vorschübe.</summary>
public static class Textsatz {
    /// <summary>Setzt <paramref name="text"/> in <paramref name="groesse"/> Einheiten je Geviert ab dem Grundlinienpunkt.</summary>
    public static Textzeile Setze(TrueTypeFont schrift, double groesse, string text, Point grundlinie) {
        ArgumentNullException.ThrowIfNull(schrift);
        ArgumentNullException.ThrowIfNull(text);
        var glyphen = new List<int>();
        var ursprung = new List<Point>();
        double x = grundlinie.X, mass = groesse / schrift.UnitsPerEm;
        foreach (var zeichen in text.EnumerateRunes()) {
            int g = schrift.GetGlyphId(zeichen.Value);
            glyphen.Add(g);
            ursprung.Add(new(x, grundlinie.Y));
            x += schrift.GetAdvanceWidth(g) * mass;
        }
        return new([.. glyphen], [.. ursprung]);
    }

    /// <summary>Zeichnet eine Zeile, deren Oberkante bei <paramref name="oben"/> liegt.</summary>
    public static Textzeile Zeichne(DrawingContext ctx, TrueTypeFont schrift, double groesse, string text, Point oben, Brush pinsel) {
        ArgumentNullException.ThrowIfNull(ctx);
        var zeile = Setze(schrift, groesse, text, oben with { Y = oben.Y + schrift.Ascender * groesse / schrift.UnitsPerEm });
        ctx.DrawGlyphs(schrift, groesse, zeile.Glyphen, zeile.Ursprung, pinsel);
        return zeile;
    }
}
