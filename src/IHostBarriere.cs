using Wellavik.UI.Hosts.Barriere;

namespace Wellavik.UI.Hosts;

/// <summary>
/// Ein Host, der den Barrierebaum an die Plattform weitergibt, bekommt ihn hier
/// gesetzt.
/// </summary>
public interface IHostBarriere
{
    /// <summary>
    /// The platform side reads the tree passed here.
    /// </summary>
    void SetzeBarriere(Barrierebaum baum);
}
