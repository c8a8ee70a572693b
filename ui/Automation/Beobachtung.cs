namespace Wellavik.UI.Automation;

/// <summary>Hört die Änderungen eines Baumes, solange ein Bildschirmleser zusieht.</summary>
public interface IAutomationsBeobachter {
    /// <summary>Das Element hat sich in Daten, Lage, Sichtbarkeit oder Kindern geändert.</summary>
    void Geaendert(Visual element);

    /// <summary>Das Element läßt einen Text vorlesen.</summary>
    void Meldung(UIElement element, string text, AutomationLiveSetting dringlichkeit);
}

/// <summary>Zählt die Beobachter; ohne einen meldet kein Element seine Änderungen.</summary>
public static class AutomationBeobachtung {
    private static int _anzahl;

    internal static bool Aktiv => Volatile.Read(ref _anzahl) > 0;

    /// <summary>Ein Beobachter kommt (+1) oder geht (-1).</summary>
    public static void Zaehle(int aenderung) => Interlocked.Add(ref _anzahl, aenderung);
}

/// <summary>Die Automationsdaten eines Elements; jede Änderung geht an den Beobachter.</summary>
public sealed class Automationsdaten {
    private readonly UIElement _besitzer;
    private AutomationRolle _rolle;
    private string _name = "", _hilfetext = "";
    private AutomationZustand _zustand;
    private AutomationLiveSetting _liveSetting;

    internal Automationsdaten(UIElement besitzer) => _besitzer = besitzer;

    public AutomationRolle Rolle { get => _rolle; set => Setze(ref _rolle, value); }
    public string Name { get => _name; set => Setze(ref _name, value ?? ""); }
    public string Hilfetext { get => _hilfetext; set => Setze(ref _hilfetext, value ?? ""); }
    public AutomationZustand Zustand { get => _zustand; set => Setze(ref _zustand, value); }
    public AutomationLiveSetting LiveSetting { get => _liveSetting; set => Setze(ref _liveSetting, value); }

    private void Setze<T>(ref T feld, T wert) {
        if (EqualityComparer<T>.Default.Equals(feld, wert)) return;
        feld = wert;
        _besitzer.Beobachte();
    }
}
