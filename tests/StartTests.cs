/*
 * Tests for starting the headless host and for handing failures back to the dispatcher. Starte
 * runs a start callback with a current dispatcher and then works off what was posted during it.
 * Weckdienst calls a wake callback on its own thread whenever work is posted and queues that
 * callback's exceptions back onto the dispatcher. Ausnahmefalle holds a caught exception until it
 * is rethrown with its original trace.
 */
using System.Runtime.CompilerServices;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Hosts.Tests;

public class StartTests {
    [Fact]
    public void StarteArbeitetGepostetesNachDemStartAb() {
        List<string> ablauf = [];
        new HeadlessHost().Starte(() => {
            var d = Dispatcher.Aktuell!;
            d.Post(DispatcherPrioritaet.Render, () => {
                ablauf.Add("render");
                // Posted while running, so it waits for the host's next round.
                d.Post(DispatcherPrioritaet.Render, () => ablauf.Add("folge"));
            });
            d.Post(DispatcherPrioritaet.Niedrig, () => ablauf.Add("niedrig"));
            // Posted after the render work but run before it: the order follows priority, not
            // posting.
            d.Post(DispatcherPrioritaet.Eingabe, () => ablauf.Add("eingabe"));
            ablauf.Add("start");
        });
        // Niedrig lies below the Render level the start works off.
        Assert.Equal(["start", "eingabe", "render", "folge"], ablauf);
        // Starte clears the current dispatcher when it returns.
        Assert.Null(Dispatcher.Aktuell);
    }

    [Fact]
    public void WeckdienstWecktUndWirftFehlerAufDemVerteiler() {
        using var d = Dispatcher.Erzeuge();
        using var geweckt = new ManualResetEventSlim();
        int runden = 0;
        using (new Weckdienst(d, () => {
            geweckt.Set();
            // The callback runs on the wake thread, hence the interlocked count; the second wake
            // throws.
            if (Interlocked.Increment(ref runden) == 2) Wirf();
        })) {
            d.Post(DispatcherPrioritaet.Render, () => { });
            Assert.True(geweckt.Wait(5000));
            // Resetting before the second post makes the next wait see a new wake.
            geweckt.Reset();
            d.Post(DispatcherPrioritaet.Render, () => { });
            Assert.True(geweckt.Wait(5000));
        }
        // Dispose joins the wake thread, so the failure of the second round is queued by now.
        var ex = Assert.Throws<InvalidOperationException>(() => d.Abarbeiten(DispatcherPrioritaet.Niedrig));
        Assert.Contains(nameof(Wirf), ex.StackTrace);
        // The failure is delivered once; afterwards nothing is left to run.
        Assert.Equal(0, d.Abarbeiten(DispatcherPrioritaet.Niedrig));
    }

    [Fact]
    public void AusnahmefalleWirftMitUrspruenglicherSpur() {
        try {
            Wirf();
        } catch (Exception e) {
            Ausnahmefalle.Merke(e);
        }
        Assert.True(Ausnahmefalle.HatAusstehende);
        var ex = Assert.Throws<InvalidOperationException>(Ausnahmefalle.WirfAusstehende);
        Assert.Contains(nameof(Wirf), ex.StackTrace);
        Assert.False(Ausnahmefalle.HatAusstehende);
    }

    /// <summary>
    /// NoInlining keeps Wirf as its own stack frame, so its name shows in the rethrown trace.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Wirf() => throw new InvalidOperationException("geworfen");
}
