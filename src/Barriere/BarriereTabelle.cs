namespace Wellavik.UI.Hosts.Barriere;

/// <summary>
/// Die Weg-Helfer der Tabelle in Knotenform: von einer Zelle, einer Zeile oder
/// einem Spaltenkopf zur ganzen Tabelle hoch und von dort wieder auf das
/// gefragte Stueck herunter.
/// </summary>
public static class BarriereTabelle
{
    // Die Tabelle zu einem Knoten: die Tabelle selbst, bei einer Zelle ihr Gitter,
    // bei einer Zeile oder einem Spaltenkopf die Eltern. Ist das keine Tabelle,
    // kommt null als Antwort.
    public static BarriereKnoten TabelleVon(BarriereStand stand, BarriereKnoten knoten)
    {
        ArgumentNullException.ThrowIfNull(stand);
        ArgumentNullException.ThrowIfNull(knoten);
        var tabelle = knoten.Rolle switch
        {
            Automation.AutomationRolle.Tabelle => knoten,
            Automation.AutomationRolle.TabellenElement => stand.Knoten(knoten.GitterId),
            Automation.AutomationRolle.Zeile or Automation.AutomationRolle.Spaltenkopf => stand.Knoten(knoten.ElternId),
            _ => null,
        };
        // A cell or row whose parent or grid is not a table yields null here, so callers never get
        // a non-table node back.
        return tabelle is { Rolle: Automation.AutomationRolle.Tabelle } ? tabelle : null;
    }

    // Ob unter den Kindern der Tabelle ein Spaltenkopf ist.
    public static bool HatKoepfe(BarriereStand stand, BarriereKnoten tabelle)
    {
        ArgumentNullException.ThrowIfNull(stand);
        ArgumentNullException.ThrowIfNull(tabelle);
        // Children that do not resolve in this state are skipped, since the pattern match rejects
        // null.
        foreach (var id in tabelle.Kinder)
        {
            var kind = stand.Knoten(id);
            if (kind is { Rolle: Automation.AutomationRolle.Spaltenkopf })
            { return true; }
        }
        return false;
    }

    // Haengt alle Spaltenkoepfe der Tabelle in der Reihenfolge ihrer Kinder an
    // das Ziel an und gibt ihre Zahl zurueck.
    public static int Koepfe(BarriereStand stand, BarriereKnoten tabelle, System.Collections.Generic.List<BarriereKnoten> ziel)
    {
        ArgumentNullException.ThrowIfNull(stand);
        ArgumentNullException.ThrowIfNull(tabelle);
        ArgumentNullException.ThrowIfNull(ziel);
        // The count covers only headers added in this call; entries already in the list are left
        // alone and not counted.
        var anzahl = 0;
        foreach (var id in tabelle.Kinder)
        {
            var kind = stand.Knoten(id);
            if (kind is { Rolle: Automation.AutomationRolle.Spaltenkopf })
            { ziel.Add(kind); anzahl++; }
        }
        return anzahl;
    }

    // Der Spaltenkopf zu einer Zelle, oder null, wenn der Knoten keine Zelle einer
    // Tabelle ist.
    public static BarriereKnoten Kopf(BarriereStand stand, BarriereKnoten zelle)
    {
        ArgumentNullException.ThrowIfNull(stand);
        ArgumentNullException.ThrowIfNull(zelle);
        var tabelle = zelle.Rolle is Automation.AutomationRolle.TabellenElement ? TabelleVon(stand, zelle) : null;
        return tabelle is null ? null : KopfDerSpalte(stand, tabelle, zelle.Spalte);
    }

    // Der Spaltenkopf zu einer Spalte, 0-basiert, gefunden ueber seine Position
    // im Satz.
    public static BarriereKnoten KopfDerSpalte(BarriereStand stand, BarriereKnoten tabelle, int spalte)
    {
        ArgumentNullException.ThrowIfNull(stand);
        ArgumentNullException.ThrowIfNull(tabelle);
        // Position in the set is 1-based, so column 0 matches the header whose position is 1;
        // negative columns never match.
        if (spalte < 0) { return null; }
        foreach (var id in tabelle.Kinder)
        {
            var kind = stand.Knoten(id);
            // The first header with that position wins if two share it.
            if (kind is { Rolle: Automation.AutomationRolle.Spaltenkopf } && kind.PositionImSatz == spalte + 1)
            { return kind; }
        }
        return null;
    }

    // Die Zeile der Tabelle zu einer Zeilennummer, 0-basiert, gefunden ueber ihre
    // Position im Satz.
    public static BarriereKnoten Zeile(BarriereStand stand, BarriereKnoten tabelle, int zeile)
    {
        ArgumentNullException.ThrowIfNull(stand);
        ArgumentNullException.ThrowIfNull(tabelle);
        if (zeile < 0) { return null; }
        foreach (var id in tabelle.Kinder)
        {
            var kind = stand.Knoten(id);
            if (kind is { Rolle: Automation.AutomationRolle.Zeile } && kind.PositionImSatz == zeile + 1)
            { return kind; }
        }
        return null;
    }

    // Eine einzelne Zelle an einer Stelle: in der passenden Zeile die Zelle mit
    // derselben Zeilen- und Spaltennummer.
    public static BarriereKnoten Zelle(BarriereStand stand, BarriereKnoten tabelle, int zeile, int spalte)
    {
        ArgumentNullException.ThrowIfNull(stand);
        ArgumentNullException.ThrowIfNull(tabelle);
        // Only rows of the matching position are searched, and inside them the cell must carry the
        // same 0-based row and column, e.g. row 2, column 1 needs a row at position 3.
        if (zeile < 0 || spalte < 0) { return null; }
        foreach (var id in tabelle.Kinder)
        {
            var kind = stand.Knoten(id);
            if (kind is not { Rolle: Automation.AutomationRolle.Zeile } || kind.PositionImSatz != zeile + 1)
            { continue; }
            foreach (var zelleId in kind.Kinder)
            {
                var zelle = stand.Knoten(zelleId);
                if (zelle is { Rolle: Automation.AutomationRolle.TabellenElement } && zelle.Zeile == zeile && zelle.Spalte == spalte)
                { return zelle; }
            }
        }
        return null;
    }

    // Die Zeilennummer eines Knotens, 0-basiert: bei einer Zeile aus ihrer Position
    // im Satz, bei einer Zelle ihre eigene, sonst -1.
    public static int Zeilennummer(BarriereKnoten knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        return knoten.Rolle switch
        {
            Automation.AutomationRolle.Zeile => knoten.PositionImSatz - 1,
            Automation.AutomationRolle.TabellenElement => knoten.Zeile,
            _ => -1,
        };
    }

    // Die Zeilen der Tabelle, eine mehr, wenn sie Spaltenkoepfe hat.
    public static int ZeilenMitKopf(BarriereStand stand, BarriereKnoten tabelle)
        => Addiere(tabelle.ZeilenAnzahl, HatKoepfe(stand, tabelle) ? 1 : 0);

    // Zwei Zahlen zusammenzaehlen, nach oben bei int.MaxValue begrenzt.
    public static int Addiere(int a, int b)
        => (int)Math.Min((long)a + b, int.MaxValue);
}
