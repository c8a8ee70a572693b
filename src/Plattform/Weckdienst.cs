using System.Runtime.ExceptionServices;
using System.Threading;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Weckt — aus einem eigenen Hintergrundfaden — den Faden einer Anwendung, wenn an ihren Verteiler wieder Arbeit gelangt.</summary>
/// <remarks>
/// Der Faden wartet auf das <see cref="Dispatcher.Signal"/> des Verteilers und ruft dann <c>wecke</c> auf.
/// Wirft <c>wecke</c>, wird die Ausnahme einmalig über den Verteiler weitergereicht, bis ein Aufruf wieder gelingt.
/// </remarks>
public sealed class Weckdienst : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly Action _wecke;
    private readonly Thread _faden;
    private int _beendet;
    private int _aufraeumungen;

    /// <summary>Zählt, wie oft der Dienst tatsächlich abgeräumt wurde — ein zweites <see cref="Dispose"/> zählt nicht.</summary>
    internal int Aufraeumungen => Volatile.Read(ref _aufraeumungen);
    private readonly ManualResetEvent _ende = new(false);

    public Weckdienst(Dispatcher dispatcher, Action wecke)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(wecke);
        _dispatcher = dispatcher;
        _wecke = wecke;
        _faden = new Thread(Laufe) { IsBackground = true, Name = "Wellavik.UI Weckdienst" };
        _faden.Start();
    }

    /// <summary>Ob der Faden des Dienstes noch läuft.</summary>
    public bool Laeuft => _faden.IsAlive;

    /// <summary>Wartet, bis der Faden des Dienstes endet — vom Faden selbst aus kehrt der Aufruf sofort zurück.</summary>
    public void WarteAufEnde()
    {
        if (Environment.CurrentManagedThreadId != _faden.ManagedThreadId) _faden.Join();
    }

    /// <summary>Beendet den Wecker und räumt ihn ab — vom Faden des Dienstes oder aus einer Verwendung.</summary>
    public void Dispose()
    {
        // The exchange makes only the first caller do the cleanup, so Aufraeumungen counts at most
        // one.
        if (Interlocked.Exchange(ref _beendet, 1) != 0) return;
        Interlocked.Increment(ref _aufraeumungen);
        _ende.Set();
        // vom Faden selbst aus nicht jointen — der endet gleich
        if (Environment.CurrentManagedThreadId != _faden.ManagedThreadId) _faden.Join();
        // The event is disposed only after the join, or on the service thread itself, which sees
        // _beendet before it waits again, so the loop can no longer be waiting on it.
        _ende.Dispose();
    }

    private void Laufe()
    {
        var wartet = new WaitHandle[] { _dispatcher.Signal, _ende };
        bool gemeldet = false;    // ein dauerhaft fehlschlagender Aufruf wird nur einmal gemeldet
        while (Volatile.Read(ref _beendet) == 0)
        {
            // Index 0 is the dispatcher signal; the ending event or a Dispose racing the wait both
            // leave the loop before calling wecke.
            if (WaitHandle.WaitAny(wartet) != 0 || Volatile.Read(ref _beendet) != 0) return;
            // A successful call re-arms reporting, so a later failure is posted again.
            try { _wecke(); gemeldet = false; }
            catch (Exception fehler)
            {
                // die Ausnahme auf dem Faden des Verteilers erneut werfen, statt sie hier zu verschlucken
                if (gemeldet) continue;
                gemeldet = true;
                var info = ExceptionDispatchInfo.Capture(fehler);
                // ExceptionDispatchInfo keeps the original stack trace when the exception is
                // rethrown on the dispatcher's thread.
                try { _dispatcher.Post(DispatcherPrioritaet.Niedrig, static o => ((ExceptionDispatchInfo)o!).Throw(), info); }
                catch { /* der Verteiler ist selbst abgebaut */ }
            }
        }
    }
}
