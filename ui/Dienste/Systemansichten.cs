using Wellavik.UI.Media;

namespace Wellavik.UI.Dienste;

/// <summary>Die Arten der Ansichten, die das System selbst zeichnet.</summary>
public enum Systemansichtsart { Web, Medien }

/// <summary>Wie ein Bild seine Fläche füllt.</summary>
public enum Medienfuellung {
    /// <summary>Ganz sichtbar, Seitenverhältnis gewahrt.</summary>
    Einpassen,
    /// <summary>Fläche ganz bedeckt, Seitenverhältnis gewahrt, Überstand beschnitten.</summary>
    Fuellen,
    /// <summary>Auf die Fläche gezogen.</summary>
    Strecken,
    /// <summary>In eigener Größe.</summary>
    Keine,
}

/// <summary>Ein Host, der Systemansichten über sein Fenster legen kann.</summary>
public interface IHostSystemansichten {
    /// <summary>Erzeugt eine Ansicht; <see langword="null"/>, wenn der Host die Art nicht kann.</summary>
    ISystemansicht? Erzeuge(Systemansichtsart art);
}

/// <summary>Eine Ansicht, die das System über dem Fenster zeichnet.</summary>
public interface ISystemansicht : IDisposable {
    Systemansichtsart Art { get; }

    /// <summary>Die Lage im Fenster, in Layouteinheiten.</summary>
    Rect Lage { get; }

    /// <summary>Der Teil der <see cref="Lage"/>, der nicht verdeckt oder beschnitten ist.</summary>
    Rect Sichtbar { get; }

    /// <summary>Ob die Ansicht gezeigt wird.</summary>
    bool Gezeigt { get; }

    /// <summary>Ob die Ansicht schon freigegeben ist.</summary>
    bool Entsorgt { get; }

    /// <summary>Setzt Lage, sichtbaren Teil und ob die Ansicht gezeigt wird.</summary>
    void SetzeLage(Rect lage, Rect sichtbar, bool zeigen);
}

/// <summary>Eine Navigation, die ein Handler abbrechen kann.</summary>
public sealed class WebNavigationArgs(Uri ziel) {
    public Uri Ziel { get; } = ziel ?? throw new ArgumentNullException(nameof(ziel));

    /// <summary>Gesetzt, findet die Navigation nicht statt.</summary>
    public bool Cancel { get; set; }
}

/// <summary>Eine Webseite, die das System zeigt.</summary>
public interface IWebAnsicht : ISystemansicht {
    /// <summary>Das mit <see cref="ZeigeHtml"/> gezeigte HTML; sonst <see langword="null"/>.</summary>
    string? Html { get; }

    Uri? Adresse { get; }

    /// <summary>Der Titel der Seite; unbekannt <see langword="null"/>.</summary>
    string? Titel { get; }

    bool KannZurueck { get; }

    bool KannVor { get; }

    /// <summary>Vor jeder Navigation; <see cref="WebNavigationArgs.Cancel"/> hält sie auf.</summary>
    event Action<WebNavigationArgs>? Navigiert;

    /// <summary>Nach dem Laden: die Adresse und ob es gelang.</summary>
    event Action<Uri, bool>? Geladen;

    /// <summary>Eine Nachricht aus der Seite.</summary>
    event Action<string>? NachrichtEmpfangen;

    void Navigiere(Uri ziel);

    /// <summary>Zeigt HTML, als Seite <c>about:blank</c>.</summary>
    void ZeigeHtml(string html);

    void Zurueck();

    void Vor();

    void Neuladen();

    void Stopp();

    /// <summary>Führt ein Skript in der Seite aus und gibt sein Ergebnis.</summary>
    Task<string?> FuehreSkriptAus(string skript);

    /// <summary>Schickt der Seite eine Nachricht.</summary>
    void SendeNachricht(string nachricht);
}

/// <summary>Ein Video oder Ton, das das System abspielt.</summary>
public interface IMedienAnsicht : ISystemansicht {
    Uri? Quelle { get; }

    bool Spielt { get; }

    /// <summary>Die Länge; vor dem Öffnen <see langword="null"/>.</summary>
    TimeSpan? Dauer { get; }

    double Lautstaerke { get; set; }

    bool Stumm { get; set; }

    /// <summary>Ob am Ende von vorn begonnen wird.</summary>
    bool Schleife { get; set; }

    Medienfuellung Fuellung { get; set; }

    /// <summary>Die Abspielgeschwindigkeit; 1 ist normal.</summary>
    double Tempo { get; set; }

    TimeSpan Position { get; set; }

    event Action? Geoeffnet;

    event Action? Ende;

    event Action<string>? Fehler;

    /// <summary>Öffnet eine Quelle; <see cref="Geoeffnet"/> oder <see cref="Fehler"/> meldet den Ausgang.</summary>
    void Oeffne(Uri quelle);

    void Spiele();

    void Pausiere();

    /// <summary>Hält an und geht an den Anfang.</summary>
    void Stoppe();
}
