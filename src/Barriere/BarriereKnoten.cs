using System;
using System.Collections.Generic;
using System.Linq;
using Wellavik.UI.Automation;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Barriere;

/// <summary>
/// Ein Knoten der Bedienungshilfenschicht in einem <see cref="BarriereStand"/>.
/// </summary>
public sealed class BarriereKnoten
{
    /// <summary>Die Kennung des Knotens.</summary>
    public required int Id { get; init; }

    /// <summary>Die Kennung des <c>Eltern</c>-Knotens.</summary>
    public required int ElternId { get; init; }

    /// <summary>Die <c>Kinder</c>-Kennungen in Reihenfolge, leer in einem Blatt.</summary>
    public ReadOnlySpan<int> Kinder => KinderFeld;

    /// <summary>
    /// Backing array for Kinder; it is never null, so a leaf yields an empty span and callers need
    /// no null check.
    /// </summary>
    internal int[] KinderFeld = [];

    /// <summary>Die Kinder-Kennungen, nur bei der Erzeugung.</summary>
    public IEnumerable<int> Kindkennungen
    {
        // Copies the sequence into an array once at creation, so later changes to the caller's
        // collection never reach the node.
        init => KinderFeld = value.ToArray();
    }

    /// <summary>Die Rolle des Knotens.</summary>
    public required AutomationRolle Rolle { get; init; }

    /// <summary>Ob der Knoten angesagt wird.</summary>
    public required bool Meldung { get; init; }

    /// <summary>Der veränderliche Zustand.</summary>
    public required AutomationZustand Zustand { get; init; }

    /// <summary>Die Muster des Knotens.</summary>
    public required BarriereMuster Muster { get; init; }

    /// <summary>Ob der Knoten einer <c>Kennwort</c>-Eingabe gehört.</summary>
    public required bool Kennwort { get; init; }

    /// <summary>Die Dringlichkeit von Ansagen des Knotens.</summary>
    public required AutomationLiveSetting Live { get; init; }

    /// <summary>Die angegebene Ausrichtung.</summary>
    public required AutomationOrientation Ausrichtung { get; init; }

    /// <summary>
    /// Die Ausrichtung eines Teilers; ohne angegebene Ausrichtung folgt sie dem <see cref="Rechteck"/>.
    /// Bei anderen Rollen <see cref="AutomationOrientation.Unbekannt"/>.
    /// </summary>
    public AutomationOrientation TeilerAusrichtung =>
        Rolle == AutomationRolle.Teiler
            ? (Ausrichtung == AutomationOrientation.Unbekannt
                ? (Rechteck.IsEmpty
                    ? AutomationOrientation.Unbekannt
                    : (Rechteck.Width > Rechteck.Height ? AutomationOrientation.Waagrecht : AutomationOrientation.Senkrecht))
                : Ausrichtung)
            : AutomationOrientation.Unbekannt;

    /// <summary>Die Fläche des Knotens.</summary>
    public required Rect Rechteck { get; init; }

    /// <summary>Der Name des Knotens.</summary>
    public string Name { get; init; } = "";

    /// <summary>Der Hilfetext des Knotens.</summary>
    public string Hilfetext { get; init; } = "";

    /// <summary>Der Wert als Text.</summary>
    public string Wert { get; init; } = "";

    /// <summary>Ob <see cref="Wert"/> nur gelesen werden kann.</summary>
    public required bool WertNurLesen { get; init; }

    /// <summary>Der Umschaltzustand.</summary>
    public required ToggleState Umschaltzustand { get; init; }

    /// <summary>Der Klappzustand.</summary>
    public required ExpandCollapseState Klappzustand { get; init; }

    /// <summary>Bei den Bereichsrollen.</summary>
    public required BarriereBereich Bereich { get; init; }

    /// <summary>Bei <see cref="AutomationRolle.Bildlauf"/>.</summary>
    public required BarriereBildlauf Bildlauf { get; init; }

    /// <summary>Bei den Textrollen.</summary>
    public required BarriereText Text { get; init; }

    /// <summary>Die Ebene des Knotens.</summary>
    public int Ebene { get; init; }

    /// <summary>Die Stelle des Knotens unter seinen Gleichrangigen.</summary>
    public int PositionImSatz { get; init; }

    /// <summary>Die Anzahl aller Gleichrangigen.</summary>
    public int SatzGroesse { get; init; }

    /// <summary>Die Zeile im Gitter, <c>-1</c> außerhalb.</summary>
    public int Zeile { get; init; } = -1;

    /// <summary>Die Spalte im Gitter, <c>-1</c> außerhalb.</summary>
    public int Spalte { get; init; } = -1;

    /// <summary>Id des umschließenden Gitter-Knotens.</summary>
    public int GitterId { get; init; }

