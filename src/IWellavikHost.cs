using System;
using System.ComponentModel;
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts;

/// <summary>Der Hostvertrag stellt der Anwendung einen Betriebssystem-Stammhost bereit.</summary>
public interface IWellavikHost : IFensterHost
{
    /// <summary>Erzeugt ein echtes Betriebssystem-Fenster.</summary>
    public IHostWindow ErzeugeFenster(FensterOptionen optionen);

    /// <summary>Liest die aktuelle Systembeschreibung.</summary>
    public SystemDarstellung LeseSystemDarstellung();

    /// <summary>Meldet eine tatsächliche Aenderung der Systembeschreibung.</summary>
    public event Action<SystemDarstellung>? SystemDarstellungGeaendert;

    /// <summary>Startet einmal die Anwendung auf dem Stammhost.</summary>
    public void Starte(Action anwendungsStart);

    /// <summary>
    /// Explicit default implementation: every host connects a window by opening a FensterVerbindung
    /// on itself, unless the implementing type re-implements IFensterHost.Verbinde.
    /// </summary>
    IFensterVerbindung IFensterHost.Verbinde(Controls.Window fenster) =>
        FensterVerbindung.Oeffne(this, fenster);
}

/// <summary>Echtes Betriebssystemfenster eines Hosts.</summary>
public interface IHostWindow : IDisposable
{
    /// <summary>Die vom Host gemeldete Skalierung.</summary>
    public double Skalierung { get; }

    /// <summary>Die aktuelle logische Größe ohne Fensterrahmen.</summary>
    public Size Groesse { get; }

    /// <summary>Veröffentlicht nur Streifen eines bereits vollständigen Back-Buffers.</summary>
    public void ZeigeBereiche(ReadOnlySpan<PixelRechteck> geaendert, PixelFlaeche flaeche);

    /// <summary>Fordert ein neues Bild an.</summary>
    public void FordereBildAn();

    /// <summary>Meldet Eingabeereignisse des Hosts.</summary>
    public event Action<EingabeEreignis> Eingabe;

    /// <summary>Meldet Änderungen von Größe und Skalierung.</summary>
    public event Action<FensterAenderung> Geaendert;

    /// <summary>Meldet den Bildtakt des Hosts.</summary>
    public event Action<long> BildTakt;

    /// <summary>Zeigt das Fenster.</summary>
    public void Zeige();

    /// <summary>Setzt den sichtbaren Fenstertitel.</summary>
    public void SetzeTitel(string titel) { }

    /// <summary>Setzt die logische innere Größe.</summary>
    public void SetzeGroesse(Size groesse) { }

    /// <summary>Der vom Host gemeldete Fensterzustand.</summary>
    public WindowState Zustand => WindowState.Normal;

    /// <summary>Setzt den Fensterzustand.</summary>
    public void SetzeZustand(WindowState zustand) { }

    /// <summary>Fragt, ob das Fenster geschlossen werden darf.</summary>
    public event Action<CancelEventArgs>? SchliessenAngefragt { add { } remove { } }

    /// <summary>Setzt den Besitzer eines echten Dialogs.</summary>
    public void SetzeBesitzer(IHostWindow? besitzer) { }

    /// <summary>Sperrt oder entsperrt das Fenster.</summary>
    public void Sperre(bool gesperrt) { }

    /// <summary>Aktiviert das Fenster.</summary>
    public void Aktiviere() { }
}

/// <summary>Optionale Rückmeldung der Systeminput-Aufmerksamkeit an den Host.</summary>
public interface IHostTexteingabe
{
    /// <summary>Teilt den aktuellen Texteingabezustand mit; ein Host ohne Systeminput ignoriert ihn.</summary>
    public void SetzeTexteingabe(TexteingabeZustand zustand);

    /// <summary>Löst einen vorhandenen Systeminput-Bereich.</summary>
    public void Loese() { }
}
/// <summary>Antrag an den Host für Titel, Anfangsgröße und Fensterart.</summary>
public sealed record FensterOptionen(string Titel = "", double Breite = 800d, double Hoehe = 600d)
{
    /// <summary>Meldet einen gewollt sichtbaren Eintrag in der Taskleiste.</summary>
    public bool ImTaskleiste { get; init; } = true;

    /// <summary>Die auf einen gültigen Bereich begrenzte Größe.</summary>
    public Size BegrenzteGroesse => new(
        Begrenze(Breite, 800d),
        Begrenze(Hoehe, 600d));

    /// <summary>
    /// Non-finite sizes fall back to the default and finite ones are clamped to 1..100000; for
    /// example, a NaN width gives 800, -5 gives 1 and 250000 gives 100000.
    /// </summary>
    private static double Begrenze(double wert, double ersatz)
    {
        // This check must come before the clamp. Math.Clamp returns NaN unchanged, and it would
        // clamp infinities to a bound instead of the default.
        if (!double.IsFinite(wert)) return ersatz;
        const double min = 1, max = 100000;
        return Math.Clamp(wert, min, max);
    }
}
