/*
 * Keeps an accessibility snapshot of one window and reports how it changes. Geaendert and Meldung
 * on the observer interface only mark the state dirty or queue an announcement, then raise
 * AktualisierungAngefordert once. The host then calls Aktualisiere on the window thread, which
 * runs Baue to walk the window content and overlay entries into a new immutable BarriereStand.
 * NachAufbau then diffs that snapshot against the previous one in Vergleiche and passes the events
 * and queued announcements to Ereignisse. Peer maps and exception-report sets are double-buffered
 * and swapped at the end of every build. Actions arriving from other threads are posted to the
 * window's dispatcher, and nothing happens until Aktiviere has run.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Rendering;
using Wellavik.UI.Threading;
using Wellavik.UI.Automation.Provider;

namespace Wellavik.UI.Hosts.Barriere;

/// <summary>
/// Bekommt die Änderungen am Änderungsstrom (<see cref="IAutomationsBeobachter"/>),
/// baut bei Bedarf einen neuen <see cref="BarriereStand"/> und meldet nach seinem Aufbau ausschließlich Unterschiede.
/// Der Stand ist bis zur nächsten Änderung unveränderbar; alle Änderungen entstehen ausschließlich am Darstellungsfaden.
/// </summary>
public sealed class Barrierebaum : IAutomationsBeobachter
{
    /// <summary>Größte Anzahl Kennungen je Stand (Absturzschutz bei riesigen Bäumen).</summary>
    public const int MaxKnoten = 10000;
    /// <summary>Größte Verschachtelungstiefe beim Aufbau (Schutz vor zyklischen Bäumen).</summary>
    public const int MaxTiefe = 256;
    /// <summary>Größte Anzahl Unterschiede je Abgleich; darüber wird ein Neuaufbau gemeldet.</summary>
    public const int MaxEreignisseJeBild = 64;
    /// <summary>Größte Anzahl vom Element eingereichter Meldungen je Aufbau.</summary>
    public const int MaxMeldungenJeBild = 4;
    /// <summary>Größte Anzahl nicht zugestellter Meldungen in den Puffern; älteste fallen weg.</summary>
    public const int MaxWartendeMeldungen = 16;
    /// <summary>Größte Anzahl Zeichen eines Namens, Hilfetextes oder einer Meldung.</summary>
    public const int MaxText = 4096;
    /// <summary>Größte Anzahl Zeichen eines Wertes oder eines mitgeschickten Textes.</summary>
    public const int MaxWert = 65536;
    /// <summary>Größte Anzahl Aktionen, die auf das Fenster warten (von fremden Dispatchern her).</summary>
    public const int MaxWartendeAktionen = 64;
    /// <summary>
    /// Read through IstAktiv with Volatile, because FuehreAus and the snapshot getters may run on
    /// other threads.
    /// </summary>
    private readonly Fensterwurzel _wurzel;
    /// <summary>
    /// Replaced as a whole object by each build and read with Volatile.Read, so readers on other
    /// threads always see a complete snapshot or null.
    /// </summary>
    private BarriereStand? _stand;
    /// <summary>
    /// Captured in Aktiviere; FuehreAus uses it to post actions that arrive from other threads.
    /// </summary>
    private Dispatcher? _dispatcher;
    /// <summary>
    /// _fensterThread is compared with the current thread id to choose between a direct call and
    /// posting; _wartendeAktionen counts posted actions that have not yet run and is changed only
    /// with Interlocked.
    /// </summary>
    private int _aktiv, _fensterThread, _wartendeAktionen;
    /// <summary>
    /// _schmutzig forces a rebuild on the next Aktualisiere. _angefordert suppresses repeated
    /// AktualisierungAngefordert events until Aktualisiere clears it. The other two flags limit
    /// their error report to one.
    /// </summary>
    private bool _schmutzig, _angefordert, _gekuerztGemeldet, _aktionenGemeldet;
    /// <summary>
    /// Mirrors _meldungen.Count so Aktualisiere can also run a pass when only announcements are
    /// waiting.
    /// </summary>
    private int _wartendeMeldungen;
    /// <summary>
    /// Incremented once per build and stored in each new BarriereStand.
    /// </summary>
    private long _version;
    /// <summary>
    /// Holds the node table only while Baue runs; it is set to null afterwards so the table belongs
    /// to the finished snapshot alone.
    /// </summary>
    private Dictionary<int, BarriereKnoten> _neu = null!;
    /// <summary>
    /// Peers of the current snapshot, keyed by peer id. This is a plain dictionary used only on the
    /// window thread, which is why the text queries return nothing elsewhere.
    /// </summary>
    private Dictionary<int, AutomationPeer> _peers = new();
    /// <summary>
    /// Peer ids whose reads failed in the last build. Together with _neuGemeldet, a failure that
    /// repeats in consecutive builds is reported only once.
    /// </summary>
    private HashSet<int> _gemeldet = new();
    /// <summary>
    /// Filled during a build and swapped with _peers at its end; the old map is then cleared and
    /// reused.
    /// </summary>
    private Dictionary<int, AutomationPeer> _neuePeers = new();
    private HashSet<int> _neuGemeldet = new();
    /// <summary>
    /// Reference comparison, so elements with overridden equality are still tracked one by one when
    /// peer creation fails.
    /// </summary>
    private HashSet<UIElement> _elementeGemeldet = new(ReferenceEqualityComparer.Instance);
    private HashSet<UIElement> _neueElementeGemeldet = new(ReferenceEqualityComparer.Instance);
    private bool _gekuerzt;
    private int _knotenZahl;
    /// <summary>
    /// Shared stack of collected child ids. Each Sammle call takes the slice it pushed as its
    /// children and then removes it, leaving only its own id for the parent.
    /// </summary>
    private readonly List<int> _puffer = new();
    /// <summary>
    /// Reused for every pass; the span handed to Ereignisse is backed by this list.
    /// </summary>
    private readonly List<BarriereEreignis> _ereignisse = new();
    /// <summary>
    /// Announcements waiting for delivery, oldest first, at most MaxWartendeMeldungen entries.
    /// </summary>
    private readonly Queue<(UIElement element, string text, AutomationLiveSetting dringlichkeit)> _meldungen = new();
    /// <summary>
    /// Overlay node ids grouped by the id of the node they hang under. They are added to that
    /// node's children after all overlay entries have been collected, then cleared.
    /// </summary>
    private Dictionary<int, List<int>>? _overlayKinder;

    /// <summary>
    /// Sort key for grid cells: row in the upper 32 bits, column in the lower. For example, row 2
    /// and column 5 give 2&lt;&lt;32|5 = 8589934597. A negative column counts as 0, and nodes
    /// without a row get -1 and are not moved.
    /// </summary>
    private static readonly Func<BarriereKnoten, long> ZeileSpalteSchluessel =
        k => k.Zeile >= 0 ? (long)k.Zeile << 32 | (uint)Math.Max(k.Spalte, 0) : -1L;
    /// <summary>
    /// Column headers are ordered by PositionImSatz; every other role gets -1 and keeps its slot.
    /// </summary>
    private static readonly Func<BarriereKnoten, long> KopfSchluessel =
        k => k.Rolle == AutomationRolle.ListenKopf ? k.PositionImSatz : -1;
    /// <summary>
    /// Rows are ordered by PositionImSatz; every other role gets -1 and keeps its slot.
    /// </summary>
    private static readonly Func<BarriereKnoten, long> ZeilenSchluessel =
        k => k.Rolle == AutomationRolle.Zeile ? k.PositionImSatz : -1;

    /// <summary>Baut einen Beobachter auf dem angegebenen Fenster. Es ist noch nicht aktiv.</summary>
    /// <param name="wurzel">Fensterwurzel.</param>
    public Barrierebaum(Fensterwurzel wurzel)
    {
        // The root is needed for thread checks, the tree walk and observer registration, so a null
        // root fails at construction.
        ArgumentNullException.ThrowIfNull(wurzel);
        _wurzel = wurzel;
    }

    /// <summary>Meldet, ob der Beobachter aktiv ist.</summary>
    public bool IstAktiv => Volatile.Read(ref _aktiv) != 0;

    /// <summary>Der zuletzt verfügbare Stand; ist der Beobachter nicht aktiv, fehlt er.</summary>
    public BarriereStand? Stand => Volatile.Read(ref _stand);

    /// <summary>Wird mit den Unterschieden und Meldungen eines Abgleichs ausgelöst.</summary>
    public event BarriereEreignisse? Ereignisse;

    /// <summary>
    /// Wird ausgelöst, wenn neue Unterschiede aufs Bild warten. Den neuen Stand baut
    /// nur <see cref="Aktualisiere"/> – nie vom fremden Faden aus.
    /// </summary>
    public event Action? AktualisierungAngefordert;

    /// <summary>Aktiviert den Beobachter; er baut dann den ersten Stand auf dem Fensterfaden.</summary>
    public void Aktiviere()
    {
        // Checks access on the root before anything else, and returns without effect if already
        // active.
        _wurzel.PruefeZugriff();
        if (IstAktiv)
            return;
        // The thread recorded here is what FuehreAus, ZeichenRechteck and Attribute compare
        // against later.
        _fensterThread = Environment.CurrentManagedThreadId;
        // Written before the active flag. A thread that sees IstAktiv set through the volatile
        // read then also finds the dispatcher and the thread id.
        Volatile.Write(ref _dispatcher, Dispatcher.Aktuell);
        Volatile.Write(ref _aktiv, 1);
        // Registering on the root is what routes Geaendert and Meldung to this instance.
        _wurzel.Beobachter = this;
        // Balanced by Zaehle(-1) in Deaktiviere.
        AutomationBeobachtung.Zaehle(+1);
        // The dirty flag makes this Aktualisiere build the first snapshot at once, not wait for a
        // change.
        _schmutzig = true;
        Aktualisiere();
    }

    /// <summary>Schaltet den Beobachter ab und gibt den Stand frei.</summary>
    public void Deaktiviere()
    {
        _wurzel.PruefeZugriff();
        if (!IstAktiv)
            return;
        Volatile.Write(ref _aktiv, 0);
        // Detaches only if the root still points at this instance, so another observer registered
        // since then stays attached.
        if (ReferenceEquals(_wurzel.Beobachter, this))
            _wurzel.Beobachter = null;
        AutomationBeobachtung.Zaehle(-1);
        // Readers on other threads see null from here on, and FuehreAus and the text queries then
        // return false, defaults or null.
        Volatile.Write(ref _stand, null);
        _peers.Clear();
        _neuePeers.Clear();
        _gemeldet.Clear();
        _elementeGemeldet.Clear();
        _gekuerztGemeldet = false;
        _schmutzig = _angefordert = false;
        _wartendeMeldungen = 0;
        // Undelivered announcements are dropped, not carried into a later activation.
        LeereMeldungen();
    }

    /// <summary>Markiert den Stand als veraltet, damit der nächste Abgleich ihn neu baut.</summary>
    public void MarkiereGezeichnet()
    {
        // Outside activation the call does nothing, so a later Aktiviere is not affected.
        if (IstAktiv)
            _schmutzig = true;
    }

    /// <summary>
    /// Baut bei nötigem Abgleich einen neuen Stand auf dem Fensterfaden und
    /// meldet anschließend die Unterschiede.
    /// </summary>
    /// <returns><c>true</c>, wenn ein neuer Stand entstanden ist.</returns>
    public bool Aktualisiere()
    {
        _wurzel.PruefeZugriff();
        // Cleared before building, so a change reported during the build raises a new request.
        _angefordert = false;
        // Returns false without work unless the tree is dirty or announcements are waiting.
        if (!IstAktiv || !_schmutzig && _wartendeMeldungen == 0)
            return false;
        var neueFassung = false;
        var alt = Stand;
        var neu = alt;
        // With only announcements pending, the old snapshot is kept and neu stays the same object
        // as alt, so NachAufbau skips the diff and only delivers announcements. The null check
        // guarantees neu is set before it is passed on.
        if (_schmutzig || alt is null)
        {
            _schmutzig = false;
            neu = Baue();
            Volatile.Write(ref _stand, neu);
            neueFassung = true;
        }
        NachAufbau(alt, neu!);
        return neueFassung;
    }

    /// <summary>
    /// Führt eine Aktion auf dem Element der angegebenen Kennung aus, wenn sie dessen Muster
    /// entspricht. Das geschieht ausschließlich auf dem Fensterfaden; ein fremder Faden reiht
    /// an, ohne zu warten.
    /// </summary>
    /// <returns><c>true</c>, wenn die Aktion auf den Weg gebracht wurde.</returns>
    public bool FuehreAus(int id, BarriereAktion aktion, double zahl = 0, double zahl2 = 0, string? text = null)
    {
        // The node and its pattern flags come from the current snapshot, so the check can run on
        // any thread. Fokussieren passes for every node.
        var knoten = Stand?.Knoten(id);
        if (!IstAktiv || knoten is null || !Passt(knoten.Muster, aktion))
            return false;
        // On the window thread the action runs at once, and the result reports whether it
        // succeeded.
        if (Environment.CurrentManagedThreadId == _fensterThread)
            return FuehreAusHier(id, aktion, zahl, zahl2, text);
        var dispatcher = Volatile.Read(ref _dispatcher);
        if (dispatcher is null)
            return false;
        // The counter is raised first and lowered again when over the limit. With 64 actions
        // already waiting, the 65th is rejected and false is returned.
        if (Interlocked.Increment(ref _wartendeAktionen) > MaxWartendeAktionen)
        {
            Interlocked.Decrement(ref _wartendeAktionen);
            // Only the first overflow is reported; the flag is not cleared anywhere in this class.
            if (!_aktionenGemeldet)
            {
                _aktionenGemeldet = true;
                Anwendung.MeldeAusnahme(new InvalidOperationException($"Mehr als {MaxWartendeAktionen} Aktionen warten auf das Fenster: weitere werden verworfen."));
            }
            return false;
        }
        // From another thread, true only means the action was queued at input priority.
        // FuehreAusHier checks again whether the observer is active and the peer still exists.
        dispatcher.Post(DispatcherPrioritaet.Eingabe, () =>
        {
            // The slot is released before the action runs, so it is freed even if the action
            // fails.
            Interlocked.Decrement(ref _wartendeAktionen);
            FuehreAusHier(id, aktion, zahl, zahl2, text);
        });
        return true;
    }

    /// <summary>Die Zeichenfläche eines Zeichens in den Koordinaten des Fensteranhalts.</summary>
    /// <param name="id">Kennung des Knotens.</param>
    /// <param name="index">Zeichenabstand.</param>
    public Rect ZeichenRechteck(int id, int index)
    {
        var knoten = Stand?.Knoten(id);
        if (knoten is null)
            return default;
        // Off the window thread, or without a live text provider, the node's stored rectangle from
        // the snapshot is returned.
        if (Environment.CurrentManagedThreadId != _fensterThread || !_peers.TryGetValue(id, out var peer)
            || peer.GetPattern(PatternInterface.Text) is not ITextProvider text)
            return knoten.Rechteck;
        try
        {
            return ImFenster(peer.Owner, text.GetCharacterBounds(index));
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
            return knoten.Rechteck;
        }
    }

    /// <summary>
    /// Die im angegebenen Zeichenabstand geltende Gestaltung samt dem Lauf, in dem sie gilt.
    /// </summary>
    public TextAttribute? TextAttribute(int id, int index, out int anfang, out int ende)
    {
        // Both bounds start at index, so the out values are defined on the null paths; the
        // provider may widen them by reference.
        anfang = ende = index;
        var text = Attribute(id);
        if (text is null)
            return null;
        try
        {
            return text.GetAttributes(index, ref anfang, ref ende);
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
            return null;
        }
    }

    /// <summary>Die Zeilenspanne am angegebenen Abstand.</summary>
    public (int Anfang, int Ende)? TextZeile(int id, int index)
    {
        var text = Attribute(id);
        if (text is null)
            return null;
        try
        {
            return text.GetLineRange(index);
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
            return null;
        }
    }

    /// <summary>Die Absatzspanne am angegebenen Abstand.</summary>
    public (int Anfang, int Ende)? TextAbsatz(int id, int index)
    {
        var text = Attribute(id);
        if (text is null)
            return null;
        try
        {
            return text.GetParagraphRange(index);
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null off the window thread, for ids without a current peer, or when the text pattern
    /// does not implement ITextAttributeProvider.
    /// </summary>
    private ITextAttributeProvider? Attribute(int id)
    {
        return Environment.CurrentManagedThreadId == _fensterThread && _peers.TryGetValue(id, out var peer)
            ? peer.GetPattern(PatternInterface.Text) as ITextAttributeProvider
            : null;
    }

    /// <summary>
    /// The changed visual is not used: any change marks the whole tree dirty, and the next pass
    /// rebuilds everything.
    /// </summary>
    void IAutomationsBeobachter.Geaendert(Visual element)
    {
        if (!IstAktiv)
            return;
        _schmutzig = true;
        FordereAn();
    }

    /// <summary>
    /// Queued even when nothing is dirty; Aktualisiere then delivers it against the existing
    /// snapshot.
    /// </summary>
    void IAutomationsBeobachter.Meldung(UIElement element, string text, AutomationLiveSetting dringlichkeit)
    {
        if (!IstAktiv)
            return;
        NimmMeldung(element, text, dringlichkeit);
        FordereAn();
    }

    private void NachAufbau(BarriereStand? alt, BarriereStand neu)
    {
        _ereignisse.Clear();
        // Differences are computed only when a new snapshot object was built. More than 64
        // differences collapse into a single Neuaufbau event for the root node.
        if (alt is not null && !ReferenceEquals(alt, neu))
        {
            Vergleiche(alt, neu);
            if (_ereignisse.Count > MaxEreignisseJeBild)
            {
                _ereignisse.Clear();
                _ereignisse.Add(new BarriereEreignis(BarriereEreignisArt.Neuaufbau, neu.Wurzel.Id, BarriereEigenschaft.Keine));
            }
        }
        // At most four announcements per pass. Each is attached to the nearest ancestor node of
        // its element that exists in the snapshot.
        for (var i = 0; i < MaxMeldungenJeBild && _meldungen.TryDequeue(out var meldung); i++)
            _ereignisse.Add(new BarriereEreignis(BarriereEreignisArt.Meldung, KnotenVon(neu, meldung.element), BarriereEigenschaft.Keine, meldung.text, meldung.dringlichkeit));
        _wartendeMeldungen = _meldungen.Count;
        // Leftovers trigger another request, so the queue drains over later passes. For example,
        // 10 waiting announcements are delivered as 4, 4 and 2.
        if (_wartendeMeldungen > 0)
            FordereAn();
        if (_ereignisse.Count > 0 && Ereignisse is { } melder)
        {
            try
            {
                // The span is a view of _ereignisse, which is cleared at the start of the next
                // pass, so handlers must copy what they keep.
                melder(neu, CollectionsMarshal.AsSpan(_ereignisse));
            }
            catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
            {
            }
        }
    }

    private void NimmMeldung(UIElement element, string text, AutomationLiveSetting dringlichkeit)
    {
        // The text is truncated before the duplicate check, so two long texts that differ only
        // past MaxText count as the same.
        text = Begrenze(text, MaxText);
        // The same element with the same text is dropped even if its urgency differs; the first
        // entry keeps its urgency.
        foreach (var vorhanden in _meldungen)
            if (ReferenceEquals(vorhanden.element, element) && vorhanden.text == text)
                return;
        // When 16 are waiting, the oldest is removed to make room.
        if (_meldungen.Count >= MaxWartendeMeldungen)
            _meldungen.Dequeue();
        _meldungen.Enqueue((element, text, dringlichkeit));
        _wartendeMeldungen = _meldungen.Count;
    }

    private void LeereMeldungen() => _meldungen.Clear();

    private void FordereAn()
    {
        // Raises the event at most once until Aktualisiere clears _angefordert, however many
        // changes arrive in between.
        if (_angefordert)
            return;
        _angefordert = true;
        AktualisierungAngefordert?.Invoke();
    }

    /// <summary>
    /// Each action needs the matching pattern flag that Knoten derived. Selection actions need the
    /// item flag Auswaehlbar, not the container flag Auswahl. Unknown actions never pass.
    /// </summary>
    private static bool Passt(BarriereMuster muster, BarriereAktion aktion) => aktion switch
    {
        BarriereAktion.Ausloesen => (muster & BarriereMuster.Ausloesen) != 0,
        BarriereAktion.Umschalten => (muster & BarriereMuster.Umschalten) != 0,
        BarriereAktion.Aufklappen or BarriereAktion.Zuklappen => (muster & BarriereMuster.Klappen) != 0,
        BarriereAktion.Waehlen or BarriereAktion.ZurAuswahl or BarriereAktion.AusAuswahl => (muster & BarriereMuster.Auswaehlbar) != 0,
        BarriereAktion.WertSetzen => (muster & BarriereMuster.Wert) != 0,
        BarriereAktion.BereichSetzen or BarriereAktion.Erhoehen or BarriereAktion.Verringern => (muster & BarriereMuster.Bereich) != 0,
        BarriereAktion.Blaettern or BarriereAktion.BildlaufSetzen => (muster & BarriereMuster.Bildlauf) != 0,
        BarriereAktion.InSichtRollen => (muster & BarriereMuster.InSicht) != 0,
        BarriereAktion.Verschieben => (muster & BarriereMuster.Verschieben) != 0,
        BarriereAktion.TextWaehlen => (muster & BarriereMuster.Text) != 0,
        BarriereAktion.Fokussieren => true,
        _ => false,
    };

    private bool FuehreAusHier(int id, BarriereAktion aktion, double zahl, double zahl2, string? text)
    {
        // Uses the live peer map, not the snapshot, because the peer may be gone after a rebuild.
        if (!IstAktiv || !_peers.TryGetValue(id, out var peer))
            return false;
        try
        {
            switch (aktion)
            {
                case BarriereAktion.Ausloesen:
                    // Muster throws InvalidOperationException if the pattern has disappeared since
                    // the snapshot. That case is caught below and announced.
                    Muster<IInvokeProvider>(peer, PatternInterface.Invoke).Invoke();
                    break;
                case BarriereAktion.Umschalten:
                    Muster<IToggleProvider>(peer, PatternInterface.Toggle).Toggle();
                    break;
                case BarriereAktion.Aufklappen:
                    Muster<IExpandCollapseProvider>(peer, PatternInterface.ExpandCollapse).Expand();
                    break;
                case BarriereAktion.Zuklappen:
                    Muster<IExpandCollapseProvider>(peer, PatternInterface.ExpandCollapse).Collapse();
                    break;
                case BarriereAktion.Waehlen:
                    Muster<ISelectionItemProvider>(peer, PatternInterface.SelectionItem).Select();
                    break;
                case BarriereAktion.ZurAuswahl:
                    Muster<ISelectionItemProvider>(peer, PatternInterface.SelectionItem).AddToSelection();
                    break;
                case BarriereAktion.AusAuswahl:
                    Muster<ISelectionItemProvider>(peer, PatternInterface.SelectionItem).RemoveFromSelection();
                    break;
                case BarriereAktion.WertSetzen:
                    // A null text is set as an empty value, and long values are cut to MaxWert.
                    Muster<IValueProvider>(peer, PatternInterface.Value).SetValue(Begrenze(text ?? "", MaxWert));
                    break;
                case BarriereAktion.BereichSetzen:
                    Muster<IRangeValueProvider>(peer, PatternInterface.RangeValue).SetValue(zahl);
                    break;
                case BarriereAktion.Erhoehen:
                case BarriereAktion.Verringern:
                    var bereich = Muster<IRangeValueProvider>(peer, PatternInterface.RangeValue);
                    // The step is SmallChange, or 1 if that is zero or negative, and the result is
                    // clamped to the range. For example, value 9, step 2 and maximum 10 set 10.
                    // Math.Clamp throws ArgumentException if the minimum exceeds the maximum,
                    // which leads to the announcement path.
                    var schritt = bereich.SmallChange > 0 ? bereich.SmallChange : 1;
                    var neu = bereich.Value + (aktion == BarriereAktion.Erhoehen ? schritt : -schritt);
                    bereich.SetValue(Math.Clamp(neu, bereich.Minimum, bereich.Maximum));
                    break;
                case BarriereAktion.Blaettern:
                    // Both amounts go through Menge, so values outside 0 to 4 or non-finite ones
                    // become NoAmount.
                    Muster<IScrollProvider>(peer, PatternInterface.Scroll).Scroll(Menge(zahl), Menge(zahl2));
                    break;
                case BarriereAktion.BildlaufSetzen:
                    Muster<IScrollProvider>(peer, PatternInterface.Scroll).SetScrollPercent(zahl, zahl2);
                    break;
                case BarriereAktion.InSichtRollen:
                    Muster<IScrollItemProvider>(peer, PatternInterface.ScrollItem).ScrollIntoView();
                    break;
                case BarriereAktion.Verschieben:
                    Muster<ITransformProvider>(peer, PatternInterface.Transform).Move(zahl, zahl2);
                    break;
                case BarriereAktion.Fokussieren:
                    // A refused focus change is reported as failure.
                    if (!peer.SetFocus())
                        return false;
                    break;
                case BarriereAktion.TextWaehlen:
                    // Ganz turns negative, huge or non-finite offsets into valid non-negative
                    // ints.
                    Muster<ITextProvider>(peer, PatternInterface.Text).Select(Ganz(zahl), Ganz(zahl2));
                    break;
                default:
                    return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException)
        {
            // Expected failures are spoken to the user as an assertive announcement on the
            // element, with a pass requested to deliver it, and false is returned.
            NimmMeldung(peer.Owner, ex.Message, AutomationLiveSetting.Assertive);
            FordereAn();
            return false;
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// The pattern is looked up again at call time, so a peer that has dropped the pattern since
    /// the snapshot yields a clear InvalidOperationException.
    /// </summary>
    private static T Muster<T>(AutomationPeer peer, PatternInterface muster) where T : class =>
        peer.GetPattern(muster) as T ?? throw new InvalidOperationException("Das Element bietet diese Aktion nicht mehr an.");

    /// <summary>
    /// Only finite values from 0 to 4 are cast, with fractions truncated (2.7 becomes 2).
    /// Everything else becomes NoAmount.
    /// </summary>
    private static ScrollAmount Menge(double wert) =>
        double.IsFinite(wert) && wert >= 0 && wert <= 4 ? (ScrollAmount)wert : ScrollAmount.NoAmount;

    /// <summary>
    /// NaN and infinity give 0. Other values are clamped to 0 through int.MaxValue before the cast,
    /// so the conversion cannot overflow.
    /// </summary>
    private static int Ganz(double wert) => double.IsFinite(wert) ? (int)Math.Clamp(wert, 0, int.MaxValue) : 0;

    private BarriereStand Baue()
    {
        // Sized from the previous snapshot, with at least 16. The node count starts at 1 for the
        // root.
        _neu = new(Math.Max(16, Stand?.Anzahl ?? 0));
        _gekuerzt = false;
        _knotenZahl = 1;
        _puffer.Clear();
        // The root peer is created on every build and registered before the walk, so overlay
        // anchoring and focus lookup can resolve it.
        var wurzel = UIElementAutomationPeer.CreatePeerForElement(_wurzel);
        _neuePeers[wurzel.Id] = wurzel;
        var fokusId = 0;
        var fokus = EingabeVerwaltung.Von(_wurzel)?.Fokus;
        var name = "";
        var hilfe = "";
        var rolle = AutomationRolle.Fenster;
        var meldung = false;
        var anhalt = _wurzel.Inhalt;
        if (anhalt is not null)
        {
            // When the content itself has the window role, its name and help text go to the root
            // node and its children are collected directly under the root. This avoids a second
            // window node.
            if (anhalt.Automation.Rolle == AutomationRolle.Fenster)
            {
                var eigener = Peer(anhalt);
                name = eigener is null
                    ? anhalt.Automation.Name
                    : Sicher(eigener, p => p.GetName(), anhalt.Automation.Name);
                // Dialog windows turn the root role into Dialog and carry over IstMeldung and the
                // help text.
                if (anhalt is Window dialog && dialog.IstDialog)
                {
                    rolle = AutomationRolle.Dialog;
                    meldung = dialog.IstMeldung;
                    hilfe = eigener is null
                        ? anhalt.Automation.Hilfetext
                        : Sicher(eigener, p => p.GetHelpText(), anhalt.Automation.Hilfetext);
                }
                SammleKinder(anhalt, wurzel.Id, 1);
            }
            else
                Sammle(anhalt, wurzel.Id, 1);
        }
        // Overlay entries are collected after the main content, so their owners' nodes are already
        // in _neu when Anker looks for them.
        var overlay = _wurzel.Overlay;
        Visual? kind = null;
        for (var i = 0; i < overlay.VisualChildrenCount; i++)
        {
            if (!overlay.TryGetVisualChild(i, ref kind) || kind is not OverlayEintrag eintrag)
                continue;
            var anker = Anker(eintrag.Besitzer, wurzel.Id);
            // Entries anchored at the root leave their ids on _puffer, which become root children.
            if (anker == wurzel.Id)
            {
                Sammle(eintrag, anker, 1);
                continue;
            }
            var start = _puffer.Count;
            // Depth starts below the owner's real depth, so MaxTiefe also bounds overlay content.
            // The ids pushed here are cut out of _puffer and saved for the anchor.
            Sammle(eintrag, anker, Tiefe(eintrag.Besitzer) + 1);
            var eigene = CollectionsMarshal.AsSpan(_puffer).Slice(start).ToArray();
            _puffer.RemoveRange(start, _puffer.Count - start);
            var overlayKinder = _overlayKinder ??= new Dictionary<int, List<int>>();
            if (!overlayKinder.TryGetValue(anker, out var ober))
                overlayKinder[anker] = eigene.ToList();
            else ober.AddRange(eigene);
        }
        // Overlay children are appended after the anchor's existing children. Anchors missing from
        // _neu are skipped, and the dictionary is cleared for the next build.
        if (_overlayKinder is { Count: > 0 } gesammelt)
        {
            foreach (var (knotenId, kinder) in gesammelt)
            {
                if (_neu.TryGetValue(knotenId, out var besitzer))
                    besitzer.KinderFeld = [.. besitzer.KinderFeld, .. kinder];
            }
            gesammelt.Clear();
        }
        var tiefe = 0;
        // Walks up from the focused visual until an ancestor has a peer in the snapshot, stopping
        // after MaxTiefe steps. If nothing matches, fokusId stays 0.
        for (Visual? zeiger = fokus; zeiger is not null && fokusId == 0 && tiefe < MaxTiefe; zeiger = zeiger.VisualParent, tiefe++)
        {
            if (zeiger is UIElement element && element.Peer is { } fokusPeer && _neu.ContainsKey(fokusPeer.Id))
                fokusId = fokusPeer.Id;
        }
        // Follows focus descendants reported by the peer, at most four times. It stops when the
        // result is null, points to itself, or is outside the snapshot.
        for (var hebung = 0; hebung < 4 && fokusId != 0 && _neuePeers.TryGetValue(fokusId, out var nach); hebung++)
        {
            var weiter = Sicher(nach, p => p.GetFokusNachfahre(), (AutomationPeer?)null);
            if (weiter is null || weiter.Id == fokusId || !_neu.ContainsKey(weiter.Id))
                break;
            fokusId = weiter.Id;
        }
        // The root is always reported offscreen, has no patterns, and is sized to the window
        // bounds, with non-finite sizes replaced by 0.
        var knoten = new BarriereKnoten
        {
            Id = wurzel.Id,
            Rolle = rolle,
            Name = Begrenze(name, MaxText),
            Hilfetext = Begrenze(hilfe, MaxText),
            Meldung = meldung,
            Zustand = AutomationZustand.Offscreen,
            Rechteck = new Rect(0, 0, Endlich(_wurzel.Bounds.Width), Endlich(_wurzel.Bounds.Height)),
            KinderFeld = [.. _puffer],
            ElternId = 0, Muster = BarriereMuster.Keine, Kennwort = false, Live = AutomationLiveSetting.Off, Ausrichtung = AutomationOrientation.Unbekannt,
            Umschaltzustand = ToggleState.Off, Klappzustand = ExpandCollapseState.LeafNode, Bereich = default, Bildlauf = default, Text = default, WertNurLesen = false,
        };
        _puffer.Clear();
        _neu[wurzel.Id] = knoten;
        (_peers, _neuePeers) = (_neuePeers, _peers);
        _neuePeers.Clear();
        (_gemeldet, _neuGemeldet) = (_neuGemeldet, _gemeldet);
        _neuGemeldet.Clear();
        (_elementeGemeldet, _neueElementeGemeldet) = (_neueElementeGemeldet, _elementeGemeldet);
        _neueElementeGemeldet.Clear();
        // A truncation is reported once while it persists and can be reported again after an
        // untruncated build. If MeldeAusnahme returns false, the exception leaves Baue.
        if (_gekuerzt && !_gekuerztGemeldet)
        {
            _gekuerztGemeldet = true;
            var ausnahme = new InvalidOperationException($"Der Barrierebaum wurde gekürzt (mehr als {MaxKnoten} Knoten oder {MaxTiefe} Ebenen).");
            if (!Anwendung.MeldeAusnahme(ausnahme))
                throw ausnahme;
        }
        else if (!_gekuerzt)
            _gekuerztGemeldet = false;
        // The snapshot takes ownership of the node table, and _neu is released afterwards.
        var stand = new BarriereStand(_neu, knoten, fokusId, ++_version, _gekuerzt);
        _neu = null!;
        return stand;
    }

    /// <summary>
    /// Counts ancestors, capped at MaxTiefe; used as the starting depth of overlay entries.
    /// </summary>
    private static int Tiefe(Visual v)
    {
        var tiefe = 0;
        for (var zeiger = v.VisualParent; zeiger is not null && tiefe < MaxTiefe; tiefe++, zeiger = zeiger.VisualParent)
        {
        }
        return tiefe;
    }

    /// <summary>
    /// Returns the peer id of the nearest ancestor, the owner included, whose node exists in the
    /// current build. It falls back to the root id when none is found within MaxTiefe steps.
    /// </summary>
    private int Anker(UIElement besitzer, int wurzel)
    {
        var schritt = 0;
        for (Visual? zeiger = besitzer; zeiger is not null && schritt < MaxTiefe; zeiger = zeiger.VisualParent, schritt++)
            if (zeiger is UIElement element && element.Peer is { } eigene && _neu.ContainsKey(eigene.Id))
                return eigene.Id;
        return wurzel;
    }

    private void Sammle(Visual v, int eltern, int tiefe)
    {
        // A non-visible visual is skipped together with all its descendants.
        if (v.Visibility != Visibility.Sichtbar)
            return;
        // Hitting the depth or node limit marks the snapshot as truncated and drops this subtree.
        if (tiefe >= MaxTiefe || _knotenZahl >= MaxKnoten)
        {
            _gekuerzt = true;
            return;
        }
        // Elements without a peer, or with the Privat role, are transparent: their children are
        // collected under the same parent.
        if (v is UIElement element && Peer(element) is { } peer)
        {
            var rolle = Rolle(peer, element);
            if (rolle != AutomationRolle.Privat)
            {
                _knotenZahl++;
                // Children pushed after this mark belong to this node. Copying and removing them
                // leaves the parent's slice holding only direct children.
                var erstes = _puffer.Count;
                SammleKinder(element, peer.Id, tiefe + 1);
                var kinder = erstes == _puffer.Count ? Array.Empty<int>() : CollectionsMarshal.AsSpan(_puffer).Slice(erstes).ToArray();
                string? name = null;
                if (rolle == AutomationRolle.ListenKopf)
                {
                    name = Begrenze(Sicher(peer, p => p.GetName(), element.Automation.Name), MaxText);
                    // Header children are filtered only after the header name is known, since that
                    // name is what they are compared against.
                    if (kinder.Length > 0)
                        kinder = OhneKopftext(kinder, name);
                }
                if (rolle is AutomationRolle.Zeile or AutomationRolle.KopfZeile)
                    OrdneNachLage(kinder);
                _puffer.RemoveRange(erstes, _puffer.Count - erstes);
                // A table with no children and an empty name is dropped completely: the count is
                // undone and no id is pushed.
                if (rolle == AutomationRolle.Tabelle && kinder.Length == 0
                    && Sicher(peer, p => p.GetName(), element.Automation.Name).Length == 0)
                {
                    _knotenZahl--;
                    return;
                }
                // Children are stored in _neu before their parent, which OhneKopftext and
                // OrdneNachLage rely on.
                _neu[peer.Id] = Knoten(peer, element, rolle, eltern, kinder, name);
                _neuePeers[peer.Id] = peer;
                _puffer.Add(peer.Id);
                return;
            }
        }
        SammleKinder(v, eltern, tiefe + 1);
    }

    // Ein Textknoten ohne Kinder, der nur den Namen des Kopfes wiederholt, fällt weg.
    private int[] OhneKopftext(int[] kinder, string name)
    {
        // Compacts the array in place. Removed nodes also leave the peer map and the node count.
        var anzahl = 0;
        for (var i = 0; i < kinder.Length; i++)
        {
            if (_neu.TryGetValue(kinder[i], out var kind) && kind.Rolle == AutomationRolle.Text
                && kind.Kinder.Length == 0 && kind.Name == name)
            {
                _neu.Remove(kinder[i]);
                _neuePeers.Remove(kinder[i]);
                _knotenZahl--;
                continue;
            }
            kinder[anzahl++] = kinder[i];
        }
        if (anzahl == kinder.Length)
            return kinder;
        // Returns the same array if nothing was removed, otherwise a shortened copy, or the shared
        // empty array.
        return anzahl == 0 ? Array.Empty<int>() : kinder[..anzahl];
    }

    private void OrdneNachLage(int[] kinder)
    {
        // Three passes: grid position first, then header position, then row position. Each pass
        // moves only the children it has a key for.
        if (kinder.Length < 2)
            return;
        OrdneStellen(kinder, ZeileSpalteSchluessel);
        OrdneStellen(kinder, KopfSchluessel);
        OrdneStellen(kinder, ZeilenSchluessel);
    }

    private void OrdneStellen(int[] kinder, Func<BarriereKnoten, long> schluessel)
    {
        // First checks whether the keyed children are already ascending, and skips all work when
        // they are or when fewer than two have keys.
        var anzahl = 0;
        var vorher = -1L;
        var sortiert = true;
        for (var i = 0; i < kinder.Length; i++)
            if (_neu.TryGetValue(kinder[i], out var k) && schluessel(k) >= 0)
            {
                if (schluessel(k) < vorher)
                    sortiert = false;
                vorher = schluessel(k);
                anzahl++;
            }
        if (sortiert || anzahl < 2)
            return;
        // Records each keyed child's slot, key and id, sorts ids by key, and writes them back into
        // the same slots. For example, [A key 3, X unkeyed, B key 1] becomes [B, X, A].
        var stelle = new int[anzahl];
        var zahl = new long[anzahl];
        var knoten = new int[anzahl];
        var n = 0;
        for (var i = 0; i < kinder.Length; i++)
            if (_neu.TryGetValue(kinder[i], out var k) && schluessel(k) >= 0)
                (stelle[n], zahl[n], knoten[n], n) = (i, schluessel(k), kinder[i], n + 1);
        Array.Sort(zahl, knoten);
        for (n = 0; n < anzahl; n++)
            kinder[stelle[n]] = knoten[n];
    }

    private void SammleKinder(Visual v, int eltern, int tiefe)
    {
        // One variable is reused through the ref parameter for every child. Children the visual
        // cannot return are skipped.
        Visual? kind = null;
        for (var i = 0; i < v.VisualChildrenCount; i++)
            if (v.TryGetVisualChild(i, ref kind))
                Sammle(kind!, eltern, tiefe);
    }

    private AutomationPeer? Peer(UIElement element)
    {
        // Uses a peer the element already has, otherwise creates one.
        if (element.Peer is { } vorhanden)
            return vorhanden;
        try
        {
            return UIElementAutomationPeer.CreatePeerForElement(element);
        }
        catch (Exception ausnahme) when (_elementeGemeldet.Contains(element) || _neueElementeGemeldet.Contains(element) || Anwendung.MeldeAusnahme(ausnahme))
        {
            _neueElementeGemeldet.Add(element);
            return null;
        }
    }

    /// <summary>
    /// A failing role query falls back to the role the element declares itself.
    /// </summary>
    private AutomationRolle Rolle(AutomationPeer peer, UIElement element) =>
        Sicher(peer, p => p.GetRolle(), element.Automation.Rolle);

    private T Sicher<T>(AutomationPeer peer, Func<AutomationPeer, T> lies, T ersatz) => Sicher(peer, peer, lies, ersatz);

    /// <summary>
    /// Runs lies on zustand and returns ersatz on failure. The first failure for a peer across
    /// consecutive builds goes to MeldeAusnahme, and if that returns false the exception
    /// propagates. The state overload lets callers read from a provider object, not only from the
    /// peer.
    /// </summary>
    private T Sicher<TS, T>(AutomationPeer peer, TS zustand, Func<TS, T> lies, T ersatz)
    {
        try
        {
            return lies(zustand);
        }
        catch (Exception ausnahme) when (_gemeldet.Contains(peer.Id) || _neuGemeldet.Contains(peer.Id) || Anwendung.MeldeAusnahme(ausnahme))
        {
            _neuGemeldet.Add(peer.Id);
            return ersatz;
        }
    }

    private BarriereKnoten Knoten(AutomationPeer peer, UIElement element, AutomationRolle rolle, int eltern, int[] kinder, string? name = null)
    {
        // Every pattern lookup goes through Sicher, so a throwing provider just means the pattern
        // is absent.
        var daten = element.Automation;
        var kennwort = Sicher(peer, p => p.IsPassword(), false);
        var muster = BarriereMuster.Keine;
        var schalter = Sicher(peer, p => p.GetPattern(PatternInterface.Toggle) as IToggleProvider, (IToggleProvider?)null);
        var klappbar = Sicher(peer, p => p.GetPattern(PatternInterface.ExpandCollapse) as IExpandCollapseProvider, (IExpandCollapseProvider?)null);
        var behaelter = Sicher(peer, p => p.GetPattern(PatternInterface.Selection) as ISelectionProvider, (ISelectionProvider?)null);
        var auswahl = Sicher(peer, p => p.GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider, (ISelectionItemProvider?)null);
        var wert = Sicher(peer, p => p.GetPattern(PatternInterface.Value) as IValueProvider, (IValueProvider?)null);
        var bereich = Sicher(peer, p => p.GetPattern(PatternInterface.RangeValue) as IRangeValueProvider, (IRangeValueProvider?)null);
        var text = Sicher(peer, p => p.GetPattern(PatternInterface.Text) as ITextProvider, (ITextProvider?)null);
        var rollbar = Sicher(peer, p => p.GetPattern(PatternInterface.Scroll) as IScrollProvider, (IScrollProvider?)null);
        var gitter = Sicher(peer, p => p.GetPattern(PatternInterface.Grid) as IGridProvider, (IGridProvider?)null);
        var zelle = Sicher(peer, p => p.GetPattern(PatternInterface.GridItem) as IGridItemProvider, (IGridItemProvider?)null);
        var tabelle = Sicher(peer, p => p.GetPattern(PatternInterface.Table) is ITableProvider, false);
        var tabellenElement = Sicher(peer, p => p.GetPattern(PatternInterface.TableItem) is ITableItemProvider, false);
        if (Sicher(peer, p => p.GetPattern(PatternInterface.Invoke) is IInvokeProvider, false))
            muster |= BarriereMuster.Ausloesen;
        if (schalter is not null)
            muster |= BarriereMuster.Umschalten;
        if (klappbar is not null)
            muster |= BarriereMuster.Klappen;
        if (behaelter is not null)
            muster |= BarriereMuster.Auswahl;
        if (auswahl is not null)
            muster |= BarriereMuster.Auswaehlbar;
        if (wert is not null)
            muster |= BarriereMuster.Wert;
        if (bereich is not null)
            muster |= BarriereMuster.Bereich;
        if (text is not null)
            muster |= BarriereMuster.Text;
        if (rollbar is not null)
            muster |= BarriereMuster.Bildlauf;
        if (gitter is not null)
            muster |= BarriereMuster.Gitter;
        if (zelle is not null)
            muster |= BarriereMuster.Gitterzelle;
        if (tabelle)
            muster |= BarriereMuster.Tabelle;
        if (tabellenElement)
            muster |= BarriereMuster.Tabellenelement;
        if (Sicher(peer, p => p.GetPattern(PatternInterface.ScrollItem) is IScrollItemProvider, false))
            muster |= BarriereMuster.InSicht;
        if (Sicher(peer, p => p.GetPattern(PatternInterface.Transform) is ITransformProvider, false))
            muster |= BarriereMuster.Verschieben;
        // The element's own bounds are converted to window coordinates; ImFenster returns an empty
        // rectangle for non-finite results.
        var rechteck = ImFenster(element, new Rect(0, 0, element.Bounds.Width, element.Bounds.Height));
        // For password fields, Wert and Text stay empty. Failed reads fall back to read-only, Off,
        // Collapsed or default values. Numbers are made finite, and counts and positions are at
        // least 0. Row and column use -1 for none, and Ausrichtung is read only for the Reihe
        // role.
        return new BarriereKnoten
        {
            Id = peer.Id,
            ElternId = eltern,
            KinderFeld = kinder,
            Rolle = rolle,
            Meldung = false,
            Name = name ?? Begrenze(Sicher(peer, p => p.GetName(), daten.Name), MaxText),
            Hilfetext = Begrenze(Sicher(peer, p => p.GetHelpText(), daten.Hilfetext), MaxText),
            Zustand = Sicher(peer, p => p.GetZustand(), daten.Zustand),
            Muster = muster,
            Kennwort = kennwort,
            Live = Sicher(peer, p => p.GetLiveSetting(), daten.LiveSetting),
            Ausrichtung = rolle == AutomationRolle.Reihe ? Sicher(peer, p => p.GetOrientation(), AutomationOrientation.Unbekannt) : AutomationOrientation.Unbekannt,
            Rechteck = rechteck,
            Wert = wert is null || kennwort ? "" : Begrenze(Sicher(peer, wert, w => w.Value, ""), MaxWert),
            WertNurLesen = wert is not null && Sicher(peer, wert, w => w.IsReadOnly, true),
            Umschaltzustand = schalter is null ? ToggleState.Off : Sicher(peer, schalter, u => u.ToggleState, ToggleState.Off),
            Klappzustand = klappbar is null ? ExpandCollapseState.LeafNode : Sicher(peer, klappbar, k => k.ExpandCollapseState, ExpandCollapseState.Collapsed),
            Bereich = bereich is null ? default : Sicher(peer, bereich, b => new BarriereBereich(Endlich(b.Value), Endlich(b.Minimum), Endlich(b.Maximum), Endlich(b.SmallChange), Endlich(b.LargeChange), b.IsReadOnly), default(BarriereBereich)),
            Bildlauf = rollbar is null ? default : Sicher(peer, rollbar, b => new BarriereBildlauf(Prozent(b.HorizontalScrollPercent), Prozent(b.VerticalScrollPercent), Prozent(b.HorizontalViewSize), Prozent(b.VerticalViewSize), b.HorizontallyScrollable, b.VerticallyScrollable), default(BarriereBildlauf)),
            Text = text is null || kennwort ? default : Sicher(peer, (element, text), s => LiesText(s.element, s.text), default(BarriereText)),
            Ebene = Math.Max(0, Sicher(peer, p => p.GetLevel(), 0)),
            PositionImSatz = Math.Max(0, Sicher(peer, p => p.GetPositionInSet(), 0)),
            SatzGroesse = Math.Max(0, Sicher(peer, p => p.GetSizeOfSet(), 0)),
            Zeile = zelle is null ? -1 : Math.Max(-1, Sicher(peer, zelle, z => z.Row, -1)),
            Spalte = zelle is null ? -1 : Math.Max(-1, Sicher(peer, zelle, z => z.Column, -1)),
            GitterId = zelle is null ? 0 : Sicher(peer, zelle, z => z.ContainingGrid?.Peer?.Id ?? 0, 0),
            ZeilenAnzahl = gitter is null ? 0 : Math.Max(0, Sicher(peer, gitter, g => g.RowCount, 0)),
            SpaltenAnzahl = gitter is null ? 0 : Math.Max(0, Sicher(peer, gitter, g => g.ColumnCount, 0)),
            Mehrfachauswahl = behaelter is not null && Sicher(peer, behaelter, a => a.CanSelectMultiple, false),
            AuswahlPflicht = behaelter is not null && Sicher(peer, behaelter, a => a.IsSelectionRequired, false),
            AuswahlBehaelterId = auswahl is null ? 0 : Sicher(peer, auswahl, e => e.SelectionContainer?.Peer?.Id ?? 0, 0),
            GewaehltFeld = behaelter is null ? [] : Sicher(peer, behaelter, a => Kennungen(a.GetSelection()), Array.Empty<int>()),
        };
    }

    private static BarriereText LiesText(UIElement element, ITextProvider text)
    {
        // The caret rectangle is that of the character before the caret, or of the first character
        // at offset 0. For example, caret 5 uses the bounds of character 4.
        var lage = text.CaretIndex;
        return new BarriereText(text.TextLength, text.SelectionStart, text.SelectionLength, lage,
            ImFenster(element, text.GetCharacterBounds(Math.Max(0, lage - 1))));
    }

    private static int[] Kennungen(IReadOnlyList<UIElement?> elemente)
    {
        // Reads at most MaxKnoten entries and skips null elements and elements without a peer.
        var anzahl = Math.Min(elemente.Count, MaxKnoten);
        var kennungen = new List<int>(anzahl);
        for (var i = 0; i < anzahl; i++)
            if (elemente[i]?.Peer is { } peer)
                kennungen.Add(peer.Id);
        return kennungen.ToArray();
    }

    private static Rect ImFenster(UIElement element, Rect lokal)
    {
        // An all-zero rectangle is returned as default without being transformed.
        if (lokal.IsEmpty && lokal.Width == 0 && lokal.Height == 0 && lokal.X == 0 && lokal.Y == 0)
            return default;
        var fenster = Visual.Transformiere(lokal, element.LokalZuWurzel);
        // Any non-finite coordinate after the transform yields the default rectangle.
        if (!double.IsFinite(fenster.X) || !double.IsFinite(fenster.Y) || !double.IsFinite(fenster.Width) || !double.IsFinite(fenster.Height))
            return default;
        return fenster;
    }

    /// <summary>
    /// Replaces NaN and infinity with 0.
    /// </summary>
    private static double Endlich(double wert) => double.IsFinite(wert) ? wert : 0;

    /// <summary>
    /// NaN and infinity become -1, and finite values are clamped to -1 through 100. For example,
    /// 150 gives 100.
    /// </summary>
    private static double Prozent(double wert) => double.IsFinite(wert) ? Math.Clamp(wert, -1, 100) : -1;

    internal static string Begrenze(string? text, int max)
    {
        if (text is null)
            return "";
        // Null gives an empty string. Texts within the limit are returned unchanged.
        if (text.Length <= max)
            return text;
        // Keeps max-1 characters plus an ellipsis, so the result is exactly max long. With max
        // 4096, a 5000-character text keeps 4095 characters. If the last kept character is a high
        // surrogate, one more is dropped so no surrogate pair is split.
        var ende = max - 1;
        if (ende > 0 && char.IsHighSurrogate(text[ende - 1]))
            ende--;
        return string.Concat(text.AsSpan(0, ende), "…".AsSpan());
    }

    private void Vergleiche(BarriereStand alt, BarriereStand neu)
    {
        // Removal is reported only where the old parent still exists. A removed subtree therefore
        // yields one event for its topmost node, and the old root, with parent id 0, is not
        // reported.
        foreach (var id in alt.Kennungen)
        {
            if (neu.Knoten(id) is null && neu.Knoten(alt.Knoten(id)!.ElternId) is not null)
                _ereignisse.Add(new BarriereEreignis(BarriereEreignisArt.Entfernt, id, BarriereEigenschaft.Keine));
        }
        foreach (var id in neu.Kennungen)
        {
            var jetzt = neu.Knoten(id)!;
            var vorher = alt.Knoten(id);
            // New nodes produce no event of their own; they show up through their parent's
            // KinderGeaendert.
            if (vorher is null)
                continue;
            if (!jetzt.Kinder.SequenceEqual(vorher.Kinder))
                _ereignisse.Add(new BarriereEreignis(BarriereEreignisArt.KinderGeaendert, id, BarriereEigenschaft.Keine));
            // Rectangle changes alone produce no event.
            var unterschiede = jetzt.Unterschiede(vorher) & ~BarriereEigenschaft.Rechteck;
            if (unterschiede != 0)
            {
                _ereignisse.Add(new BarriereEreignis(BarriereEreignisArt.EigenschaftGeaendert, id, unterschiede));
                // For live nodes, a name or value change also raises LiveGeaendert, carrying the
                // value if it is not empty and the name otherwise.
                if (jetzt.Live != AutomationLiveSetting.Off && (unterschiede & (BarriereEigenschaft.Name | BarriereEigenschaft.Wert)) != 0)
                    _ereignisse.Add(new BarriereEreignis(BarriereEreignisArt.LiveGeaendert, id, unterschiede, jetzt.Wert.Length > 0 ? jetzt.Wert : jetzt.Name, jetzt.Live));
            }
        }
        // Focus moving to no node (id 0) is not reported.
        if (neu.FokusId != alt.FokusId && neu.FokusId != 0)
            _ereignisse.Add(new BarriereEreignis(BarriereEreignisArt.FokusGeaendert, neu.FokusId, BarriereEigenschaft.Keine));
    }

    private static int KnotenVon(BarriereStand stand, UIElement element)
    {
        var schritt = 0;
        // Returns the peer id of the nearest ancestor, the element included, that is present in
        // the snapshot, checking at most MaxTiefe steps. Otherwise it returns the root id, so
        // every announcement has a target.
        for (Visual? zeiger = element; zeiger is not null && schritt < MaxTiefe; zeiger = zeiger.VisualParent, schritt++)
            if (zeiger is UIElement ui && ui.Peer is { } peer && stand.Knoten(peer.Id) is not null)
                return peer.Id;
        return stand.Wurzel.Id;
    }
}
