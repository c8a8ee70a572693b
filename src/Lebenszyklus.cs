using System.Runtime.ExceptionServices;
using Wellavik.UI.Reaktiv;

namespace Wellavik.UI.Hosts;

/// <summary>
/// Der plattformgleiche Teil der Lebensphase. Meldet der Host dieselbe Phase noch einmal oder eine
/// Phase nach dem Ende, geschieht nichts. Die Phase schreitet je Stufe um eine Phase voran, damit kein
/// Abonnent eine Zwischenphase verpasst. Meldet ein Abonnent selbst eine neue Phase, bricht die laufende
/// Meldung ab. Mehr als <see cref="MaxTiefe"/> ineinander verschachtelte Meldungen entfallen und werden
/// als Fehler gemeldet.
/// </summary>
public sealed class Lebenszyklus
{
    private readonly Action<Exception>? _fehlerweg;
    private int _auftrag;
    private int _tiefe;

    /// <summary>Die größte Tiefe ineinander verschachtelter Meldungen.</summary>
    public const int MaxTiefe = 64;

    /// <param name="fehlerweg">
    /// Nimmt die Ausnahmen der Abonnenten auf, die nicht anderweitig gemeldet wurden. Fehlt er, wird die
    /// erste solche Ausnahme nach allen Abonnenten erneut geworfen.
    /// </param>
    public Lebenszyklus(Action<Exception>? fehlerweg = null)
    {
        _fehlerweg = fehlerweg;
    }

    /// <summary>Die zuletzt gemeldete Phase; am Anfang <see cref="Lebensphase.Erstellt"/>.</summary>
    public Lebensphase Phase { get; private set; }

    public event Action<Lebensphase>? PhaseGeaendert;

    /// <summary>Meldung des Hosts. Jede neue Phase erreicht die Abonnenten.</summary>
    public void Melde(Lebensphase neu)
    {
        // Ignores values past Beendet, the initial Erstellt, a repeat of the current phase and
        // anything after Beendet, so the subscribers never see a phase twice in a row or one after
        // the end.
        if (neu > Lebensphase.Beendet || neu == Lebensphase.Erstellt || neu == Phase
            || Phase == Lebensphase.Beendet)
        {
            return;
        }
        // Enter and Leave bracket every notification so that exceptions already reported through
        // the signal path can be recognised in Rufe; the finally keeps the pair balanced even when
        // Wirf throws.
        SignalArgs.Betrete();
        try
        {
            MeldeInnen(neu);
        }
        finally
        {
            SignalArgs.Verlasse();
        }
    }

    private void MeldeInnen(Lebensphase neu)
    {
        ExceptionDispatchInfo? erste = null;
        // Past MaxTiefe the notification is dropped and reported instead of recursing further, so
        // a subscriber that keeps reporting phases cannot overflow the stack.
        if (_tiefe >= MaxTiefe)
        {
            ZuTief(ref erste);
        }
        else
        {
            _tiefe++;
            try
            {
                // Each notification takes a new job number; a nested Melde raises _auftrag, which
                // ends this loop and the Rufe loop, so stale subscribers never see the older
                // target.
                var auftrag = ++_auftrag;
                // Four steps are enough to walk the whole ordered enum from one end to the other,
                // one phase at a time.
                for (var stufe = 0; stufe < 4 && Phase != neu && Phase != Lebensphase.Beendet
                    && auftrag == _auftrag; stufe++)
                {
                    Phase = Naechste(Phase, neu);
                    Rufe(PhaseGeaendert, Phase, auftrag, ref erste);
                }
            }
            finally
            {
                // Restored in finally so that a throwing subscriber cannot leave the depth counter
                // permanently raised.
                _tiefe--;
            }
        }
        // Throws only after the depth counter is restored and all subscribers have run, so one
        // failing subscriber does not stop the others.
        Wirf(erste);
    }

    private void ZuTief(ref ExceptionDispatchInfo? erste)
    {
        var ausnahme = new InvalidOperationException(
            $"Die Meldung einer Lebensphase ist über {MaxTiefe} Stufen verschachtelt (ein Abonnent " +
            "meldet immer wieder eine Phase); die weitere Meldung entfällt.");
        if (!SignalArgs.MeldeEinmal(ausnahme)) Unbehandelt(ausnahme, ref erste);
    }

