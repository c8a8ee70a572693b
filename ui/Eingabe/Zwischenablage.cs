using Wellavik.UI.Dienste;

namespace Wellavik.UI.Eingabe;

/// <summary>Die Zwischenablage des Systems, als Text.</summary>
public interface IZwischenablage {
    /// <summary>Der Text; leer oder nicht lesbar <see langword="null"/>.</summary>
    string? LeseText();

    /// <summary>Ersetzt den Inhalt durch den Text; <see langword="false"/>, wenn das System ablehnt.</summary>
    bool SchreibeText(ReadOnlySpan<char> text);
}

/// <summary>Eine Zwischenablage, die neben dem Text weitere Formate trägt.</summary>
public interface IZwischenablageFormate : IZwischenablage {
    /// <summary>Der Wert eines Formats; ohne es <see langword="null"/>.</summary>
    string? LeseFormat(string format);

    /// <summary>Ersetzt den Inhalt durch den Text und die Formate zugleich.</summary>
    bool SchreibeFormate(ReadOnlySpan<char> text, IReadOnlyList<(string Format, string Wert)> formate);
}

/// <summary>Ein Host, der ein Ziehen aus dem Fenster hinaus zu anderen Anwendungen trägt.</summary>
public interface IHostZiehen {
    bool KannZiehenHinaus { get; }

    /// <summary>Zieht die Daten hinaus; das Ergebnis ist die Wirkung, die das Ziel gewählt hat.</summary>
    Task<DragDropEffects> ZieheHinausAsync(DataObject daten, DragDropEffects erlaubt);
}

/// <summary>Was ein Ziehen mit den Daten tut.</summary>
[Flags]
public enum DragDropEffects {
    None = 0,
    Copy = 1,
    Move = 2,
    Link = 4,
}