    /// <summary>Die Zeilenanzahl des umschließenden Gitters.</summary>
    public int ZeilenAnzahl { get; init; }

    /// <summary>Die Spaltenanzahl des umschließenden Gitters.</summary>
    public int SpaltenAnzahl { get; init; }

    /// <summary>Ob mehrere Einträge gewählt sein können.</summary>
    public bool Mehrfachauswahl { get; init; }

    /// <summary>Ob eine Auswahl erforderlich ist.</summary>
    public bool AuswahlPflicht { get; init; }

    /// <summary>Die Kennung der Auswahl, zu der der Knoten gehört.</summary>
    public int AuswahlBehaelterId { get; init; }

    /// <summary>Die Kennungen der gewählten Knoten.</summary>
    public ReadOnlySpan<int> Gewaehlt => GewaehltFeld;

    /// <summary>
    /// Backing array for Gewaehlt; starts empty so the span comparison in Unterschiede works on
    /// nodes without a selection.
    /// </summary>
    internal int[] GewaehltFeld = [];

    /// <summary>Wie <see cref="Gewaehlt"/>, nur bei der Erzeugung.</summary>
    public IEnumerable<int> Gewaehltkennungen
    {
        // Copied at creation like Kindkennungen, so the selection stays fixed for the life of the
        // snapshot.
        init => GewaehltFeld = value.ToArray();
    }

    /// <summary>
    /// Die Eigenschaften, in denen der Knoten vom früheren Stand abweicht,
    /// <see cref="BarriereEigenschaft.Keine"/>, wenn nichts abweicht.
    /// </summary>
    internal BarriereEigenschaft Unterschiede(BarriereKnoten alt)
    {
        // Collects every changed property group as flags; several groups can be set together in
        // one result.
        BarriereEigenschaft art = BarriereEigenschaft.Keine;
        // Meldung is reported with the role, so a node becoming announced or silent raises a role
        // change.
        if (Rolle != alt.Rolle || Meldung != alt.Meldung)
        {
            art |= BarriereEigenschaft.Rolle;
        }

        if (Name != alt.Name)
        {
            art |= BarriereEigenschaft.Name;
        }

        if (Hilfetext != alt.Hilfetext)
        {
            art |= BarriereEigenschaft.Hilfetext;
        }

        // Password flag, patterns and orientation count as state, so a change to any of them
        // yields one Zustand flag.
        if (Zustand != alt.Zustand || Kennwort != alt.Kennwort || Muster != alt.Muster
            || Ausrichtung != alt.Ausrichtung)
        {
            art |= BarriereEigenschaft.Zustand;
        }

        // A change in read-only status alone also reports a value change, even when the text is
        // equal.
        if (Wert != alt.Wert || WertNurLesen != alt.WertNurLesen)
        {
            art |= BarriereEigenschaft.Wert;
        }

        if (Umschaltzustand != alt.Umschaltzustand)
        {
            art |= BarriereEigenschaft.Umschalten;
        }

        if (Klappzustand != alt.Klappzustand)
        {
            art |= BarriereEigenschaft.Klappen;
        }

        // Record struct equality compares all six fields, so a changed step size alone sets
        // Bereich.
        if (Bereich != alt.Bereich)
        {
            art |= BarriereEigenschaft.Bereich;
        }

        if (Bildlauf != alt.Bildlauf)
        {
            art |= BarriereEigenschaft.Bildlauf;
        }

        if (Text != alt.Text)
        {
            art |= BarriereEigenschaft.Text;
        }

        if (Rechteck != alt.Rechteck)
        {
            art |= BarriereEigenschaft.Rechteck;
        }

        // Grid id and counts are grouped with set position, so moving a cell to another grid
        // reports Satz.
        if (Ebene != alt.Ebene || PositionImSatz != alt.PositionImSatz || SatzGroesse != alt.SatzGroesse
            || Zeile != alt.Zeile || Spalte != alt.Spalte || ZeilenAnzahl != alt.ZeilenAnzahl
            || SpaltenAnzahl != alt.SpaltenAnzahl || GitterId != alt.GitterId)
        {
            art |= BarriereEigenschaft.Satz;
        }

        // The selected ids are compared in order, so the same ids in a different order still count
        // as a change.
        if (Mehrfachauswahl != alt.Mehrfachauswahl || AuswahlPflicht != alt.AuswahlPflicht
            || AuswahlBehaelterId != alt.AuswahlBehaelterId || !GewaehltFeld.AsSpan().SequenceEqual(alt.GewaehltFeld))
        {
            art |= BarriereEigenschaft.Auswahl;
        }

        // Live setting has no flag of its own and is reported as a state change.
        if (Live != alt.Live)
        {
            art |= BarriereEigenschaft.Zustand;
        }

        return art;
    }
}
