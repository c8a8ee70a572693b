using Wellavik.UI.Media;

namespace Wellavik.UI.Automation.Provider;

/// <summary>Ein Element, das sich auslösen läßt (Knopf, Menüeintrag).</summary>
public interface IInvokeProvider {
    void Invoke();
}

/// <summary>Ein Element, das zwischen seinen Zuständen umschaltet.</summary>
public interface IToggleProvider {
    ToggleState ToggleState { get; }

    /// <summary>Geht zum nächsten Zustand.</summary>
    void Toggle();
}

/// <summary>Ein Element, das Inhalt auf- und zuklappt.</summary>
public interface IExpandCollapseProvider {
    ExpandCollapseState ExpandCollapseState { get; }

    void Expand();

    void Collapse();
}

/// <summary>Ein Behälter, dessen Einträge gewählt werden.</summary>
public interface ISelectionProvider {
    bool CanSelectMultiple { get; }

    /// <summary>Ob immer mindestens ein Eintrag gewählt sein muß.</summary>
    bool IsSelectionRequired { get; }

    /// <summary>Die gewählten Einträge.</summary>
    IReadOnlyList<UIElement> GetSelection();
}

/// <summary>Ein wählbarer Eintrag eines <see cref="ISelectionProvider"/>.</summary>
public interface ISelectionItemProvider {
    /// <summary>Der Behälter, zu dessen Auswahl der Eintrag gehört.</summary>
    UIElement? SelectionContainer { get; }

    /// <summary>Wählt nur diesen Eintrag.</summary>
    void Select();

    void AddToSelection();

    void RemoveFromSelection();
}

/// <summary>Ein Element mit einem Wert als Text.</summary>
public interface IValueProvider {
    string Value { get; }

    bool IsReadOnly { get; }

    /// <summary>Setzt den Wert; ein ungültiger wirft <see cref="ArgumentException"/> oder <see cref="FormatException"/>.</summary>
    void SetValue(string value);
}

/// <summary>Ein Element mit einem Zahlenwert in einem Bereich.</summary>
public interface IRangeValueProvider {
    double Value { get; }

    double Minimum { get; }

    double Maximum { get; }

    double SmallChange { get; }

    double LargeChange { get; }

    bool IsReadOnly { get; }

    void SetValue(double value);
}

/// <summary>Ein Text mit Schreibmarke und Auswahl; Stellen zählen in UTF-16-Zeichen.</summary>
public interface ITextProvider {
    int TextLength { get; }

    int SelectionStart { get; }

    int SelectionLength { get; }

    int CaretIndex { get; }

    /// <summary>Die Fläche des Zeichens in lokalen Koordinaten des Elements.</summary>
    Rect GetCharacterBounds(int index);

    /// <summary>Wählt <paramref name="laenge"/> Zeichen ab <paramref name="anfang"/>.</summary>
    void Select(int anfang, int laenge);
}

/// <summary>Ein Text, der auch seine Gestaltung, Zeilen und Absätze nennt.</summary>
public interface ITextAttributeProvider : ITextProvider {
    /// <summary>
    /// Die Gestaltung am Zeichen <paramref name="index"/>; setzt <paramref name="anfang"/> und <paramref name="ende"/>
    /// (ausschließlich) auf den Lauf, in dem sie gilt.
    /// </summary>
    TextAttribute GetAttributes(int index, ref int anfang, ref int ende);

    /// <summary>Die Zeile, in der <paramref name="index"/> liegt; das Ende ausschließlich.</summary>
    (int Anfang, int Ende) GetLineRange(int index);

    /// <summary>Der Absatz, in dem <paramref name="index"/> liegt; das Ende ausschließlich.</summary>
    (int Anfang, int Ende) GetParagraphRange(int index);
}

/// <summary>Ein Element, dessen Inhalt sich rollen läßt. Prozentwerte 0..100; -1, wo es nicht rollt.</summary>
public interface IScrollProvider {
    double HorizontalScrollPercent { get; }

    double VerticalScrollPercent { get; }

    /// <summary>Der sichtbare Anteil der Breite in Prozent.</summary>
    double HorizontalViewSize { get; }

    /// <summary>Der sichtbare Anteil der Höhe in Prozent.</summary>
    double VerticalViewSize { get; }

    bool HorizontallyScrollable { get; }

    bool VerticallyScrollable { get; }

    void Scroll(ScrollAmount horizontal, ScrollAmount vertical);

    /// <summary>Rollt auf die Stellung; -1 läßt eine Richtung unverändert.</summary>
    void SetScrollPercent(double horizontal, double vertical);
}

/// <summary>Ein Element, das seinen Behälter bis zu sich rollen läßt.</summary>
public interface IScrollItemProvider {
    void ScrollIntoView();
}

/// <summary>Ein Gitter aus Zeilen und Spalten.</summary>
public interface IGridProvider {
    int RowCount { get; }

    int ColumnCount { get; }
}

/// <summary>Eine Zelle eines <see cref="IGridProvider"/>; Zeile und Spalte zählen ab 0.</summary>
public interface IGridItemProvider {
    int Row { get; }

    int Column { get; }

    /// <summary>Das Gitter, zu dem die Zelle gehört.</summary>
    UIElement? ContainingGrid { get; }
}

/// <summary>Ein Gitter mit Kopfzeilen: eine Tabelle.</summary>
public interface ITableProvider : IGridProvider;

/// <summary>Eine Zelle einer Tabelle.</summary>
public interface ITableItemProvider : IGridItemProvider;

/// <summary>Ein Element, das sich verschieben läßt.</summary>
public interface ITransformProvider {
    /// <summary>Verschiebt das Element an die Stelle in Koordinaten seines Elternteils.</summary>
    void Move(double x, double y);
}
