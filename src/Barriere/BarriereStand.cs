using System;
using System.Collections.Generic;
using Wellavik.UI.Automation;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Barriere;

/// <summary>
/// Ein in sich stimmiger Stand der Bedienungshilfenschicht aus <see cref="BarriereKnoten"/>.
/// </summary>
public sealed class BarriereStand
{
    private readonly Dictionary<int, BarriereKnoten> _knoten;

    internal BarriereStand(Dictionary<int, BarriereKnoten> knoten, BarriereKnoten wurzel, int fokusId,
        long version, bool gekuerzt)
    {
        _knoten = knoten;
        Wurzel = wurzel;
        FokusId = fokusId;
        Version = version;
        Gekuerzt = gekuerzt;
    }

    /// <summary>Aus Knoten aufgebaut, bei Fehlern <see cref="ArgumentException"/>.</summary>
    public static BarriereStand Erzeuge(BarriereKnoten wurzel, IEnumerable<BarriereKnoten> weitere,
        int fokusId = 0, long version = 1)
    {
        ArgumentNullException.ThrowIfNull(wurzel);
        ArgumentNullException.ThrowIfNull(weitere);
        // The root is entered first, so its id, including zero, is taken before any other node is
        // checked.
        var alle = new Dictionary<int, BarriereKnoten>() { [wurzel.Id] = wurzel };
        foreach (BarriereKnoten knoten in weitere)
        {
            // Zero is rejected for other nodes, and a repeated id, including the root's, throws
            // rather than replacing a node.
            if (knoten.Id == 0 || !alle.TryAdd(knoten.Id, knoten))
            {
                throw new ArgumentException($"Kennung {knoten.Id} ist 0 oder doppelt.", nameof(weitere));
            }

            // Checked after adding, so at most 10000 nodes including the root are accepted; the
            // 10001st throws.
            if (alle.Count > Barrierebaum.MaxKnoten)
            {
                throw new ArgumentException($"Mehr als {Barrierebaum.MaxKnoten} Knoten.", nameof(weitere));
            }
        }

        // Built snapshots are never marked as shortened here; that flag only comes from the
        // internal constructor.
        return new BarriereStand(alle, wurzel, fokusId, version, false);
    }

    /// <summary>Der Wurzelknoten.</summary>
    public BarriereKnoten Wurzel { get; }

    /// <summary>Id des fokussierten Knotens.</summary>
    public int FokusId { get; }

    /// <summary>Die Folgenummer des Standes.</summary>
    public long Version { get; }

    /// <summary>Ob der Stand gekürzt werden musste.</summary>
    public bool Gekuerzt { get; }

    /// <summary>Wie viele Knoten der Stand enthält.</summary>
    public int Anzahl => _knoten.Count;

    /// <summary>Der Knoten zur Kennung, oder <see langword="null"/>.</summary>
    public BarriereKnoten? Knoten(int id) => _knoten.GetValueOrDefault(id);

    /// <summary>Alle Kennungen.</summary>
    public IEnumerable<int> Kennungen => _knoten.Keys;

    /// <summary>Der tiefste Knoten an der Stelle, sonst die Wurzel.</summary>
    public BarriereKnoten KnotenBei(Point punkt)
    {
        // Descends from the root one level per pass; depth is capped at 256 so a cycle in child
        // ids cannot loop forever.
        BarriereKnoten aktueller = Wurzel;
        for (int tiefe = 0; tiefe < Barrierebaum.MaxTiefe; tiefe++)
        {
            BarriereKnoten? treffer = null;
            // Later children win on overlap, because the last matching child is kept, matching
            // drawing order where later siblings lie on top.
            foreach (int id in aktueller.Kinder)
            {
                // Ids of children missing from the snapshot are skipped rather than failing.
                BarriereKnoten? kind = Knoten(id);
                if (kind is not null && kind.Rechteck.Contains(punkt))
                {
                    treffer = kind;
                }
            }

            // No child contains the point, so the current node is the deepest hit.
            if (treffer is null)
            {
                break;
            }

            aktueller = treffer;
        }

        return aktueller;
    }

    /// <summary>Stelle unter den <c>Kinder</c>n des Eltern-Knotens, <c>-1</c> ohne Eltern-Knoten.</summary>
    public int StelleImEltern(BarriereKnoten knoten)
    {
        BarriereKnoten? eltern = Knoten(knoten.ElternId);
        // Returns -1 too when the parent does not list this node among its children.
        return eltern is null ? -1 : eltern.Kinder.IndexOf(knoten.Id);
    }
}
