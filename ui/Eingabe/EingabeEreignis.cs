/*
 * Carries host input into the toolkit as one immutable value whose Art says which fields mean
 * something. Each static factory sets Art, a time stamp and only the fields of its kind. Every
 * other field keeps its default, such as Key None or a zero Lage, and Kompositionstext reads as ""
 * rather than null. Callers branch on Art or IstZeiger before reading kind-specific fields.
 * TexteingabeZustand describes the text input the focused element asks for.
 */
using System.Text;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>Die Art eines Eingabeereignisses.</summary>
public enum EingabeArt : byte {
    ZeigerBewegt,
    ZeigerGedrueckt,
    ZeigerLosgelassen,
    Rad,
    TasteUnten,
    TasteOben,
    Text,
    KompositionBeginn,
    KompositionFortschritt,
    KompositionEnde,
    Zurueck,
}

public enum ZeigerArt : byte { Maus, Beruehrung }

/// <summary>
/// Flags, so several buttons combine by bit: Links and Rechts held together give 3.
/// </summary>
[Flags]
public enum ZeigerTasten : byte { Nichts = 0, Links = 1, Rechts = 2, Mitte = 4 }

[Flags]
public enum ModifierKeys : byte { None = 0, Shift = 1, Control = 2, Alt = 4 }

/// <summary>Die Tasten, die der Werkzeugsatz unterscheidet.</summary>
public enum Key : byte {
    /// <summary>
    /// None is 0, so events built without a key, such as pointer or text events, report Key.None.
    /// </summary>
    None,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    D0, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    Enter, Escape, Tab, Back, Left, Up, Right, Down,
}

/// <summary>Ein Zeigerumriß, über seinen Namen erkannt.</summary>
public sealed record Cursor(string Name);

/// <summary>
/// Cursor is a record, so a new Cursor("Arrow") equals Arrow by value through its Name.
/// </summary>
public static class Cursors {
    public static Cursor Arrow { get; } = new("Arrow");
}

/// <summary>Ein Eingabeereignis des Hosts: Zeiger, Rad, Taste, Text, Komposition oder Zurück.</summary>
public readonly struct EingabeEreignis {
    public EingabeArt Art { get; private init; }
    public long Zeit { get; private init; }
    public ModifierKeys Modifikatoren { get; private init; }
    public uint ZeigerId { get; private init; }
    public ZeigerArt Zeigerart { get; private init; }
    /// <summary>Der Zeigerpunkt in Fensterkoordinaten.</summary>
    public Point Lage { get; private init; }
    public ZeigerTasten Gehalten { get; private init; }
    public ZeigerTasten Geaendert { get; private init; }
    public float Druck { get; private init; }
    public double RadX { get; private init; }
    public double RadY { get; private init; }
    public Key Key { get; private init; }
    public bool Wiederholt { get; private init; }
    public Rune Zeichen { get; private init; }
    /// <summary>Der Text einer Komposition.</summary>
    public string Kompositionstext { get => field ?? ""; private init; }
    /// <summary>Die Cursorstelle im Kompositionstext; -1 ohne.</summary>
    public int Kompositionscursor { get; private init; }

    /// <summary>
    /// Rad counts as a pointer event, since its factory also sets ZeigerId and Lage.
    /// </summary>
    public bool IstZeiger => Art is EingabeArt.ZeigerBewegt or EingabeArt.ZeigerGedrueckt or EingabeArt.ZeigerLosgelassen or EingabeArt.Rad;

    public static EingabeEreignis Zeiger(EingabeArt art, uint id, ZeigerArt zeigerArt, Point lage, ZeigerTasten gehalten,
        ZeigerTasten geaendert, ModifierKeys modifikatoren, long zeit, float druck = 0f) => new() {
        Art = art, ZeigerId = id, Zeigerart = zeigerArt, Lage = lage, Gehalten = gehalten, Geaendert = geaendert,
        Modifikatoren = modifikatoren, Zeit = zeit, Druck = druck,
    };

    /// <summary>
    /// Zeigerart is not set here, so wheel events report the default Maus, and Druck stays 0.
    /// </summary>
    public static EingabeEreignis Rad(uint id, Point lage, double radX, double radY, ModifierKeys modifikatoren, long zeit) => new() {
        Art = EingabeArt.Rad, ZeigerId = id, Lage = lage, RadX = radX, RadY = radY, Modifikatoren = modifikatoren, Zeit = zeit,
    };

    public static EingabeEreignis Taste(bool unten, Key key, ModifierKeys modifikatoren, bool wiederholt, long zeit) => new() {
        Art = unten ? EingabeArt.TasteUnten : EingabeArt.TasteOben, Key = key, Modifikatoren = modifikatoren, Wiederholt = wiederholt, Zeit = zeit,
    };

    /// <summary>
    /// The defaults let a caller pass only the rune; Zeit is then 0 and Modifikatoren None.
    /// </summary>
    public static EingabeEreignis Text(Rune zeichen, ModifierKeys modifikatoren = ModifierKeys.None, long zeit = 0) => new() {
        Art = EingabeArt.Text, Zeichen = zeichen, Modifikatoren = modifikatoren, Zeit = zeit,
    };

    /// <summary>
    /// art is stored as given and is not checked against the three Komposition kinds.
    /// </summary>
    public static EingabeEreignis Komposition(EingabeArt art, string text, int cursor, long zeit) => new() {
        Art = art, Kompositionstext = text, Kompositionscursor = cursor, Zeit = zeit,
    };

    public static EingabeEreignis Zurueck(long zeit = 0) => new() { Art = EingabeArt.Zurueck, Zeit = zeit };
}

/// <summary>
/// Keine is 0, so default(TexteingabeZustand) has Tastatur Keine and ImeErlaubt false, not the
/// constructor's defaults of Text and true.
/// </summary>
public enum Tastaturart : byte { Keine, Text, Zahl, Telefon, Email, Adresse }

public enum Tastaturaktion : byte { Keine, Fertig, Weiter, Suchen, Senden }

/// <summary>Die Texteingabe, die das fokussierte Element verlangt; <c>default</c> ohne.</summary>
public readonly record struct TexteingabeZustand(bool Aktiv, Tastaturart Tastatur = Tastaturart.Text, Tastaturaktion Aktion = Tastaturaktion.Keine,
    bool Mehrzeilig = false, bool Kennwort = false, bool ImeErlaubt = true);
