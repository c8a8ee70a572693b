using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts;

/// <summary>Optionale Lage eines Hostfensters.</summary>
public interface IHostLage
{
    /// <summary>Die vom Betriebssystem gemeldete Außenlage.</summary>
    public Point Lage { get; }

    /// <summary>Setzt die logische Außenkoordinate.</summary>
    public void SetzeLage(Point lage);

    /// <summary>Ein Host ohne kontrollierbare Betriebssystemlage muss `false` liefern.</summary>
    public bool KannLage => true;
}
