using System.Text;
using System.Linq;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Übersetzt zwischen einem <see cref="DataObject"/> und den Formaten der Zieh- und Zwischenablagewendung einer Plattform.</summary>
/// <remarks>
/// Dateien und Adressen werden als URI-Liste getragen, Text als UTF-8, HTML unverändert.
/// </remarks>
public static class Ziehformate
{
    /// <summary>Die URI-Liste — eine URI je Zeile.</summary>
    public const string UriListe = "text/uri-list";

    /// <summary>UTF-8-Text.</summary>
    public const string TextUtf8 = "text/plain;charset=utf-8";
    /// <summary>Text ohne Zeichensatzangabe.</summary>
    public const string Text = "text/plain";
    /// <summary>UTF-8-Text unter dem X11-Zielnamen.</summary>
    public const string Utf8String = "UTF8_STRING";
    /// <summary>HTML — gelesen als UTF-8.</summary>
    public const string Html = "text/html";

    /// <summary>Höchstzahl der gelesenen Zeilen einer URI-Liste.</summary>
    public const int MaxEintraege = 10000;

    /// <summary>Die Formate, die ein <see cref="DataObject"/> anbieten kann.</summary>
    public static IReadOnlyList<string> Angeboten(DataObject daten)
    {
        ArgumentNullException.ThrowIfNull(daten);
        var fmt = new List<string>();
        if (daten.AlleDateipfade().Count > 0 || daten.GetAdressen().Count > 0) fmt.Add(UriListe);
        if (TextVon(daten) is not null) fmt.AddRange([TextUtf8, Utf8String, Text]);
        return fmt;
    }

    private static string? TextVon(DataObject daten)
    {
        string? text = daten.GetText();
        // Without text, addresses and file paths joined by LF stand in as text, so a text format
        // is offered whenever a URI list is.
        if (text is null && (daten.GetAdressen().Count > 0 || daten.AlleDateipfade().Count > 0))
            text = string.Join('\n', daten.GetAdressen().Select(u => u.AbsoluteUri).Concat(daten.AlleDateipfade()));
        return text;
    }

    /// <summary>Der Inhalt eines Formats aus einem <see cref="DataObject"/>; <see langword="null"/>, wenn es das Format nicht hat.</summary>
    public static byte[]? Inhalt(DataObject daten, string typ)
    {
        ArgumentNullException.ThrowIfNull(daten);
        if (typ == UriListe)
        {
            // Files come first, then addresses, the same order TextVon uses.
            var alle = daten.AlleDateipfade().Select(DateiAdresse).Concat(daten.GetAdressen()).ToList();
            return alle.Count == 0 ? null : Encoding.UTF8.GetBytes(SchreibeUriListe(alle));
        }
        if (typ is TextUtf8 or Utf8String or Text)
        {
            var text = TextVon(daten);
            return text is null ? null : Encoding.UTF8.GetBytes(text);
        }
        return null;
    }

    /// <summary>Die Datei-URI zu einem Pfad.</summary>
    public static Uri DateiAdresse(string pfad) => new(Path.GetFullPath(pfad));

    /// <summary>Schreibt eine URI-Liste, jede Zeile mit CRLF abgeschlossen.</summary>
    public static string SchreibeUriListe(IEnumerable<Uri> adressen)
    {
        var text = new StringBuilder();
        // Every line, including the last, ends in CRLF, so an empty sequence gives an empty
        // string.
        foreach (var adresse in adressen) text.Append(adresse.AbsoluteUri).Append("\r\n");
        return text.ToString();
    }

    /// <summary>
    /// Liest eine URI-Liste in lokale Dateipfade und übrige Adressen.
    /// </summary>
    /// <remarks>
    /// Leere Zeilen und Kommentarzeilen (<c>#</c>) werden übersprungen. Datei-URIs ohne Rechner oder mit <c>localhost</c> werden zu Pfaden;
    /// Datei-URIs mit einem anderen Rechner werden verworfen.
    /// </remarks>
    /// <returns>(lokale Pfade, übrige Adressen).</returns>
    public static (IReadOnlyList<string> Pfade, IReadOnlyList<Uri> Adressen) LiesUriListe(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var pfade = new List<string>();
        var adressen = new List<Uri>();
        // Splitting on LF only works for CRLF lists because Trim removes the trailing CR; lines
        // after the first MaxEintraege, comments and blanks included, are ignored.
        foreach (var rohzeile in text.Split('\n').Take(MaxEintraege))
        {
            var zeile = rohzeile.Trim();
            if (zeile.Length == 0 || zeile[0] == '#') continue;
            if (!Uri.TryCreate(zeile, UriKind.Absolute, out var u)) continue;
            // File URIs naming another host fall through both branches and are discarded.
            if (u.IsFile && (u.Host.Length == 0 || u.Host == "localhost"))
            {
                pfade.Add(new UriBuilder(u) { Host = "" }.Uri.LocalPath);
            }
            else if (!u.IsFile) adressen.Add(u);
        }
        return (pfade, adressen);
    }

    /// <summary>
    /// Baut aus den angebotenen Formaten ein <see cref="DataObject"/> — <see cref="Ziehformate.UriListe"/> wird zu
    /// Dateien und Adressen, Text und HTML zu ihrem Wert.
    /// </summary>
    public static DataObject AusTypen(IReadOnlyDictionary<string, byte[]> typen)
    {
        ArgumentNullException.ThrowIfNull(typen);
        var daten = new DataObject();
        if (typen.TryGetValue(UriListe, out var uriB))
        {
            var (pfade, adressen) = LiesUriListe(Utf8Inhalt(uriB));
            // Paths are stored both as file names and as Pfaddatei entries.
            if (pfade.Count > 0) { daten.SetFiles(pfade); daten.SetDateien([.. pfade.Select(p => (Datei)new Pfaddatei(p))]); }
            if (adressen.Count > 0) daten.SetAdressen(adressen);
        }
        // Only the first text format found in this order is used, so UTF-8 text wins over the
        // others.
        foreach (var fmt in new[] { TextUtf8, Utf8String, Text })
            if (typen.TryGetValue(fmt, out var textB)) { daten.SetText(Utf8Inhalt(textB)); break; }
        if (typen.TryGetValue(Html, out var htmlB)) daten.SetData(Html, Utf8Inhalt(htmlB));
        return daten;
    }

    /// <summary>Das beste gelesene Format unter den angebotenen — für den Abwurf.</summary>
    public static string? Bester(IEnumerable<string> angeboten)
    {
        var vorhanden = angeboten.ToHashSet(StringComparer.Ordinal);
        // Order of Gelesen decides preference, not order of the offered list; matching is ordinal,
        // so case must agree.
        return Gelesen.FirstOrDefault(vorhanden.Contains);
    }

    private static string Utf8Inhalt(byte[] bytes)
    {
        // Content stops at the first zero byte, since native buffers may carry a terminator.
        int n = Array.IndexOf(bytes, (byte)0);
        return Encoding.UTF8.GetString(bytes, 0, n < 0 ? bytes.Length : n);
    }

    /// <summary>Alle gelesenen Formatnamen, das bevorzugte zuerst.</summary>
    public static IReadOnlyList<string> Gelesen { get; } = [UriListe, TextUtf8, Utf8String, Text, Html];
}
