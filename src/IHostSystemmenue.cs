using Wellavik.UI.Dienste;

namespace Wellavik.UI.Hosts;

/// <summary>
/// Ein Host mit eigenem Systemmenue bekommt hier die Quelle seiner Eintraege.
/// </summary>
public interface IHostSystemmenue
{
    /// <summary>
    /// A function is passed, so the entries can be fetched each time they are needed.
    /// </summary>
    void SetzeSystemmenue(Func<IReadOnlyList<NativerMenueeintrag>> eintraege);
}
