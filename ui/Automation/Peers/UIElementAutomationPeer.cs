namespace Wellavik.UI.Automation.Peers;

/// <summary>Der Vorgabe-Peer eines Elements: er liest nur dessen Automationsdaten.</summary>
public class UIElementAutomationPeer : AutomationPeer {
    public UIElementAutomationPeer(UIElement owner) : base(owner) { }

    /// <summary>Der Peer des Elements; beim ersten Mal legt <see cref="UIElement.OnCreateAutomationPeer"/> ihn an.</summary>
    public static AutomationPeer CreatePeerForElement(UIElement element) {
        ArgumentNullException.ThrowIfNull(element);
        // Stored on the element, so its Id stays the same across snapshots.
        return element.Peer ??= element.OnCreateAutomationPeer();
    }
}