    private static Lebensphase Naechste(Lebensphase alt, Lebensphase ziel)
    {
        // The first report jumps straight to the target; there is no earlier phase to walk
        // through.
        if (alt == Lebensphase.Erstellt) return ziel;
        // Toward Beendet the walk goes forward one phase at a time and stops when it reaches
        // Hintergrund, so the end always follows Hintergrund.
        if (ziel == Lebensphase.Beendet)
            return alt == Lebensphase.Hintergrund ? Lebensphase.Beendet : alt + 1;
        // Other targets are approached one phase at a time in either direction, e.g. going from
        // the third phase to the first passes through the second.
        return ziel <= alt ? alt - 1 : alt + 1;
    }

    /// <summary>Ruft die Sicherungs-Abonnenten und gibt zurück, was sie abgelegt haben.</summary>
    public byte[] Sichere()
    {
        var werte = new Zustandsspeicher();
        ExceptionDispatchInfo? erste = null;
        SignalArgs.Betrete();
        try
        {
            // Passes -1 as the job number so that a phase report during saving does not cut off
            // the remaining save subscribers.
            Rufe(Sichern, werte, -1, ref erste);
            Wirf(erste);
        }
        finally
        {
            SignalArgs.Verlasse();
        }
        // Serialises only after every subscriber has run; if one throws, nothing is returned.
        return werte.Schreibe();
    }

    /// <summary>Nimmt die vom letzten Lauf gesicherten Zustände auf; kaputte Daten gelten als nichts.</summary>
    public void StelleWiederHer(ReadOnlySpan<byte> daten)
    {
        var werte = Zustandsspeicher.Aus(daten);
        // An archive that is empty or broken is exposed as null, so callers need not tell "nothing
        // saved" apart from "unreadable".
        Gespeichert = werte.Anzahl > 0 ? werte : null;
    }

    public Zustandsspeicher? Gespeichert { get; private set; }

    public event Action<Zustandsspeicher>? Sichern;

    public event Action<Speicherdruck>? Speicherwarnung;

    /// <summary>Meldung des Hosts: der Speicher geht zur Neige.</summary>
    public void MeldeSpeicher(Speicherdruck druck)
    {
        // Ignores pressure values beyond Kritisch.
        if (druck > Speicherdruck.Kritisch) return;
        ExceptionDispatchInfo? erste = null;
        SignalArgs.Betrete();
        try
        {
            Rufe(Speicherwarnung, druck, -1, ref erste);
            Wirf(erste);
        }
        finally
        {
            SignalArgs.Verlasse();
        }
    }

    private static void Wirf(ExceptionDispatchInfo? erste)
    {
        if (erste is null) return;
        // Marks the exception as already reported before throwing, so an outer notification that
        // catches it does not take it in a second time.
        SignalArgs.MerkeUnbehandelt(erste.SourceException);
        erste.Throw();
    }

    private void Rufe<T>(Action<T>? ereignis, T wert, int auftrag, ref ExceptionDispatchInfo? erste)
    {
        if (ereignis is null) return;
        foreach (var schritt in Delegate.EnumerateInvocationList(ereignis))
        {
            // Stops as soon as a nested notification has started a newer job; -1 turns this check
            // off.
            if (auftrag >= 0 && auftrag != _auftrag) return;
            try
            {
                schritt(wert);
            }
            catch (Exception ausnahme)
            {
                // Hat der Signalweg die Ausnahme schon gemeldet, wird sie nicht noch einmal aufgenommen.
                if (SignalArgs.MeldeEinmal(ausnahme)) continue;
                Unbehandelt(ausnahme, ref erste);
            }
        }
    }

    private void Unbehandelt(Exception ausnahme, ref ExceptionDispatchInfo? erste)
    {
        if (_fehlerweg is null)
        {
            // Without an error path, only the first exception is kept; later ones are dropped so
            // the original stack trace survives.
            erste ??= ExceptionDispatchInfo.Capture(ausnahme);
            return;
        }
        try
        {
            _fehlerweg(ausnahme);
        }
        catch (Exception weg)
        {
            // An exception from the error path itself is kept for rethrowing instead of being
            // lost.
            erste ??= ExceptionDispatchInfo.Capture(weg);
        }
    }
}
