using Wellavik.UI.Dienste;

namespace Wellavik.UI.Hosts;

/// <summary>
/// Die plattformlose <see cref="ITaskleistendienst"/>-Implementierung: haelt
/// Symbole nur im Speicher, zaehlt Meldungen und laesst sich ueber
/// <see cref="Klicke"/> als Klick ausloesen.
/// </summary>
public sealed class HeadlessTaskleiste : ITaskleistendienst
{
    private readonly List<TrayIcon> _symbole = [];

    /// <inheritdoc />
    public IReadOnlyList<TrayIcon> Symbole => _symbole;

    /// <summary>Anzahl der <see cref="Zeige"/>-Aufrufe.</summary>
    public int Meldungen { get; private set; }

    /// <inheritdoc />
    public bool KannSymbole => true;

    /// <inheritdoc />
    public void Zeige(TrayIcon symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        // Counts every call, including repeated ones for an icon already shown.
        Meldungen++;

        // Keeps each icon at most once, so showing it again does not duplicate it.
        if (!_symbole.Contains(symbol))
        {
            _symbole.Add(symbol);
        }
    }

    /// <inheritdoc />
    public void Entferne(TrayIcon symbol) => _symbole.Remove(symbol);

    /// <summary>
    /// Simuliert den Klick auf ein Symbol.
    /// </summary>
    /// <returns>
    /// <see langword="false"/>, falls das Symbol nicht aktiv ist.
    /// </returns>
    public bool Klicke(TrayIcon symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        if (!_symbole.Contains(symbol))
        {
            return false;
        }

        symbol.MeldeKlick();
        return true;
    }

    /// <summary>
    /// Waehlt einen Menueeintrag ueber seinen Weg: Anzeigen, die vom Wurzelmenue
    /// in die Unterebenen fuehren:
    /// <code>Taskleiste.Waehle(symbol, "Datei", "Oeffnen")</code>
    /// </summary>
    /// <returns>
    /// <see langword="false"/>, falls kein solcher Eintrag existiert, er
    /// deaktiviert ist oder noch ein Untermenue hat.
    /// </returns>
    public bool Waehle(TrayIcon symbol, params string[] pfad)
    {
        ArgumentNullException.ThrowIfNull(pfad);

        var knoten = Menue(symbol);
        NativerMenueeintrag? eintrag = null;

        foreach (var anzeige in pfad)
        {
            // Reset per level so a match from the previous level cannot be mistaken for one at
            // this level.
            eintrag = null;

            foreach (var aktuell in knoten)
            {
                // Separators are skipped even if their caption equals the searched text; the first
                // match wins when captions repeat.
                if (!aktuell.IstTrenner && aktuell.Anzeige == anzeige)
                {
                    eintrag = aktuell;
                    break;
                }
            }

            if (eintrag is null)
            {
                return false;
            }

            knoten = eintrag.Unter;
        }

        // An empty path leaves eintrag null, so it selects nothing; only a leaf that is enabled
        // can be chosen, since a submenu entry has children.
        if (eintrag is null || !eintrag.IsEnabled || eintrag.Unter.Count > 0)
        {
            return false;
        }

        eintrag.Waehle();
        return true;
    }

    /// <inheritdoc />
    public IReadOnlyList<NativerMenueeintrag> Menue(TrayIcon symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        // An icon that is not shown has no menu, so Waehle on it returns false at the first step.
        return _symbole.Contains(symbol)
            ? NativesMenue.Aus(symbol.Menu)
            : [];
    }
}
