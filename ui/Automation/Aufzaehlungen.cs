namespace Wellavik.UI.Automation;

/// <summary>Die Rolle, in der ein Element einem Bildschirmleser erscheint.</summary>
public enum AutomationRolle {
    // First and zero, so an element appears only once it names a role.
    /// <summary>Ohne Knoten; die Kinder hängen am nächsten Vorfahren mit Rolle.</summary>
    Privat = 0,
    Fenster,
    Dialog,
    Text,
    Tabelle,
    /// <summary>Eine Zelle einer <see cref="Tabelle"/>.</summary>
    TabellenElement,
    Zeile,
    KopfZeile,
    Spaltenkopf,
    ListenKopf,
    /// <summary>Ein Teiler zwischen zwei Bereichen.</summary>
    Teiler,
    /// <summary>Eine Reihe von Elementen mit einer <see cref="AutomationOrientation"/>.</summary>
    Reihe,
    Bildlauf,
}

/// <summary>Der veränderliche Zustand eines Elements.</summary>
[Flags]
public enum AutomationZustand {
    None = 0,
    /// <summary>Außerhalb des sichtbaren Bereichs.</summary>
    Offscreen = 1,
}

/// <summary>Wie dringlich Änderungen und Meldungen vorgelesen werden.</summary>
public enum AutomationLiveSetting {
    /// <summary>Änderungen werden nicht von selbst vorgelesen.</summary>
    Off,
    /// <summary>Nach dem, was gerade vorgelesen wird.</summary>
    Polite,
    /// <summary>Unterbricht, was gerade vorgelesen wird.</summary>
    Assertive,
}

/// <summary>Die Ausrichtung einer Reihe oder eines Teilers.</summary>
public enum AutomationOrientation {
    /// <summary>Nicht angegeben; ein Teiler folgt dann seinem Rechteck.</summary>
    Unbekannt,
    Waagrecht,
    Senkrecht,
}

/// <summary>Der Zustand eines Umschalters.</summary>
public enum ToggleState { Off, On, Indeterminate }

/// <summary>Der Zustand eines klappbaren Elements.</summary>
public enum ExpandCollapseState {
    Collapsed,
    Expanded,
    PartiallyExpanded,
    /// <summary>Hat nichts zu klappen.</summary>
    LeafNode,
}

// Fixed values 0..4: hosts pass them as plain numbers.
/// <summary>Wie weit ein Bildlauf je Richtung geht.</summary>
public enum ScrollAmount {
    LargeDecrement = 0,
    SmallDecrement = 1,
    NoAmount = 2,
    LargeIncrement = 3,
    SmallIncrement = 4,
}

/// <summary>Die Gestaltung, die in einem Lauf eines Textes gilt.</summary>
[Flags]
public enum TextAttribute {
    Keine = 0,
    Fett = 1,
    Kursiv = 2,
    Unterstrichen = 4,
    Durchgestrichen = 8,
}

/// <summary>Die Muster, nach denen <see cref="Peers.AutomationPeer.GetPattern"/> gefragt wird.</summary>
public enum PatternInterface {
    Invoke,
    Toggle,
    ExpandCollapse,
    Selection,
    SelectionItem,
    Value,
    RangeValue,
    Text,
    Scroll,
    ScrollItem,
    Grid,
    GridItem,
    Table,
    TableItem,
    Transform,
}
