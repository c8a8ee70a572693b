namespace Wellavik.UI.Dienste;

/// <summary>Die Daten eines Ziehens oder der Zwischenablage: Text, Adressen, Dateien und weitere Formate.</summary>
public sealed class DataObject {
    private readonly Dictionary<string, object> _formate = [];
    private string? _text;
    private Uri[] _adressen = [];
    private string[] _dateinamen = [];
    private Datei[] _dateien = [];

    /// <summary>Der Text; ohne Text <see langword="null"/>.</summary>
    public string? GetText() => _text;

    /// <summary>Setzt den Text; <see langword="null"/> entfernt ihn.</summary>
    public void SetText(string? text) => _text = text;

    /// <summary>Die Adressen (keine Dateien), in Reihenfolge.</summary>
    public IReadOnlyList<Uri> GetAdressen() => _adressen;

    public void SetAdressen(IEnumerable<Uri> adressen) {
        ArgumentNullException.ThrowIfNull(adressen);
        _adressen = [.. adressen];
    }

    /// <summary>Setzt die Dateien als Pfade.</summary>
    public void SetFiles(IEnumerable<string> pfade) {
        ArgumentNullException.ThrowIfNull(pfade);
        _dateinamen = [.. pfade];
    }

    /// <summary>Setzt die Dateien als <see cref="Datei"/>en, auch solche ohne Pfad.</summary>
    public void SetDateien(params Datei[] dateien) {
        ArgumentNullException.ThrowIfNull(dateien);
        _dateien = [.. dateien];
    }

    /// <summary>
    /// Die Pfade aller Dateien: erst die aus <see cref="SetFiles"/>, dann die der
    /// <see cref="Pfaddatei"/>en aus <see cref="SetDateien"/>, jeder nur einmal.
    /// </summary>
    public IReadOnlyList<string> AlleDateipfade() =>
        // Both setters usually carry the same files, so a path is kept only at its first place.
        [.. _dateinamen.Concat(_dateien.OfType<Pfaddatei>().Select(d => d.Pfad)).Distinct(StringComparer.Ordinal)];

    /// <summary>Legt einen Wert unter einem weiteren Format ab, etwa <c>text/html</c>.</summary>
    public void SetData(string format, object wert) {
        ArgumentException.ThrowIfNullOrEmpty(format);
        ArgumentNullException.ThrowIfNull(wert);
        _formate[format] = wert;
    }

    /// <summary>Der Wert eines mit <see cref="SetData"/> abgelegten Formats; sonst <see langword="null"/>.</summary>
    public object? GetData(string format) => _formate.GetValueOrDefault(format);
}
