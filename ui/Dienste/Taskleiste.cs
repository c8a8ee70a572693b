using Wellavik.UI.Controls;

namespace Wellavik.UI.Dienste;

/// <summary>Die Symbolleiste des Systems (Infobereich), in der <see cref="TrayIcon"/>s stehen.</summary>
public interface ITaskleistendienst {
    /// <summary>Die gezeigten Symbole.</summary>
    IReadOnlyList<TrayIcon> Symbole { get; }

    /// <summary>Ob das System Symbole zeigen kann.</summary>
    bool KannSymbole { get; }

    void Zeige(TrayIcon symbol);

    void Entferne(TrayIcon symbol);

    /// <summary>Die Einträge des Menüs eines gezeigten Symbols.</summary>
    IReadOnlyList<NativerMenueeintrag> Menue(TrayIcon symbol);
}

/// <summary>Ein Symbol im Infobereich des Systems mit Menü.</summary>
public sealed class TrayIcon {
    private ITaskleistendienst? _bei;

    /// <summary>Der Dienst, dem neue Symbole übergeben werden; der Host setzt ihn.</summary>
    public static ITaskleistendienst? Dienst { get; set; }

    /// <summary>Das Menü, das das Symbol auf Rechtsklick zeigt.</summary>
    public Menu? Menu { get; set; }

    public event EventHandler? Click;

    /// <summary>Ob der Dienst, dem das Symbol übergeben wurde, es zeigt.</summary>
    public bool IstSichtbar => _bei?.Symbole.Contains(this) == true;

    /// <summary>Übergibt das Symbol dem <see cref="Dienst"/>; ohne Dienst geschieht nichts.</summary>
    public void Zeige() {
        if (Dienst is not { } dienst) return;
        // A service swapped since the last Zeige would otherwise keep a stale copy of the icon.
        if (_bei is not null && _bei != dienst) _bei.Entferne(this);
        _bei = dienst;
        dienst.Zeige(this);
    }

    /// <summary>Nimmt das Symbol aus dem Dienst, der es zeigt.</summary>
    public void Entferne() {
        // The icon leaves the service that holds it, even if Dienst has changed since.
        (_bei ?? Dienst)?.Entferne(this);
        _bei = null;
    }

    /// <summary>Meldet einen Klick auf das Symbol.</summary>
    public void MeldeKlick() => Click?.Invoke(this, EventArgs.Empty);
}

/// <summary>Ein Eintrag eines Menüs, wie ihn das System zeigt: ein fester Stand des <see cref="MenuItem"/>s.</summary>
public sealed class NativerMenueeintrag {
    private readonly MenuItem? _quelle;

    internal NativerMenueeintrag(string anzeige, bool istTrenner, bool isEnabled, IReadOnlyList<NativerMenueeintrag> unter, MenuItem? quelle) {
        Anzeige = anzeige;
        IstTrenner = istTrenner;
        IsEnabled = isEnabled;
        Unter = unter;
        _quelle = quelle;
    }

    /// <summary>Der Text des Eintrags; bei einem Trenner leer.</summary>
    public string Anzeige { get; }

    public bool IstTrenner { get; }

    public bool IsEnabled { get; }

    /// <summary>Die Einträge des Untermenüs.</summary>
    public IReadOnlyList<NativerMenueeintrag> Unter { get; }

    /// <summary>Wählt den Eintrag: der Klick des <see cref="MenuItem"/>s, wenn es bedienbar ist.</summary>
    public void Waehle() => _quelle?.MeldeKlick();
}

/// <summary>Übersetzt ein <see cref="Menu"/> in die Einträge, die das System zeigt.</summary>
public static class NativesMenue {
    /// <summary>Der Stand der Einträge; ohne Menü eine leere Liste.</summary>
    public static IReadOnlyList<NativerMenueeintrag> Aus(Menu? menue) => menue is null ? [] : Eintraege(menue);

    private static NativerMenueeintrag[] Eintraege(UIElement element) {
        List<NativerMenueeintrag> eintraege = [];
        Visual? kind = null;
        for (int i = 0; element.TryGetVisualChild(i, ref kind); i++) {
            // Children other than items and separators have no native form and are left out.
            if (kind is MenuItem m) eintraege.Add(new(m.Header, false, m.IstBedienbar, Eintraege(m), m));
            else if (kind is Separator) eintraege.Add(new("", true, false, [], null));
        }
        return [.. eintraege];
    }
}
