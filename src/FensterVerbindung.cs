namespace Wellavik.UI.Hosts;

using System;
using System.ComponentModel;
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using UI.Media;

/// <summary>
/// Verbindet ein <see cref="Window"/> über eine <see cref="Fensterbindung"/> mit einem <see cref="IHostWindow"/>.
/// </summary>
public sealed class FensterVerbindung : IFensterVerbindung {
    private FensterVerbindung(IHostWindow fenster, Window inhalt) {
        Fenster = fenster;
        // The binding is made first; if it throws, no handlers of this class are attached yet.
        Bindung = new Fensterbindung(fenster, inhalt);
        fenster.Geaendert += BeiAenderung;
        fenster.SchliessenAngefragt += BeiAnfrage;
        Bindung.Geschlossen += BeiGeschlossen;
        // Bietet der Host ein Systemmenü an, liefert das Fenster dessen Einträge.
        if (fenster is IHostSystemmenue m) m.SetzeSystemmenue(() => UI.Dienste.NativesMenue.Aus(inhalt.SystemmenueFuerHost));
    }

    /// <summary>Erstellt das Fenster auf dem angegebenen Host und verbindet es, ohne daß es gezeigt wird.</summary>
    /// <param name="host">Der Host.</param>
    /// <param name="fenster">Das Fenster.</param>
    public static FensterVerbindung Oeffne(IWellavikHost host, Window fenster) {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(fenster);
        // Titel und Wunschgröße gehen schon beim Erzeugen an die Oberfläche.
        Media.Size groesse = fenster.Wunschgroesse;
        IHostWindow oberflaeche = host.ErzeugeFenster(new FensterOptionen(fenster.Title, groesse.Width, groesse.Height) { ImTaskleiste = fenster.ShowInTaskbar });
        try {
            return new FensterVerbindung(oberflaeche, fenster);
        } catch {
            // Scheitert die Verbindung, die frisch erzeugte Oberfläche wieder freigeben.
            oberflaeche.Dispose();
            throw;
        }
    }

    public IHostWindow Fenster { get; }
    public Fensterbindung Bindung { get; }
    public bool HatSystemmenue => Fenster is IHostSystemmenue;

    public event Action<Media.Size>? GroesseGeaendert;
    public event Action<WindowState>? ZustandGeaendert;
    public event Action<bool>? AktivGeaendert;
    public event Action<CancelEventArgs>? SchliessenAngefragt;
    public event Action? Geschlossen;

    /// <summary>Die Lage des Fensters, wenn der Host sie kennt; sonst <see langword="null"/>.</summary>
    public Point? Lage => Fenster is IHostLage { KannLage: true } lage ? lage.Lage : null;

    /// <summary>Setzt die Lage des Fensters, wenn der Host es kann und beide Koordinaten endlich sind.</summary>
    public void SetzeLage(Point lage) {
        if (Fenster is IHostLage { KannLage: true } host && double.IsFinite(lage.X) && double.IsFinite(lage.Y)) host.SetzeLage(lage);
    }

    public void SetzeTitel(string titel) => Fenster.SetzeTitel(titel);

    public void SetzeGroesse(Media.Size groesse) => Fenster.SetzeGroesse(groesse);

    public void SetzeZustand(WindowState zustand) => Fenster.SetzeZustand(zustand);

    /// <summary>
    /// Owners of another connection type are passed as null.
    /// </summary>
    public void SetzeBesitzer(IFensterVerbindung? besitzer) => Fenster.SetzeBesitzer((besitzer as FensterVerbindung)?.Fenster);

    public void Sperre(bool gesperrt) => Fenster.Sperre(gesperrt);

    public void Zeige() => Fenster.Zeige();

    public void Aktiviere() => Fenster.Aktiviere();

    /// <summary>
    /// Closing releases the surface; the host's close notice then runs the cleanup through the
    /// binding.
    /// </summary>
    public void Schliesse() => Fenster.Dispose();

    private void BeiAnfrage(CancelEventArgs e) => SchliessenAngefragt?.Invoke(e);

    private void BeiAenderung(FensterAenderung aenderung) {
        switch (aenderung.Art) {
            case FensterAenderungsArt.Groesse: GroesseGeaendert?.Invoke(aenderung.Groesse); break;
            case FensterAenderungsArt.Minimiert: ZustandGeaendert?.Invoke(WindowState.Minimiert); break;
            case FensterAenderungsArt.Maximiert: ZustandGeaendert?.Invoke(WindowState.Maximiert); break;
            case FensterAenderungsArt.Wiederhergestellt: ZustandGeaendert?.Invoke(WindowState.Normal); break;
            case FensterAenderungsArt.Vollbild: ZustandGeaendert?.Invoke(WindowState.Vollbild); break;
            case FensterAenderungsArt.Aktiviert: AktivGeaendert?.Invoke(true); break;
            case FensterAenderungsArt.Deaktiviert: AktivGeaendert?.Invoke(false); break;
            case FensterAenderungsArt.Lage: if (Fenster is IHostLage { KannLage: true } lage) LageGeaendert?.Invoke(lage.Lage); break;
        }
    }

    public event Action<Point>? LageGeaendert;

    private void BeiGeschlossen() {
        // Runs once per close: handlers are removed before listeners are told, so none fire later.
        Bindung.Geschlossen -= BeiGeschlossen;
        (Fenster as IHostSystemmenue)?.SetzeSystemmenue(null);
        Fenster.Geaendert -= BeiAenderung;
        Fenster.SchliessenAngefragt -= BeiAnfrage;
        Geschlossen?.Invoke();
    }
}
