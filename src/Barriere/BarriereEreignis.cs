using Wellavik.UI.Automation;

namespace Wellavik.UI.Hosts.Barriere;

/// <summary>
/// Ein Ereignis der Bedienungshilfenschicht: Art, Kennung des Knotens, geänderte Eigenschaften,
/// ein Text und dessen Dringlichkeit.
/// </summary>
public readonly record struct BarriereEreignis(BarriereEreignisArt Art, int Id,
    BarriereEigenschaft Eigenschaften = BarriereEigenschaft.Keine, string? Text = null,
    AutomationLiveSetting Dringlichkeit = AutomationLiveSetting.Off);
