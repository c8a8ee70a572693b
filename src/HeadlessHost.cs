namespace Wellavik.UI.Hosts;

using System;
using System.Collections.Generic;
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;
using Wellavik.UI.Themes;

/// <summary>
/// Der Host ohne echte Oberfläche. Er zeigt nichts, erfindet aber auch keine Eingabe.
/// </summary>
public sealed class HeadlessHost : IWellavikHost, IFensterHost, IHostLebenszyklus {
    private SystemDarstellung _darstellung = new(Color.FromRgb(0, 120, 212), false, false, "Segoe UI");
    private readonly List<HeadlessFenster> _offen = [];

    public Lebenszyklus Lebenszyklus {
        get;
    } = new();
    public HeadlessTaskleiste Taskleiste {
        get;
    } = new();
    private bool _verborgen;

    /// <summary>Meldet eine Lebensphase; wechselt die Anwendung ins Verborgene oder zurück, erfahren es alle offenen Fenster.</summary>
    public void MeldePhase(Lebensphase phase) {
        try { Lebenszyklus.Melde(phase); }
        finally {
            // Die Phase wird erst nach dem Melden gelesen, damit die neue gilt.
            bool unsichtbar = Lebenszyklus.Phase is Lebensphase.Hintergrund or Lebensphase.Beendet;
            if (unsichtbar != _verborgen) {
                _verborgen = unsichtbar;
                // A copy is iterated because a window can close while handling the notice and
                // remove itself from the list.
                foreach (var f in _offen.ToArray()) f.Melde(unsichtbar ? FensterAenderungsArt.Verborgen : FensterAenderungsArt.Sichtbar);
            }
        }
    }

    /// <inheritdoc/>
    public void MeldeSpeicher(Speicherdruck druck) {
        Lebenszyklus.MeldeSpeicher(druck);
        // Every open window hears memory pressure; each decides on its own whether to release or
        // only trim.
        foreach (var f in _offen.ToArray()) f.Melde(FensterAenderungsArt.Speicherknapp);
    }

    /// <summary>Die Anzahl der noch nicht geschlossenen Fenster.</summary>
    public int OffeneFenster => _offen.Count;

    internal void Geschlossen(HeadlessFenster fenster) => _offen.Remove(fenster);

    public event Action<SystemDarstellung>? SystemDarstellungGeaendert;

    public IHostWindow ErzeugeFenster(FensterOptionen optionen) => ErzeugeHeadlessFenster(optionen);

    /// <summary>Wird für jedes neu angelegte Fenster gerufen, bevor es zurückgegeben wird.</summary>
    public Action<HeadlessFenster>? BeiNeuemFenster { get; set; }

    /// <inheritdoc cref="IFensterHost.ErzeugeFenster"/>
    public HeadlessFenster ErzeugeHeadlessFenster(FensterOptionen optionen) {
        ArgumentNullException.ThrowIfNull(optionen);
        var fenster = new HeadlessFenster(optionen.BegrenzteGroesse, this) { Titel = optionen.Titel ?? "", ImTaskleiste = optionen.ImTaskleiste };
        _offen.Add(fenster);
        BeiNeuemFenster?.Invoke(fenster);
        return fenster;
    }

    public SystemDarstellung LeseSystemDarstellung() => _darstellung;

    public void SetzeSystemDarstellung(SystemDarstellung darstellung) {
        ArgumentNullException.ThrowIfNull(darstellung);
        // An equal appearance raises no change event.
        if (darstellung == _darstellung) return;
        _darstellung = darstellung;
        Plattform.Ausnahmefalle.Rufe(SystemDarstellungGeaendert, darstellung);
    }

    public void Starte(Action anwendungsStart) {
        ArgumentNullException.ThrowIfNull(anwendungsStart);
        // A dispatcher is created only if the thread has none, and disposed at the end only then.
        using var eigene = Dispatcher.Aktuell is null ? Dispatcher.Erzeuge() : null;
        Dispatcher d = Dispatcher.Aktuell;
        var alteTaskleiste = TrayIcon.Dienst;
        TrayIcon.Dienst = Taskleiste; // die Taskleiste des Hosts nimmt die Symbole auf
        try {
            anwendungsStart();
            // Anstehende Aufträge abarbeiten, höchstens 1000 Runden.
            for (int n = 0; n < 1000 && d.Abarbeiten(DispatcherPrioritaet.Render) > 0; n++) ;
        } finally {
            // The previous tray service is restored only if no one replaced ours during start.
            if (TrayIcon.Dienst == Taskleiste) TrayIcon.Dienst = alteTaskleiste;
        }
    }
}
