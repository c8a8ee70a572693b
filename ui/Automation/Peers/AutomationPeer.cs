namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Stellt ein Element einem Bildschirmleser dar. Ohne Überschreibung gelten die <see cref="UIElement.Automation"/>-Daten
/// des Besitzers; Muster gibt ein abgeleiteter Peer über <see cref="GetPattern"/>.
/// </summary>
public abstract class AutomationPeer {
    private static int _zaehler;

    protected AutomationPeer(UIElement owner) {
        ArgumentNullException.ThrowIfNull(owner);
        Owner = owner;
        Id = Interlocked.Increment(ref _zaehler);
    }

    /// <summary>Die Kennung des Peers; eindeutig und nie 0.</summary>
    public int Id { get; }

    /// <summary>Das dargestellte Element.</summary>
    public UIElement Owner { get; }

    /// <summary>Der Anbieter des Musters, oder <see langword="null"/>, wenn das Element es nicht bietet.</summary>
    public virtual object? GetPattern(PatternInterface muster) => null;

    public virtual AutomationRolle GetRolle() => Owner.Automation.Rolle;

    public virtual string GetName() => Owner.Automation.Name;

    public virtual string GetHelpText() => Owner.Automation.Hilfetext;

    public virtual AutomationZustand GetZustand() => Owner.Automation.Zustand;

    public virtual AutomationLiveSetting GetLiveSetting() => Owner.Automation.LiveSetting;

    /// <summary>Die Ausrichtung einer Reihe oder eines Teilers.</summary>
    public virtual AutomationOrientation GetOrientation() => AutomationOrientation.Unbekannt;

    /// <summary>Ob der Wert ein Kennwort ist, das nie vorgelesen wird.</summary>
    public virtual bool IsPassword() => false;

    /// <summary>Die Ebene in einem Baum, ab 1; 0 ist unbekannt.</summary>
    public virtual int GetLevel() => 0;

    /// <summary>Die Stelle unter den Gleichrangigen, ab 1; 0 ist unbekannt.</summary>
    public virtual int GetPositionInSet() => 0;

    /// <summary>Die Anzahl der Gleichrangigen; 0 ist unbekannt.</summary>
    public virtual int GetSizeOfSet() => 0;

    /// <summary>Fokussiert den Besitzer; <see langword="false"/>, wenn er den Fokus nicht nimmt.</summary>
    public virtual bool SetFocus() => Wellavik.UI.Eingabe.EingabeVerwaltung.Von(Owner)?.Fokussiere(Owner) ?? false;

    /// <summary>
    /// Der Nachfahre, der innerhalb des fokussierten Elements den Fokus trägt (etwa der aktive Eintrag einer Liste),
    /// oder <see langword="null"/>.
    /// </summary>
    public virtual AutomationPeer? GetFokusNachfahre() => null;
}
