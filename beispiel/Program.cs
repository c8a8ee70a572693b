using Wellavik.Global.Fonts;
using Wellavik.UI;
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;
using Wellavik.UI.Text;

// One window on the headless host: two frames around a click, the picture as PNG, one printed page as PDF.
var schrift = TrueTypeFont.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
var host = new HeadlessHost();
HeadlessFenster? fenster = null;
host.BeiNeuemFenster = f => fenster = f;
host.Starte(() =>
{
    var karte = new Karte(schrift);
    ((IFensterHost)host).Verbinde(new Window { Title = "Beispiel", Wunschgroesse = new(360, 140), Content = karte }).Zeige();
    var f = fenster!;
    f.BeiDrucken = _ => true;

    f.Takt();
    Console.WriteLine($"Bild 1: gezeichnet {Bereiche(f)}");
    var klick = new Point(70, 70);
    uint vorher = Farbe(f.Bild!, klick);
    f.Klicke(klick);
    f.LeereProtokoll();
    f.Takt();
    Console.WriteLine($"Klick bei ({klick.X}, {klick.Y}): Farbe vorher #{vorher:X8}, nachher #{Farbe(f.Bild!, klick):X8}");
    Console.WriteLine($"Bild 2: gezeichnet {Bereiche(f)}");

    using (var png = File.Create("beispiel.png")) f.SpeicherePng(png);
    Console.WriteLine($"beispiel.png: {f.Bild!.Breite} x {f.Bild.Hoehe} Pixel, {new FileInfo("beispiel.png").Length} Bytes");

    bool angenommen = karte.Drucke().GetAwaiter().GetResult();
    File.WriteAllBytes("beispiel.pdf", f.Gedruckt[0].Pdf);
    Console.WriteLine($"Druck angenommen: {angenommen}; beispiel.pdf: {f.Gedruckt[0].Pdf.Length} Bytes");
});

static string Bereiche(HeadlessFenster f) => string.Join(", ", f.GezeigteBereiche.Select(r => $"{r.Breite} x {r.Hoehe} bei ({r.X}, {r.Y})"));

static uint Farbe(PixelFlaeche bild, Point p) => bild.Pixel[(int)p.Y * bild.Breite + (int)p.X];

/// <summary>Das Element des Beispiels: ein Kreis und eine Zeile Text; ein Klick in den Kreis färbt ihn um.</summary>
internal sealed class Karte(TrueTypeFont schrift) : UIElement
{
    private static readonly Point Mitte = new(70, 70);
    private const double Radius = 45;
    private Color _farbe = Color.FromRgb(30, 110, 220);

    protected override void OnRender(DrawingContext ctx)
    {
        ctx.DrawRectangle(new SolidColorBrush(Color.FromRgb(255, 255, 255)), null, new(0, 0, Bounds.Width, Bounds.Height));
        ctx.DrawGeometry(new SolidColorBrush(_farbe), new Pen(new SolidColorBrush(Color.FromRgb(20, 20, 20)), 2), Kreis());
        Textsatz.Zeichne(ctx, schrift, 22, "Hallo, Wellavik!", new(130, 55), new SolidColorBrush(Color.FromRgb(20, 20, 20)));
    }

    protected override bool BeiEingabe(in EingabeEreignis e, Point lokal)
    {
        if (e.Art != EingabeArt.ZeigerGedrueckt || double.Hypot(lokal.X - Mitte.X, lokal.Y - Mitte.Y) > Radius) return false;
        _farbe = Color.FromRgb(220, 60, 40);
        InvalidateVisual();
        return true;
    }

    /// <summary>Druckt eine Seite mit demselben Kreis und Text in der Farbe, die er gerade hat.</summary>
    public Task<bool> Drucke() =>
        EingabeVerwaltung.Von(this)!.Druckdienst!.DruckeAsync(new Druckauftrag("Beispiel", 1, _ => new Karte(schrift) { _farbe = _farbe }));

    /// <summary>Der Kreis aus vier kubischen Bögen.</summary>
    private static PathGeometry Kreis()
    {
        // The control points lie k·r along the tangents, which keeps each quarter within 0.03 % of the circle.
        double r = Radius, k = 0.5523 * Radius, x = Mitte.X, y = Mitte.Y;
        return new(
            [PathVerb.Move, PathVerb.Cubic, PathVerb.Cubic, PathVerb.Cubic, PathVerb.Cubic, PathVerb.Close],
            [new(x + r, y), new(x + r, y + k), new(x + k, y + r), new(x, y + r), new(x - k, y + r), new(x - r, y + k), new(x - r, y),
             new(x - r, y - k), new(x - k, y - r), new(x, y - r), new(x + k, y - r), new(x + r, y - k), new(x + r, y)]);
    }
}
