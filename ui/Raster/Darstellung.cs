using Wellavik.UI.Media;
using Wellavik.UI.Rendering;

namespace Wellavik.UI.Raster;

/// <summary>
/// Zeichnet einen Baum in eine Pixelfläche: beim ersten Bild, nach <see cref="GibFrei"/> oder bei neuer Größe alles,
/// sonst nur den Schmutzbereich der <see cref="Fensterwurzel"/>.
/// </summary>
public sealed class Darstellung(UIElement wurzel, Color? hintergrund) {
    private readonly UIElement _wurzel = wurzel;
    private PixelFlaeche? _flaeche;
    private Rasterer? _rasterer;

    /// <summary>Die gezeichnete Fläche.</summary>
    public PixelFlaeche Flaeche => _flaeche ?? throw new InvalidOperationException("Es wurde noch nichts gezeichnet.");

    /// <summary>Ob der Baum nach dem letzten Layout gültig war.</summary>
    public bool LayoutGueltig { get; private set; } = true;

    /// <summary>Ordnet den Baum in der Größe an und zeichnet, was sich geändert hat; leer, wenn nichts.</summary>
    public ReadOnlySpan<PixelRechteck> Zeichne(Size groesse, double skalierung) {
        _wurzel.Skalierung = skalierung;
        LayoutManager.Aktualisiere(_wurzel, groesse);
        LayoutGueltig = _wurzel.IsMeasureValid && _wurzel.IsArrangeValid;
        int breite = Pixel(groesse.Width * skalierung), hoehe = Pixel(groesse.Height * skalierung);
        var fensterwurzel = _wurzel as Fensterwurzel;
        PixelRechteck bereich;
        if (_flaeche is null || _flaeche.Breite != breite || _flaeche.Hoehe != hoehe || fensterwurzel is null) {
            _flaeche = new PixelFlaeche(breite, hoehe);
            _rasterer = null;
            bereich = _flaeche.Gesamt;
        } else {
            var schmutz = fensterwurzel.SchmutzBereich;
            if (schmutz.IsEmpty) return [];
            // Rounded outwards, so a partly covered pixel is redrawn too.
            int x = (int)Math.Floor(schmutz.Left * skalierung), y = (int)Math.Floor(schmutz.Top * skalierung);
            bereich = new PixelRechteck(x, y, (int)Math.Ceiling(schmutz.Right * skalierung) - x, (int)Math.Ceiling(schmutz.Bottom * skalierung) - y).Schnitt(_flaeche.Gesamt);
        }
        fensterwurzel?.LeereSchmutz();
        if (bereich.IstLeer) return [];
        var c = hintergrund ?? default;
        uint grund = c.A == 0 ? 0u : (uint)c.A << 24 | (uint)(c.R * c.A / 255) << 16 | (uint)(c.G * c.A / 255) << 8 | (uint)(c.B * c.A / 255);
        for (int y = bereich.Y; y < bereich.Unten; y++) _flaeche.Pixel.AsSpan(y * breite + bereich.X, bereich.Breite).Fill(grund);
        var ctx = new DrawingContext();
        _wurzel.Zeichne(ctx);
        (_rasterer ??= new Rasterer(_flaeche)).Zeichne(ctx.Close(), Matrix.Skalierung(skalierung, skalierung), bereich);
        return new[] { bereich };
    }

    /// <summary>Gibt die Fläche frei; das nächste Bild zeichnet alles.</summary>
    public void GibFrei() {
        _flaeche = null;
        _rasterer = null;
    }

    /// <summary>Gibt nur Zwischenspeicher frei; die Fläche bleibt.</summary>
    public void Entlaste() => _rasterer = null;

    private static int Pixel(double wert) => double.IsFinite(wert) ? (int)Math.Clamp(Math.Ceiling(wert), 1, 16384) : 1;
}
