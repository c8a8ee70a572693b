namespace Wellavik.UI.Hosts;

/// <summary>
/// Was an einem Fenster geschehen ist.
/// </summary>
public enum FensterAenderungsArt : byte
{
        /// <summary>
        /// The values follow declaration order, so inserting a member shifts all later ones.
        /// </summary>
        Groesse,
        Skalierung,
        Aktiviert,
        Deaktiviert,
        Minimiert,
        Wiederhergestellt,
        Maximiert,
        Geschlossen,
        Einzuege,
        Verborgen,
        Sichtbar,
        Speicherknapp,
        Vollbild,
        Lage,
}
