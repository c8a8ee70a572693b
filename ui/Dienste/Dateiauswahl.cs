namespace Wellavik.UI.Dienste;

/// <summary>Die Dialoge des Systems zum Öffnen, Speichern und Ordnerwählen.</summary>
public interface IDateiauswahl {
    bool KannOeffnen { get; }
    bool KannSpeichern { get; }
    bool KannOrdnerWaehlen { get; }

    /// <summary>Läßt Dateien wählen; abgebrochen gibt eine leere Liste.</summary>
    Task<IReadOnlyList<Datei>> OeffneAsync(DateiOeffnenOptionen optionen, CancellationToken abbruch = default);

    /// <summary>Läßt das Speicherziel wählen; abgebrochen gibt <see langword="null"/>.</summary>
    Task<Datei?> SpeichereAsync(DateiSpeichernOptionen optionen, CancellationToken abbruch = default);

    /// <summary>Läßt Ordner wählen; abgebrochen gibt eine leere Liste.</summary>
    Task<IReadOnlyList<Ordner>> WaehleOrdnerAsync(OrdnerOptionen optionen, CancellationToken abbruch = default);
}

/// <summary>Was der Dialog zum Öffnen zeigt.</summary>
public sealed record DateiOeffnenOptionen {
    public string Titel { get; init; } = "";

    /// <summary>Die Muster der wählbaren Dateien, etwa <c>*.txt</c>; leer läßt alle zu.</summary>
    public IReadOnlyList<string> Filter { get; init; } = [];

    public bool Mehrfach { get; init; }

    /// <summary>Eine Kopie, deren Felder alle gültig sind.</summary>
    public DateiOeffnenOptionen Geprueft() => this with { Titel = Titel ?? "", Filter = Optionen.Muster(Filter) };
}

/// <summary>Was der Dialog zum Speichern zeigt.</summary>
public sealed record DateiSpeichernOptionen {
    /// <summary>Der vorgeschlagene Dateiname.</summary>
    public string Vorschlag { get; init; } = "";

    public IReadOnlyList<string> Filter { get; init; } = [];

    /// <summary>Eine Kopie, deren Felder alle gültig sind; der Vorschlag verliert sein Verzeichnis.</summary>
    public DateiSpeichernOptionen Geprueft() {
        var v = Vorschlag ?? "";
        // Both separators are cut on every platform, since a suggestion may come from another system.
        return this with { Vorschlag = v[(v.LastIndexOfAny(['/', '\\']) + 1)..], Filter = Optionen.Muster(Filter) };
    }
}

/// <summary>Was der Dialog zum Ordnerwählen zeigt.</summary>
public sealed record OrdnerOptionen {
    public bool Mehrfach { get; init; }

    /// <summary>Eine Kopie, deren Felder alle gültig sind.</summary>
    public OrdnerOptionen Geprueft() => this with { };
}

file static class Optionen {
    // A fresh array, so later changes to the caller's list cannot reach the checked options.
    public static string[] Muster(IReadOnlyList<string>? filter) => [.. (filter ?? []).Where(f => !string.IsNullOrWhiteSpace(f))];
}

/// <summary>Eine gewählte Datei, die sich lesen läßt.</summary>
public abstract class Datei {
    /// <summary>Der Dateiname ohne Verzeichnis.</summary>
    public abstract string Name { get; }

    /// <summary>Öffnet den Inhalt zum Lesen.</summary>
    public abstract Stream OeffneLesen();
}

/// <summary>Eine Datei im Dateisystem.</summary>
public sealed class Pfaddatei : Datei {
    public Pfaddatei(string pfad) {
        ArgumentException.ThrowIfNullOrEmpty(pfad);
        Pfad = pfad;
    }

    public string Pfad { get; }

    public override string Name => Path.GetFileName(Pfad);

    public override Stream OeffneLesen() => File.OpenRead(Pfad);
}

/// <summary>Ein Ordner im Dateisystem.</summary>
public sealed class Ordner {
    public Ordner(string pfad) {
        ArgumentException.ThrowIfNullOrEmpty(pfad);
        Pfad = pfad;
    }

    public string Pfad { get; }

    /// <summary>Der letzte Teil des Pfads.</summary>
    public string Name =>
        // A trailing separator would make GetFileName return "", so it is dropped first.
        Path.GetFileName(Pfad.TrimEnd('/', '\\'));
}
