namespace Wellavik.UI.Hosts;

/// <summary>
/// Ein Host, der Fenster der Anwendung verbindet.
/// </summary>
public interface IFensterHost
{
    /// <summary>Erzeugt die Fensteroberfläche des Hosts.</summary>
    IHostWindow ErzeugeFenster(FensterOptionen optionen);

    /// <summary>Erzeugt eine Oberfläche für das Fenster und verbindet es mit ihr, ohne es zu zeigen.</summary>
    IFensterVerbindung Verbinde(Controls.Window fenster);
}
