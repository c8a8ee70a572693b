/*
 * Tests three rule sets over flat node lists that link by id: BarriereStand checks ids and answers
 * hit tests and child positions, BarriereKnoten.Unterschiede reports which property groups
 * changed, and BarriereTabelle resolves tables, headers, rows and cells from roles, positions and
 * grid ids. Every node comes from K, which fills all properties with neutral values so each case
 * sets only the fields it checks.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Media;
using R = Wellavik.UI.Automation.AutomationRolle;

namespace Wellavik.UI.Hosts.Tests;

public class BarriereRegelnTests
{
    [Fact]
    public void StandPrueftKennungenUndFindetKnoten()
    {
        // A zero root id is allowed; a zero or repeated id elsewhere is not.
        Assert.Throws<ArgumentException>(() => BarriereStand.Erzeuge(K(0), [K(0)]));
        Assert.Throws<ArgumentException>(() => BarriereStand.Erzeuge(K(0), [K(1), K(1)]));
        // The count includes the root: 1 root plus 9999 children gives 10000 nodes and is
        // accepted, while 10000 children (10001 nodes) throws on the next line.
        Assert.Equal(10000, BarriereStand.Erzeuge(K(0), Enumerable.Range(1, 9999).Select(i => K(i))).Anzahl);
        Assert.Throws<ArgumentException>(() => BarriereStand.Erzeuge(K(0), Enumerable.Range(1, 10000).Select(i => K(i))));

        // Rectangles are x, y, width, height. Nodes 1 and 2 overlap on 40..50 in both axes, child
        // 9 has no node, and node 3 lists itself as its own child.
        var stand = BarriereStand.Erzeuge(K(0, kinder: [1, 2, 9], rechteck: new(0, 0, 100, 100)), [
            K(1, rechteck: new(0, 0, 50, 50), kinder: [3]),
            K(2, rechteck: new(40, 40, 50, 50)),
            K(3, eltern: 1, rechteck: new(0, 0, 10, 10), kinder: [3])]);
        // The later sibling wins on overlap, a missing child id is skipped and a self cycle ends.
        Assert.Equal([2, 3, 0], new Point[] { new(45, 45), new(5, 5), new(95, 5) }.Select(p => stand.KnotenBei(p).Id));
        // Node 3 is index 0 in node 1's children. Parent 42 does not exist and node 2 has no
        // children, so both give -1.
        Assert.Equal([0, -1, -1], new[] { stand.Knoten(3)!, K(5, eltern: 42), K(5, eltern: 2) }.Select(stand.StelleImEltern));
    }

    [Fact]
    public void UnterschiedeNennenDieGeaendertenGruppen()
    {
        var alt = K(1);
        // The same ids in another order still change the selection.
        Assert.Equal([BarriereEigenschaft.Keine, BarriereEigenschaft.Auswahl], [K(1).Unterschiede(alt), K(1, gewaehlt: [2, 1]).Unterschiede(K(1, gewaehlt: [1, 2]))]);
        (BarriereKnoten Neu, BarriereEigenschaft Art)[] faelle =
        [
            (K(1, meldung: false), BarriereEigenschaft.Rolle),
            (K(1, live: AutomationLiveSetting.Polite), BarriereEigenschaft.Zustand),
            (K(1, nurLesen: true), BarriereEigenschaft.Wert),
            (K(1, bereich: new(0, 0, 0, 1, 0, false)), BarriereEigenschaft.Bereich),
            (K(1, gitter: 7), BarriereEigenschaft.Satz),
            (K(1, name: "n", rechteck: new(0, 0, 1, 1)), BarriereEigenschaft.Name | BarriereEigenschaft.Rechteck),
        ];
        // Each case differs from a plain K(1) only in the named fields, and the expected value is
        // the full flag set for those fields.
        Assert.All(faelle, f => Assert.Equal(f.Art, f.Neu.Unterschiede(alt)));
    }

    [Fact]
    public void TabelleFindetKoepfeZeilenUndZellen()
    {
        // Cells point to their table through GitterId. Headers and rows carry 1-based
        // PositionImSatz, and cells carry 0-based Zeile and Spalte. Node 20 is a Reihe with four
        // rows and no headers.
        var tabelle = K(1, rolle: R.Tabelle, kinder: [2, 3, 4, 5], zeilen: 2);
        var stand = BarriereStand.Erzeuge(K(0, kinder: [1, 20]), [
            tabelle,
            K(2, 1, R.Spaltenkopf, pos: 1), K(3, 1, R.Spaltenkopf, pos: 2),
            K(4, 1, R.Zeile, [6, 7], pos: 1), K(5, 1, R.Zeile, [8], pos: 2),
            K(6, 4, R.TabellenElement, zeile: 0, spalte: 0, gitter: 1),
            K(7, 4, R.TabellenElement, zeile: 0, spalte: 1, gitter: 1),
            K(8, 5, R.TabellenElement, zeile: 1, spalte: 0, gitter: 1),
            K(20, 0, R.Reihe, [21], zeilen: 4), K(21, 20, R.TabellenElement, gitter: 20)]);
        var n = stand.Knoten;
        // The table itself, a column header, a row and a cell all resolve to the same table node.
        Assert.All(new[] { 1, 2, 5, 8 }, id => Assert.Same(tabelle, BarriereTabelle.TabelleVon(stand, n(id)!)));
        // A cell whose grid is no table, and a node of another role, have none.
        Assert.All(new[] { 21, 20 }, id => Assert.Null(BarriereTabelle.TabelleVon(stand, n(id)!)));

        List<BarriereKnoten> koepfe = [tabelle];
        // Koepfe appends to the list it is given and does not clear it, so the table stays first
        // and the two headers follow.
        Assert.Equal(2, BarriereTabelle.Koepfe(stand, tabelle, koepfe));
        Assert.Equal([1, 2, 3], koepfe.Select(k => k.Id));
        // Cell 7 has 0-based column 1, which matches the header at position 2, so the result is
        // node 3. Row 4 has no column and gets no header.
        Assert.Same(n(3), BarriereTabelle.Kopf(stand, n(7)!));
        Assert.Null(BarriereTabelle.Kopf(stand, n(4)!));
        Assert.Null(BarriereTabelle.KopfDerSpalte(stand, tabelle, -1));
        // Row index 1 is 0-based and matches the row at position 2, so the result is node 5.
        Assert.Same(n(5), BarriereTabelle.Zeile(stand, tabelle, 1));
        Assert.Same(n(8), BarriereTabelle.Zelle(stand, tabelle, 1, 0));
        Assert.Null(BarriereTabelle.Zelle(stand, tabelle, 1, 1));
        // Row 5 gives position 2 minus 1, cell 8 gives its Zeile of 1, and the table itself gives
        // -1.
        Assert.Equal([1, 1, -1], new[] { n(5)!, n(8)!, tabelle }.Select(BarriereTabelle.Zeilennummer));
        // The table's ZeilenAnzahl of 2 with headers is expected to give 3. Node 20's 4 without
        // headers stays 4.
        Assert.Equal((3, 4), (BarriereTabelle.ZeilenMitKopf(stand, tabelle), BarriereTabelle.ZeilenMitKopf(stand, n(20)!)));
        // Addiere saturates at int.MaxValue instead of wrapping to a negative value.
        Assert.Equal(int.MaxValue, BarriereTabelle.Addiere(int.MaxValue, 1));
    }

    /// <summary>
    /// Zeile and Spalte default to -1 for no row or column, and Kennwort is always false.
    /// </summary>
    private static BarriereKnoten K(int id, int eltern = 0, R rolle = R.Text, int[]? kinder = null,
        Rect rechteck = default, int pos = 0, int zeile = -1, int spalte = -1, int gitter = 0, int zeilen = 0, int[]? gewaehlt = null,
        bool meldung = true, bool nurLesen = false, AutomationLiveSetting live = default, string name = "",
        BarriereBereich bereich = default) => new()
    {
        Id = id, ElternId = eltern, Rolle = rolle, Kindkennungen = kinder ?? [], Rechteck = rechteck, PositionImSatz = pos,
        Zeile = zeile, Spalte = spalte, GitterId = gitter, ZeilenAnzahl = zeilen, Gewaehltkennungen = gewaehlt ?? [],
        Meldung = meldung, Kennwort = false, WertNurLesen = nurLesen, Live = live, Name = name, Bereich = bereich,
        Zustand = default, Muster = default, Ausrichtung = default, Umschaltzustand = default, Klappzustand = default,
        Bildlauf = default, Text = default,
    };
}
