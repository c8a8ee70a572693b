namespace Wellavik.UI.Reaktiv;

/// <summary>
/// Merkt je Faden, welche Ausnahmen während einer Meldung schon gemeldet wurden, damit eine äußere Meldung
/// sie nicht noch einmal meldet.
/// </summary>
public static class SignalArgs {
    [ThreadStatic] private static int _tiefe;
    [ThreadStatic] private static HashSet<Exception>? _gemerkt;

    /// <summary>Beginnt eine Meldung; Meldungen dürfen verschachtelt sein.</summary>
    public static void Betrete() => _tiefe++;

    /// <summary>Beendet eine Meldung; mit der äußersten fallen alle Merkzeichen.</summary>
    public static void Verlasse() {
        if (--_tiefe == 0) _gemerkt = null;
    }

    /// <summary>
    /// <see langword="true"/>, wenn die Ausnahme schon gemerkt ist; sonst wird sie gemerkt und an
    /// <see cref="Anwendung.MeldeAusnahme(Exception)"/> gereicht, deren Antwort zurückkommt.
    /// </summary>
    public static bool MeldeEinmal(Exception ex) {
        ArgumentNullException.ThrowIfNull(ex);
        if (_gemerkt?.Contains(ex) == true) return true;
        // Marked before reporting, so a handler that rethrows it is not reported twice.
        MerkeUnbehandelt(ex);
        return Anwendung.MeldeAusnahme(ex);
    }

    /// <summary>Merkt die Ausnahme als schon gemeldet; außerhalb einer Meldung geschieht nichts.</summary>
    public static void MerkeUnbehandelt(Exception ex) {
        ArgumentNullException.ThrowIfNull(ex);
        // Exceptions may override Equals, so identity decides.
        if (_tiefe > 0) (_gemerkt ??= new(ReferenceEqualityComparer.Instance)).Add(ex);
    }
}
