using System.Runtime.CompilerServices;

namespace Wellavik.UI.Animation;

/// <summary>Der Wunsch nach reduzierter Bewegung; er gilt für das Element und alles darunter.</summary>
public static class Bewegung {
    // Weak keys, so an element that leaves the tree is not kept alive by its setting.
    private static readonly ConditionalWeakTable<UIElement, object> _werte = [];

    /// <summary>Der am Element oder am nächsten Vorfahren gesetzte Wert, sonst <see langword="false"/>.</summary>
    public static bool GetReduziert(UIElement element) {
        ArgumentNullException.ThrowIfNull(element);
        for (Visual? v = element; v is not null; v = v.VisualParent)
            if (v is UIElement e && _werte.TryGetValue(e, out var wert)) return (bool)wert;
        return false;
    }

    /// <summary>Setzt den Wert am Element; der Teilbaum wird neu gezeichnet.</summary>
    public static void SetReduziert(UIElement element, bool reduziert) {
        ArgumentNullException.ThrowIfNull(element);
        if (_werte.TryGetValue(element, out var alt) && (bool)alt == reduziert) return;
        _werte.AddOrUpdate(element, reduziert);
        element.InvalidateVisual();
    }
}
