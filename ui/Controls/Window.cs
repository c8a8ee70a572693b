using Wellavik.UI.Automation;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Der Zustand eines Fensters; Werte über <see cref="Vollbild"/> kennt kein Host.</summary>
public enum WindowState : byte { Normal, Minimiert, Maximiert, Vollbild }

/// <summary>Ein Fenster: hält seinen Inhalt und die Wünsche an den Host.</summary>
public class Window : FrameworkElement {
    private UIElement? _content;

    public Window() => Automation.Rolle = AutomationRolle.Fenster;

    public string Title { get; set; } = "";

    /// <summary>Die gewünschte innere Größe beim Öffnen.</summary>
    public Size Wunschgroesse { get; set; } = new(800, 600);

    public bool ShowInTaskbar { get; set; } = true;

    /// <summary>Das Menü, das ein Host mit eigenem Systemmenü zeigt.</summary>
    public Menu? SystemmenueFuerHost { get; set; }

    /// <summary>Ob das Fenster ein Dialog ist.</summary>
    public bool IstDialog { get; set; }

    /// <summary>Ob der Dialog eine Meldung ist.</summary>
    public bool IstMeldung { get; set; }

    public UIElement? Content {
        get => _content;
        set {
            if (_content == value) return;
            if (_content is not null) Entferne(_content);
            _content = value;
            if (value is not null) FuegeHinzu(value);
        }
    }

    /// <summary>Tritt ein, wenn die Fensterwurzel das Fenster losläßt.</summary>
    public event EventHandler? Closed;

    internal void MeldeGeschlossen() => Closed?.Invoke(this, EventArgs.Empty);
}
