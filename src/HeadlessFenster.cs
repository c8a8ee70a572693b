using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Wellavik.UI.Controls;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Hosts.Drucken;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts;

/// <summary>
/// Ein Fenster, das niemand zeigt. Es hat Größe und Bild, sonst nichts: kein Bildschirm,
/// kein GPU-Gerät, kein Ereignis von selbst. Alles, was ein System sonst meldet,
/// speist der Test ein, und alles, was die Anwendung dem System sagt, hält es fest.
/// </summary>
public sealed class HeadlessFenster : IHostWindow, IZwischenablageFormate,
    IHostSystemansichten, IHostTexteingabe, IHostCursor, IHostBarriere,
    IHostEinzuege, IHostZurueck, IDateiauswahl, IDruckdienst, IMenueleiste, IPipette,
    IHostZiehen, IHostLage
{
    public Point Lage { get; private set; }

    public int LageGesetzt { get; private set; }

    public bool KannLage { get; set; } = true;

    /// <summary>
    /// Zählt den Befehl (<see cref="LageGesetzt"/>) und verschiebt das Fenster dann so,
    /// als hätte das System die Lage gemeldet (<see cref="Verschiebe"/>).
    /// </summary>
    public void SetzeLage(Point lage) { LageGesetzt++; Verschiebe(lage); }

    /// <summary>Das System meldet die Lage.</summary>
    public void Verschiebe(Point lage)
    {
        // An unchanged position reports nothing. SetzeLage still counts the command.
        if (Lage == lage) return;

        Lage = lage;
        Melde(new FensterAenderung(FensterAenderungsArt.Lage, Groesse, Skalierung));
    }

    public (DataObject Daten, DragDropEffects Erlaubt)? ZiehenHinaus { get; private set; }

    public int ZiehenHinausAnzahl { get; private set; }

    public bool KannZiehenHinaus { get; set; } = true;

    /// <summary>
    /// Das System kann ein Ziehen hinaus nicht beginnen —
    /// <see cref="ZieheHinausAsync"/> wirft dann.
    /// </summary>
    public bool ZiehenHinausWirft { get; set; }

    /// <summary>
    /// Nimmt das Ziehen an und legt es offen (<see cref="ZiehenHinaus"/>) — sein Ausgang
    /// kommt erst mit <see cref="BeendeZiehenHinaus"/> oder
    /// <see cref="ScheitereZiehenHinaus"/>.
    /// </summary>
    public Task<DragDropEffects> ZieheHinausAsync(DataObject daten, DragDropEffects erlaubt)
    {
        // This throws synchronously and before anything is recorded, so ZiehenHinaus and
        // ZiehenHinausAnzahl stay unchanged.
        if (ZiehenHinausWirft)
            throw new InvalidOperationException("Das System kann das Ziehen nicht beginnen.");

        ZiehenHinaus = (daten, erlaubt);
        ZiehenHinausAnzahl++;
        // Each drag gets its own task. Its outcome comes only from BeendeZiehenHinaus or
        // ScheitereZiehenHinaus.
        _hinaus = new();
        return _hinaus.Task;
    }

    /// <summary>Stellt den Ausgang des offenen Ziehens hinaus fest.</summary>
    public void BeendeZiehenHinaus(DragDropEffects wirkung)
    {
        var hinaus = _hinaus;
        // The field is cleared before the task is completed. TrySetResult may run continuations
        // inline, and a continuation that starts a new drag must not have its task wiped out
        // afterwards. With no open drag, this does nothing.
        _hinaus = null;
        ZiehenHinaus = null;
        hinaus?.TrySetResult(wirkung);
    }

    /// <summary>Läßt das offene Ziehen hinaus mit einem Fehler scheitern.</summary>
    public void ScheitereZiehenHinaus(Exception fehler)
    {
        var hinaus = _hinaus;
        // Same order as in BeendeZiehenHinaus, for the same reason.
        _hinaus = null;
        ZiehenHinaus = null;
        hinaus?.TrySetException(fehler);
    }

    /// <summary>Was die Pipette antwortet, wenn <see cref="BeiPipetteAsync"/> nicht gesetzt ist.</summary>
    public Func<Color?>? BeiPipette { get; set; }

    /// <summary>Was die Pipette antwortet — gewinnt über <see cref="BeiPipette"/>.</summary>
    public Func<Task<Color?>>? BeiPipetteAsync { get; set; }

    public bool HatPipette { get; set; } = true;

    public int Pipettenanfragen { get; private set; }

    bool IPipette.KannWaehlen => HatPipette && !_geschlossen;

    /// <inheritdoc cref="IPipette.WaehleAsync"/>
    /// <remarks>
    /// Eine Anfrage liefert keine Farbe, solange niemand <see cref="BeiPipetteAsync"/>
    /// oder <see cref="BeiPipette"/> setzt.
    /// </remarks>
    Task<Color?> IPipette.WaehleAsync(CancellationToken abbruch)
    {
        // A cancelled or unavailable request returns at once and is not counted.
        if (abbruch.IsCancellationRequested)
            return Task.FromCanceled<Color?>(abbruch);
        if (!HatPipette || _geschlossen)
            return Task.FromResult<Color?>(null);

        Pipettenanfragen++;

        // The async answer wins over the synchronous one. With neither set, the answer is null.
        // Only requests that get this far are counted.
        return BeiPipetteAsync is not null ? BeiPipetteAsync() : Task.FromResult(BeiPipette?.Invoke());
    }

    /// <summary>Ob das System der Anwendung eine Systemleiste gibt.</summary>
    public bool HatSystemleiste { get; set; }

    /// <summary>
    /// Die Menüleiste, die gerade steht (<see cref="IMenueleiste"/>) — null am Anfang
    /// und nach <see cref="IMenueleiste.SetzeMenue"/> mit null.
    /// </summary>
    public Menu? Menueleiste { get; private set; }

    public int Menueleistenmeldungen { get; private set; }

    void IMenueleiste.SetzeMenue(Menu? menue)
    {
        // Every call is counted, including repeats of the same menu and null.
        Menueleistenmeldungen++;
        Menueleiste = menue;
    }

    /// <summary>
    /// Die angenommenen Drucke in Reihenfolge, jeder mit dem für ihn erzeugten PDF.
    /// </summary>
    public List<HeadlessDruck> Gedruckt { get; } = [];

    /// <summary>
    /// Entscheidet, ob ein Druck angenommen wird. Ohne sie (null) wird jeder Druck
    /// abgelehnt.
    /// </summary>
    public Func<Druckauftrag, bool>? BeiDrucken { get; set; }

    bool IDruckdienst.KannDrucken => !_geschlossen;

    /// <inheritdoc cref="IDruckdienst.DruckeAsync"/>
    Task<bool> IDruckdienst.DruckeAsync(Druckauftrag auftrag, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(auftrag);
        if (abbruch.IsCancellationRequested)
            return Task.FromCanceled<bool>(abbruch);
        // A missing BeiDrucken gives null, and null is not true, so the job is refused. A closed
        // window refuses before the callback is asked.
        if (_geschlossen || BeiDrucken?.Invoke(auftrag) != true)
            return Task.FromResult(false);

        // Gelegt und geprüft, bevor das Blatt fällt: ein Fehler wirft, das Blatt
        // ist dann nicht raus — der Weg geht nicht still schief.
        using var ms = new MemoryStream();
        PdfDruck.Schreibe(auftrag, ms, abbruch);
        // This is reached only if Schreibe returned, so a job whose PDF failed never appears in
        // Gedruckt.
        Gedruckt.Add(new(auftrag, ms.ToArray()));
        return Task.FromResult(true);
    }

    /// <summary>
    /// Erzeugt eine <see cref="HeadlessSystemansicht"/> und hält sie in
    /// <see cref="Systemansichten"/> fest.
    /// </summary>
    ISystemansicht? IHostSystemansichten.Erzeuge(Systemansichtsart art)
    {
        // No view is created and nothing is recorded when views are switched off or the window is
        // closed.
        if (!SystemansichtenVerfuegbar || _geschlossen)
            return null;

        var ansicht = HeadlessSystemansicht.Erzeuge(this, art);
        Systemansichten.Add(ansicht);
        return ansicht;
    }

    /// <summary>
    /// Ob <see cref="IHostSystemansichten.Erzeuge"/> eine Ansicht liefert.
    /// </summary>
    public bool SystemansichtenVerfuegbar { get; set; } = true;

    /// <summary>
    /// Die erzeugten Systemansichten, in Erzeugungsreihenfolge.
    /// </summary>
    public List<HeadlessSystemansicht> Systemansichten { get; } = [];

    /// <summary>
    /// Die Antwort auf <see cref="IDateiauswahl.OeffneAsync"/>: bekommt die geprüften
    /// Optionen und liefert die gewählten Dateien.
    /// </summary>
    public Func<DateiOeffnenOptionen, IReadOnlyList<Datei>>? BeiOeffnen { get; set; }

    /// <summary>Die Antwort auf <see cref="IDateiauswahl.SpeichereAsync"/>.</summary>
    public Func<DateiSpeichernOptionen, Datei?>? BeiSpeichern { get; set; }

    /// <summary>Die Antwort auf <see cref="IDateiauswahl.WaehleOrdnerAsync"/>.</summary>
    public Func<OrdnerOptionen, IReadOnlyList<Ordner>>? BeiOrdner { get; set; }

    /// <summary>Die geprüften Optionen aller Dateianfragen, in Reihenfolge (<see cref="IDateiauswahl"/>).</summary>
    public List<object> Dateianfragen { get; } = [];

    bool IDateiauswahl.KannOeffnen => true;
    bool IDateiauswahl.KannSpeichern => true;
    bool IDateiauswahl.KannOrdnerWaehlen => true;

    Task<IReadOnlyList<Datei>> IDateiauswahl.OeffneAsync(DateiOeffnenOptionen optionen, CancellationToken abbruch)
    {
        if (abbruch.IsCancellationRequested)
            return Task.FromCanceled<IReadOnlyList<Datei>>(abbruch);

        // The checked options are recorded, not the ones passed in. A cancelled request records
        // nothing.
        var o = optionen.Geprueft();
        Dateianfragen.Add(o);

        var erhalten = BeiOeffnen?.Invoke(o) ?? [];
        // A missing handler gives an empty list. Without Mehrfach only the first entry is kept:
        // three files returned gives one.
        IReadOnlyList<Datei> ergebnis = o.Mehrfach ? erhalten : [.. erhalten.Take(1)];
        return Task.FromResult(ergebnis);
    }

    Task<Datei?> IDateiauswahl.SpeichereAsync(DateiSpeichernOptionen optionen, CancellationToken abbruch)
    {
        if (abbruch.IsCancellationRequested)
            return Task.FromCanceled<Datei?>(abbruch);

        var o = optionen.Geprueft();
        Dateianfragen.Add(o);

        return Task.FromResult(BeiSpeichern?.Invoke(o));
    }

    Task<IReadOnlyList<Ordner>> IDateiauswahl.WaehleOrdnerAsync(OrdnerOptionen optionen, CancellationToken abbruch)
    {
        if (abbruch.IsCancellationRequested)
            return Task.FromCanceled<IReadOnlyList<Ordner>>(abbruch);

        var o = optionen.Geprueft();
        Dateianfragen.Add(o);

        var erhalten = BeiOrdner?.Invoke(o) ?? [];
        // Same rule as for files: without Mehrfach at most one folder.
        IReadOnlyList<Ordner> ergebnis = o.Mehrfach ? erhalten : [.. erhalten.Take(1)];
        return Task.FromResult(ergebnis);
    }

    public bool ImTaskleiste { get; internal set; } = true;

    public double Skalierung { get; private set; } = 1;

    public string Titel { get; internal set; } = "";

    public Dictionary<string, string> ZwischenablageFormate { get; } = [];

    private readonly List<BarriereEreignis> _barriereProtokoll = [];
    private readonly List<PixelRechteck> _gezeigt = [];
    private readonly Tastaturplan _tastaturplan = new();

    /// <summary>Der zuletzt gemeldete Zeigerumriß (<see cref="IHostCursor"/>).</summary>
    public Cursor Cursor { get; private set; } = Cursors.Arrow;

    internal HeadlessFenster(Size groesse, HeadlessHost? host = null)
    {
        Groesse = groesse;
        _host = host;
    }

    public Size Groesse { get; private set; }

    /// <summary>Die Zeit, die an die Ereignisse geschrieben wird (vom Test vor dem Einspeisen gesetzt).</summary>
    public long Zeit { get; set; }

    /// <summary>Der zuletzt gezeigte Bild-Inhalt (null vor dem ersten <see cref="Takt"/>).</summary>
    public PixelFlaeche? Bild { get; private set; }

    /// <summary>Alle bisher gezeigten Bereiche in Reihenfolge.</summary>
    public IReadOnlyList<PixelRechteck> GezeigteBereiche => _gezeigt;

    public bool BildAngefordert => _angefordert;

    /// <summary>Wie oft das Fenster ein Bild angefordert hat.</summary>
    public int Anforderungen { get; private set; }

    public bool IstSichtbar { get; private set; }

    public WindowState Zustand { get; private set; }

    public IHostWindow? Besitzer { get; private set; }

    public bool IstGesperrt { get; private set; }

    public bool IstAktiv { get; private set; }

    /// <summary>Das Schließ-Kreuz: der Test stellt als <see cref="CancelEventArgs.Cancel"/> fest, was <see cref="FrageSchliessen"/> entscheidet.</summary>
    public event Action<CancelEventArgs>? SchliessenAngefragt;

    /// <summary>Der in <see cref="SetzeBarriere"/> zuletzt bekanntgemachte Baum (null vorher).</summary>
    public Barrierebaum? Barriere { get; private set; }

    /// <summary>
    /// Alle Ereignisse, die der zuletzt bekanntgemachte Baum gemeldet hat, in Reihenfolge.
    /// Überlebt <see cref="SetzeBarriere"/> mit null — der Test prüft, was einem Dienst
    /// zuletzt verraten worden ist.
    /// </summary>
    public IReadOnlyList<BarriereEreignis> BarriereProtokoll => _barriereProtokoll;

    public void SetzeBarriere(Barrierebaum? baum)
    {
        // The old tree is unsubscribed so its later events no longer reach the log. The log itself
        // is kept.
        if (Barriere is not null)
            Barriere.Ereignisse -= Protokolliere;

        Barriere = baum;

        if (baum is not null)
            baum.Ereignisse += Protokolliere;
    }

    /// <summary>
    /// Meldet, daß ein Bildschirmleser da ist: aktiviert den bekanntgemachten Baum.
    /// Ohne gebundenen Baum wirft es.
    /// </summary>
    public void MeldeBildschirmleser()
    {
        var baum = Barriere ?? throw new InvalidOperationException("Das Fenster ist nicht gebunden.");

        baum.Aktiviere();
    }

    /// <summary>Leert das Ereignisprotokoll der Barriere.</summary>
    public void LeereBarriereProtokoll() => _barriereProtokoll.Clear();

    private void Protokolliere(BarriereStand stand, ReadOnlySpan<BarriereEreignis> ereignisse)
    {
        // Events are copied out one by one because the span is only valid during the call.
        foreach (var ereignis in ereignisse)
            _barriereProtokoll.Add(ereignis);
    }

    /// <summary>
    /// Null becomes the empty string, so Titel is never null.
    /// </summary>
    public void SetzeTitel(string titel) => Titel = titel ?? "";

    public void SetzeZustand(WindowState zustand)
    {
        // The same state or a value above Vollbild is ignored without a report. Normal and any
        // other value not named map to Wiederhergestellt.
        if (zustand == Zustand || zustand > WindowState.Vollbild)
            return;

        Zustand = zustand;
        Melde(zustand switch
        {
            WindowState.Minimiert => FensterAenderungsArt.Minimiert,
            WindowState.Maximiert => FensterAenderungsArt.Maximiert,
            WindowState.Vollbild => FensterAenderungsArt.Vollbild,
            _ => FensterAenderungsArt.Wiederhergestellt,
        });
    }

    public void SetzeBesitzer(IHostWindow besitzer) => Besitzer = besitzer;

    public void Sperre(bool gesperrt) => IstGesperrt = gesperrt;

    public void Aktiviere()
    {
        if (_geschlossen || IstAktiv)
            return;

        IstAktiv = true;
        // Melde also sets IstAktiv, so the report and the state stay together.
        Melde(FensterAenderungsArt.Aktiviert);
    }

    /// <summary>
    /// Stellt das Schließ-Kreuz: die Entscheidung, die sonst der Anwender trifft, kommt
    /// aus dem Test (<see cref="SchliessenAngefragt"/>). Ohne <c>Cancel</c> wird das
    /// Fenster geschlossen. Rückgabe: ob es geschlossen ist.
    /// </summary>
    public bool FrageSchliessen()
    {
        // A closed window answers true without raising the event again.
        if (_geschlossen)
            return true;

        var args = new CancelEventArgs();
        SchliessenAngefragt?.Invoke(args);

        // A handler may close the window even while it cancels. The return value reads the flag,
        // not Cancel, so it still says true then.
        if (!args.Cancel)
            Dispose();

        return _geschlossen;
    }

    /// <summary>Der Zwischenablagetext (<see cref="IZwischenablage"/>).</summary>
    public string? ZwischenablageText { get; set; }

    /// <summary>Stellt ein, daß der Lese- und der Schreibweg nichts tun.</summary>
    public bool ZwischenablageVerweigert { get; set; }

    /// <summary>
    /// A refusal hides the stored text but keeps it. Once the refusal is lifted, the old text reads
    /// back.
    /// </summary>
    public string? LeseText() => ZwischenablageVerweigert ? null : ZwischenablageText;

    public bool SchreibeText(ReadOnlySpan<char> text)
    {
        if (ZwischenablageVerweigert) return false;
        ZwischenablageText = new(text);
        // Plain text replaces the whole clipboard, so formats never outlive the text they were
        // written with.
        ZwischenablageFormate.Clear();
        return true;
    }

    public string? LeseFormat(string format) =>
        ZwischenablageVerweigert ? null : ZwischenablageFormate.GetValueOrDefault(format);

    public bool SchreibeFormate(ReadOnlySpan<char> text,
                                IReadOnlyList<(string Format, string Wert)> formate)
    {
        ArgumentNullException.ThrowIfNull(formate);
        // Writing the text first clears all earlier formats. Only then are the new ones added. In
        // the reverse order the new formats would be wiped. For a duplicate format name, the last
        // value wins.
        if (!SchreibeText(text)) return false;

        foreach (var (format, wert) in formate)
            ZwischenablageFormate[format] = wert;

        return true;
    }

    public TexteingabeZustand Texteingabe { get; private set; }

    public int TexteingabeMeldungen { get; private set; }

    /// <summary>
    /// Hält die Meldung fest und zählt sie. Ist eine Tastaturhöhe eingestellt und
    /// meldet der <see cref="Tastaturplan"/> „Zeigen“, hebt sich die Tastatur
    /// (<see cref="SetzeEinzuege"/>).
    /// </summary>
    public void SetzeTexteingabe(TexteingabeZustand zustand)
    {
        Texteingabe = zustand;
        TexteingabeMeldungen++;

        // With a keyboard height of 0, the plan is not told about the state at all, because the
        // second operand is skipped.
        if (TastaturHoehe > 0 && _tastaturplan.Melde(in zustand) == Tastaturschritt.Zeigen)
            SetzeEinzuege(_sicher, new(0, 0, 0, TastaturHoehe));
    }

    /// <summary>Die Einzüge aus sicherem Bereich und Tastatur, auf die Größe begrenzt (<see cref="IHostEinzuege"/>).</summary>
    public Fenstereinzuege Einzuege => Fenstereinzuege.Begrenzt(_sicher, _tastatur, Groesse);

    /// <inheritdoc cref="IHostEinzuege.TastaturHoehe"/>
    public double TastaturHoehe { get; set; }

    /// <summary>Ob die Tastatur offen ist (<see cref="Tastaturplan"/>).</summary>
    public bool TastaturOffen => TastaturHoehe > 0 && _tastaturplan.Offen;

    /// <summary>
    /// Stellt das sichere und das Tastaturmaß ein (<see cref="IHostEinzuege"/>) — meldet
    /// <see cref="FensterAenderungsArt.Einzuege"/> nur, wenn sich die Einzüge ändern.
    /// </summary>
    public void SetzeEinzuege(Thickness sicher, Thickness tastatur)
    {
        // The comparison uses the limited insets. A change that the limit to Groesse swallows
        // reports nothing.
        var vorher = Einzuege;
        _sicher = sicher;
        _tastatur = tastatur;

        if (Einzuege != vorher)
            Melde(new FensterAenderung(FensterAenderungsArt.Einzuege, Groesse, Skalierung));
    }

    private Thickness _sicher, _tastatur;

    public int CursorMeldungen { get; private set; }

    /// <summary>Nimmt den Umriß an und zählt die Meldung.</summary>
    public void SetzeCursor(Cursor cursor)
    {
        ArgumentNullException.ThrowIfNull(cursor);
        Cursor = cursor;
        CursorMeldungen++;
    }

    /// <summary>
    /// Stellt einen Text in Arbeit (<see cref="EingabeArt.KompositionBeginn"/> vor dem
    /// ersten, <c>KompositionFortschritt</c> danach), bis der Test ihn mit
    /// <see cref="BeendeKomposition"/> festsetzt. <paramref name="cursor"/> ist die
    /// Stelle im Text.
    /// </summary>
    public void Komponiere(string text, int cursor = -1)
    {
        // The first call opens with an empty KompositionBeginn (cursor -1) before the text. Later
        // calls only send KompositionFortschritt.
        if (!_komponiert)
        {
            var neu = EingabeEreignis.Komposition(EingabeArt.KompositionBeginn, "", -1, Zeit);
            Gib(in neu);
        }
        _komponiert = true;

        var aendert = EingabeEreignis.Komposition(EingabeArt.KompositionFortschritt, text, cursor, Zeit);
        Gib(in aendert);
    }

    /// <summary>
    /// Schließt die Komposition mit <paramref name="ergebnis"/> ab
    /// (<see cref="EingabeArt.KompositionEnde"/>).
    /// </summary>
    public void BeendeKomposition(string ergebnis)
    {
        // BeendeKomposition without an earlier Komponiere still sends KompositionEnde. The next
        // Komponiere then opens a new composition.
        _komponiert = false;
        var endet = EingabeEreignis.Komposition(EingabeArt.KompositionEnde, ergebnis, -1, Zeit);
        Gib(in endet);
    }

    /// <summary>Die Eingabe, die der Test einspeist.</summary>
    public event Action<EingabeEreignis>? Eingabe;

    /// <summary>Die Meldung, die der Test stellt.</summary>
    public event Action<FensterAenderung>? Geaendert;

    /// <summary>Der Bildtakt, den der Test vorgibt (<see cref="Takt"/>).</summary>
    public event Action<long>? BildTakt;

    /// <summary>Übernimmt das gezeigte Bild und zeichnet die geänderten Bereiche auf.</summary>
    public void ZeigeBereiche(ReadOnlySpan<PixelRechteck> geaendert, PixelFlaeche flaeche)
    {
        ArgumentNullException.ThrowIfNull(flaeche);
        Bild = flaeche;
        foreach (var r in geaendert)
            _gezeigt.Add(r);
    }

    public void FordereBildAn()
    {
        if (_geschlossen) return;
        // Every call is counted, even while a request is already pending. Three requests before
        // one tick give Anforderungen 3 but only one cycle.
        Anforderungen++;
        _angefordert = true;
    }

    public void Zeige() => IstSichtbar = true;

    /// <summary>Leert die Aufzeichnung der gezeigten Bereiche.</summary>
    public void LeereProtokoll() => _gezeigt.Clear();

    /// <summary>
    /// Der Bildtakt: wenn das Fenster ein Bild angefordert hat, löst der Host einen
    /// Zyklus aus (<see cref="BildAngefordert"/> wird geleert, <see cref="BildTakt"/>
    /// meldet die Zeit). Rückgabe: ob ein Zyklus lief.
    /// <para>Vorher fragt er den <see cref="Tastaturplan"/>, ob die Tastatur sich
    /// verbirgt — auch ohne Anforderung.</para>
    /// </summary>
    public bool Takt()
    {
        // The keyboard plan is asked on every tick, even without a frame request. Hiding keeps the
        // safe inset and only drops the keyboard part.
        if (_tastaturplan.Pruefe() == Tastaturschritt.Verbergen)
            SetzeEinzuege(_sicher, default);

        if (!_angefordert)
            return false;

        // The request is cleared before BildTakt runs. A handler that asks for another frame
        // inside the cycle keeps that request for the next Takt, and that is what keeps
        // TakteBisRuhe going.
        _angefordert = false;
        BildTakt?.Invoke(Zeit);
        return true;
    }

    /// <summary>Takt für Takt, bis niemand mehr eine Wiederholung anfordert — für selbst animierten Inhalt. Rückgabe: die Zahl der Züge.</summary>
    public int TakteBisRuhe(int schrittMs = 16, int maxTakte = 10000)
    {
        var n = 0;
        // The limit is checked before Takt, so Takt never runs past maxTakte. Each cycle advances
        // Zeit afterwards: three cycles at 16 ms return 3 and add 48. A result equal to maxTakte
        // means the content never came to rest.
        while (n < maxTakte && Takt())
        {
            n++;
            Zeit += schrittMs;
        }
        return n;
    }

    public void SetzeGroesse(Size groesse)
    {
        var vorher = Einzuege;
        // The size is limited first, so Groesse can differ from the argument. Size is always
        // reported, even when unchanged. Insets are reported only if the new size changes their
        // limited value.
        Groesse = new FensterOptionen("", groesse.Width, groesse.Height).BegrenzteGroesse;
        Melde(new FensterAenderung(FensterAenderungsArt.Groesse, Groesse, Skalierung));

        if (Einzuege != vorher)
            Melde(new FensterAenderung(FensterAenderungsArt.Einzuege, Groesse, Skalierung));
    }

    public void SetzeSkalierung(double skalierung)
    {
        // Non-finite, zero or negative values fall back to 1, and everything else is clamped. For
        // example, 0 gives 1, 0.1 gives 0.25 and 40 gives 16. The change is always reported.
        Skalierung = Plattformmass.Begrenze(skalierung);
        Melde(new FensterAenderung(FensterAenderungsArt.Skalierung, Groesse, Skalierung));
    }

    /// <summary>Meldet eine Änderung an das Fenster (als wäre sie vom System gekommen) und aktualisiert den Zustand.</summary>
    public void Melde(FensterAenderungsArt art)
    {
        switch (art)
        {
            case FensterAenderungsArt.Aktiviert:
                IstAktiv = true;
                break;
            case FensterAenderungsArt.Deaktiviert:
                IstAktiv = false;
                break;
            case FensterAenderungsArt.Minimiert:
                Zustand = WindowState.Minimiert;
                break;
            case FensterAenderungsArt.Maximiert:
                Zustand = WindowState.Maximiert;
                break;
            case FensterAenderungsArt.Wiederhergestellt:
                Zustand = WindowState.Normal;
                break;
            case FensterAenderungsArt.Vollbild:
                Zustand = WindowState.Vollbild;
                break;
            // The image is dropped before the report goes out. The keyboard is reset only after
            // it.
            case FensterAenderungsArt.Verborgen:
                // Ein verborgenes Fenster hält kein gezeigtes Bild.
                Bild = null;
                break;
        }

        Melde(new FensterAenderung(art, Groesse, Skalierung));

        if (art == FensterAenderungsArt.Verborgen)
        {
            // Und keinen Texteingang: die Tastatur verschwindet mit ihm.
            _tastaturplan.Zuruecksetzen();
            SetzeEinzuege(_sicher, default);
        }
    }

    /// <summary>Speist eine fertige Eingabe in das Fenster ein (was der Host sonst aus den Systemereignissen bildet).</summary>
    public void Gib(in EingabeEreignis e)
    {
        // Input is dropped, not queued, while the window is closed or locked.
        if (!_geschlossen && !IstGesperrt)
            Eingabe?.Invoke(e);
    }

    private void Melde(FensterAenderung aenderung)
    {
        if (!_geschlossen)
            Geaendert?.Invoke(aenderung);
    }

    // ── komfortable Synthese ────────────────────────────────────────

    private ZeigerTasten _tasten;
    private bool _komponiert;

    public void Bewege(Point lage, ModifierKeys mod = ModifierKeys.None)
    {
        // A move carries the buttons currently held and changes none.
        var e = EingabeEreignis.Zeiger(EingabeArt.ZeigerBewegt, 1, ZeigerArt.Maus, lage, _tasten, ZeigerTasten.Nichts, mod, Zeit, druck: 0.5f);
        Gib(in e);
    }

    public void Druecke(Point lage, ZeigerTasten taste = ZeigerTasten.Links, ModifierKeys mod = ModifierKeys.None)
    {
        // Buttons accumulate, so pressing Rechts while Links is held reports both as held.
        // LasseLos removes only the button named.
        _tasten |= taste;
        var e = EingabeEreignis.Zeiger(EingabeArt.ZeigerGedrueckt, 1, ZeigerArt.Maus, lage, _tasten, taste, mod, Zeit, druck: 0.5f);
        Gib(in e);
    }

    public void LasseLos(Point lage, ZeigerTasten taste = ZeigerTasten.Links, ModifierKeys mod = ModifierKeys.None)
    {
        _tasten &= ~taste;
        var e = EingabeEreignis.Zeiger(EingabeArt.ZeigerLosgelassen, 1, ZeigerArt.Maus, lage, _tasten, taste, mod, Zeit);
        Gib(in e);
    }

    /// <summary>Klick: bewegen, drücken, loslassen.</summary>
    public void Klicke(Point lage, ZeigerTasten taste = ZeigerTasten.Links)
    {
        Bewege(lage);
        Druecke(lage, taste);
        LasseLos(lage, taste);
    }

    public void Rad(Point lage, double radY, double radX = 0, ModifierKeys mod = ModifierKeys.None)
    {
        var e = EingabeEreignis.Rad(1, lage, radX, radY, mod, Zeit);
        Gib(in e);
    }

    public void Beruehre(EingabeArt art, uint finger, Point lage)
    {
        // For touch, a release reports no held button and a move reports no changed button.
        // Everything else counts as Links on the given finger.
        var e = EingabeEreignis.Zeiger(art, finger, ZeigerArt.Beruehrung, lage,
            art == EingabeArt.ZeigerLosgelassen ? ZeigerTasten.Nichts : ZeigerTasten.Links,
            art == EingabeArt.ZeigerBewegt ? ZeigerTasten.Nichts : ZeigerTasten.Links,
            ModifierKeys.None, Zeit, 0.5f);
        Gib(in e);
    }

    /// <summary>Die Zurück-Geste (Wischen von der Kante) als Eingabe.</summary>
    public void Zurueck()
    {
        var e = EingabeEreignis.Zurueck(zeit: Zeit);
        Gib(in e);
    }

    /// <summary>Wie oft das Fenster die Zurück-Geste ausgeschlagen hat (<see cref="IHostZurueck"/>).</summary>
    public int ZurueckUnbehandeltAnzahl { get; private set; }

    /// <summary>
    /// Das Fenster schlägt die Geste aus (<see cref="IHostZurueck"/>): sie wird gezählt,
    /// dann wird wie beim Schließ-Kreuz gefragt (<see cref="FrageSchliessen"/>).
    /// </summary>
    public void ZurueckUnbehandelt()
    {
        ZurueckUnbehandeltAnzahl++;
        // The gesture is counted even when the window is already closed.
        FrageSchliessen();
    }

    /// <summary>Drückt eine Taste und läßt sie wieder los.</summary>
    public void Taste(Key key, ModifierKeys mod = ModifierKeys.None)
    {
        var herunter = EingabeEreignis.Taste(true, key, mod, false, Zeit);
        Gib(in herunter);
        var hoch = EingabeEreignis.Taste(false, key, mod, false, Zeit);
        Gib(in hoch);
    }

    /// <summary>Tippt einen Text zeichenweise (über <see cref="EingabeEreignis.Text"/>).</summary>
    public void Tippe(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The text is split by runes, so a surrogate pair becomes one event, not two. Ill-formed
        // UTF-16 yields the replacement rune.
        foreach (var r in text.EnumerateRunes())
        {
            var e = EingabeEreignis.Text(r, zeit: Zeit);
            Gib(in e);
        }
    }

    /// <summary>Das zuletzt gemalte Bild als PNG (für Bildtests).</summary>
    public void SpeicherePng(Stream ziel)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        // Bild is also null again after Verborgen, so this throws then as well.
        PngDatei.Schreibe(Bild ?? throw new InvalidOperationException("Es wurde noch kein Bild gezeigt (Takt fehlt)."), ziel);
    }

    private readonly HeadlessHost? _host;
    private bool _geschlossen, _angefordert;
    private TaskCompletionSource<DragDropEffects>? _hinaus;

    public void Dispose()
    {
        if (_geschlossen)
            return;

        // The flag goes up before the host is told. From this point Gib, Melde and FordereBildAn
        // do nothing, so nothing done during Geschlossen can feed input or request frames.
        _geschlossen = true;
        _angefordert = false;
        _tastaturplan.Zuruecksetzen();
        _host?.Geschlossen(this);
        // Geaendert is raised directly here because Melde is already silent once the flag is set.
        // This is the only way the Geschlossen report reaches listeners.
        Geaendert?.Invoke(new(FensterAenderungsArt.Geschlossen, Groesse, Skalierung));
    }
}
