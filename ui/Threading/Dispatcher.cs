namespace Wellavik.UI.Threading;

/// <summary>Der Vorrang eines Auftrags; höherer Vorrang läuft zuerst.</summary>
public enum DispatcherPrioritaet { Niedrig, Render, Eingabe }

/// <summary>
/// Die Auftragsschlange eines Fadens. Aufträge dürfen von jedem Faden aus eingereiht werden; abgearbeitet
/// werden sie vom Faden, der <see cref="Abarbeiten"/> ruft.
/// </summary>
public sealed class Dispatcher : IDisposable {
    [ThreadStatic] private static Dispatcher? _aktuell;

    private readonly object _sperre = new();
    private readonly Queue<Auftrag>[] _schlangen = [new(), new(), new()];
    private readonly AutoResetEvent _signal = new(false);
    private long _naechste;
    private bool _entsorgt;

    private Dispatcher() { }

    /// <summary>Der Verteiler dieses Fadens, sonst <see langword="null"/>.</summary>
    public static Dispatcher? Aktuell => _aktuell;

    /// <summary>Wird gesetzt, sobald ein Auftrag eingereiht wird.</summary>
    public WaitHandle Signal => _signal;

    /// <summary>Legt den Verteiler dieses Fadens an.</summary>
    public static Dispatcher Erzeuge() => _aktuell = new Dispatcher();

    /// <summary>Reiht einen Auftrag ein.</summary>
    public void Post(DispatcherPrioritaet prioritaet, Action aufgabe) {
        ArgumentNullException.ThrowIfNull(aufgabe);
        // The action travels as the state, so no closure is allocated per post.
        Post(prioritaet, static o => ((Action)o!)(), aufgabe);
    }

    /// <summary>Reiht einen Auftrag mit seinem Zustand ein.</summary>
    public void Post(DispatcherPrioritaet prioritaet, Action<object?> aufgabe, object? zustand) {
        ArgumentNullException.ThrowIfNull(aufgabe);
        lock (_sperre) {
            ObjectDisposedException.ThrowIf(_entsorgt, this);
            _schlangen[(int)prioritaet].Enqueue(new(_naechste++, aufgabe, zustand));
        }
        _signal.Set();
    }

    /// <summary>
    /// Führt die anstehenden Aufträge ab dem Vorrang <paramref name="mindestens"/> aus, den höchsten zuerst, und
    /// gibt ihre Anzahl zurück. Was währenddessen eingereiht wird, bleibt für den nächsten Aufruf.
    /// </summary>
    public int Abarbeiten(DispatcherPrioritaet mindestens) {
        long grenze;
        lock (_sperre) grenze = _naechste;
        int anzahl = 0;
        while (Nimm(mindestens, grenze) is { } auftrag) {
            // Counted before running; the job is already dequeued, so a throwing job is not run again.
            anzahl++;
            auftrag.Aufgabe(auftrag.Zustand);
        }
        return anzahl;
    }

    /// <summary>Löst den Verteiler von seinem Faden; weitere Aufträge werden abgewiesen.</summary>
    public void Dispose() {
        lock (_sperre) {
            _entsorgt = true;
            foreach (var s in _schlangen) s.Clear();
        }
        if (_aktuell == this) _aktuell = null;
        // The signal is left to the finalizer: a Weckdienst thread may still be waiting on it.
    }

    private Auftrag? Nimm(DispatcherPrioritaet mindestens, long grenze) {
        lock (_sperre) {
            // A sequence number below the limit marks a job queued before this call started, so a
            // nested Abarbeiten cannot make the outer one run newer jobs.
            for (int p = _schlangen.Length - 1; p >= (int)mindestens; p--)
                if (_schlangen[p].TryPeek(out var a) && a.Nummer < grenze) return _schlangen[p].Dequeue();
            return null;
        }
    }

    private readonly record struct Auftrag(long Nummer, Action<object?> Aufgabe, object? Zustand);
}
