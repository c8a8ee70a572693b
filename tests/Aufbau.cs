using Wellavik.UI;
using Wellavik.UI.Controls;
using Wellavik.UI.Hosts;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Tests;

/// <summary>Öffnet ein Fenster auf einem HeadlessHost, wie eine Anwendung es tut.</summary>
internal static class Aufbau
{
    /// <summary>Verbindet ein Fenster mit dem Inhalt und gibt Host, Verbindung und die Oberfläche zurück.</summary>
    public static (HeadlessHost Host, IFensterVerbindung Verbindung, HeadlessFenster Fenster, Window Window) Oeffne(
        UIElement? inhalt = null, Size? groesse = null, Action<HeadlessFenster>? vorher = null)
    {
        var host = new HeadlessHost();
        HeadlessFenster? neu = null;
        host.BeiNeuemFenster = f => { neu = f; vorher?.Invoke(f); };
        var window = new Window { Content = inhalt, Wunschgroesse = groesse ?? new Size(200, 100) };
        var verbindung = ((IFensterHost)host).Verbinde(window);
        verbindung.Zeige();
        return (host, verbindung, neu!, window);
    }
}

/// <summary>Ein Element der Anwendung: füllt seine Fläche und merkt sich, was es hört.</summary>
internal class Flaeche(Color farbe) : UIElement
{
    public Color Farbe { get; set; } = farbe;
    public List<Eingabe.EingabeEreignis> Gehoert { get; } = [];
    public Func<Eingabe.EingabeEreignis, bool> Behandelt { get; set; } = _ => true;

    protected override void OnRender(DrawingContext ctx) =>
        ctx.DrawRectangle(new SolidColorBrush(Farbe), null, new Rect(0, 0, Bounds.Width, Bounds.Height));

    protected override bool BeiEingabe(in Eingabe.EingabeEreignis e, Point lokal)
    {
        Gehoert.Add(e);
        return Behandelt(e);
    }
}
