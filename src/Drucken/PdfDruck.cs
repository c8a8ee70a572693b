using System;
using System.IO;
using System.Text;
using System.Threading;
using Wellavik.UI;
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Drucken;

/// <summary>
/// Schreibt einen <see cref="Druckauftrag"/> als PDF-Datei.
/// <para>
/// <see cref="Schreibe"/> zeichnet als <b>Vektor</b> aus dem
/// <see cref="DrawingList"/>-Befehlspaket jeder Seite. <see cref="SchreibeGerastert"/> betreibt den
/// Rasterweg mit einstellbarer Auflösung.
/// </para>
/// </summary>
public static class PdfDruck
{
  /// <summary>
  /// Schreibt <paramref name="auftrag"/> als <b>Vektor</b>-PDF. Seitenmaß ist das
  /// gewählte Papier in Punkten (1/72 Zoll).
  /// </summary>
  /// <param name="auftrag">Der aufzuzeichnende Auftrag.</param>
  /// <param name="ziel">Das Stream-Ziel.</param>
  /// <param name="abbruch">Abbruchmarke: vor jeder Seite wird sie abgefragt.</param>
  /// <exception cref="ArgumentNullException">falls <paramref name="auftrag"/> null ist.</exception>
  /// <exception cref="OperationCanceledException"> falls die Abbruchmarke ausgelöst ist; die PDF ist dann unvollständig und sollte verworfen werden.</exception>
  public static void Schreibe(Druckauftrag auftrag, Stream ziel, CancellationToken abbruch = default)
  {
    ArgumentNullException.ThrowIfNull(auftrag);
    // The writer is created before the first cancellation check, so even a token that is already
    // cancelled leaves whatever the constructor has put into the stream.
    var schreiber = new PdfSchreiber(ziel, auftrag.Titel);
    var seite = auftrag.Einrichtung.SeiteInPunkten;
    for (var i = 0; i < auftrag.Seitenzahl; i++)
    {
      // Cancellation is only checked between pages; a page that has started is always drawn
      // completely, and the writer is then never closed.
      abbruch.ThrowIfCancellationRequested();
      schreiber.FuegeVektorSeiteHinzu(Seitenraster.Zeichne(auftrag, i), seite.Width, seite.Height);
    }
    // Only reached after every page has been added; an exception from any page skips it, so the
    // stream stays unfinished.
    schreiber.Schliesse();
  }

  /// <summary>
  /// Schreibt <paramref name="auftrag"/> aus <b>Pixeln</b> als PDF, jede Seite als gerastertes
  /// Bild. Seitenmaß ist das gewählte Papier in Punkten.
  /// </summary>
  /// <param name="auftrag"> Der aufzuzeichnende Auftrag.</param>
  /// <param name="ziel">Das Stream-Ziel.</param>
  /// <param name="dpi"> Auflösung in Bildpunkten je Zoll, geklammert auf 36…600. Standard: <see cref="Seitenraster.StandardDpi"/>.</param>
  /// <param name="abbruch">Abbruchmarke: vor jeder Seite wird sie abgefragt.</param>
  /// <exception cref="ArgumentNullException">falls <paramref name="auftrag"/> null ist.</exception>
  /// <exception cref="OperationCanceledException"> falls die Abbruchmarke ausgelöst ist; die PDF ist dann unvollständig und sollte verworfen werden.</exception>
  public static void SchreibeGerastert(Druckauftrag auftrag, Stream ziel,
    double dpi = Seitenraster.StandardDpi, CancellationToken abbruch = default)
  {
    ArgumentNullException.ThrowIfNull(auftrag);
    var schreiber = new PdfSchreiber(ziel, auftrag.Titel);
    var seite = auftrag.Einrichtung.SeiteInPunkten;
    for (var i = 0; i < auftrag.Seitenzahl; i++)
    {
      // As on the vector path, a cancelled export leaves a truncated file without its closing
      // part.
      abbruch.ThrowIfCancellationRequested();
      // The page is sized in points from the paper, not from the pixel count, so a higher dpi only
      // adds detail and never changes the printed size.
      schreiber.FuegeSeiteHinzu(Seitenraster.Rastere(auftrag, i, dpi), seite.Width, seite.Height);
    }
    schreiber.Schliesse();
  }
}

/// <summary>
/// Überträgt das im <see cref="DrawingList"/> aufgezeichnete <b>Vektor</b>-Befehlspaket in den
/// PDF-Inhaltsstrom.
/// </summary>
internal static partial class PdfVektor
{
  /// <summary>Größte zulässige Schachteltiefe.</summary>
  public const int MaxTiefe = 2048;

  private static void Geometrie(StringBuilder w, PathGeometry g,
    Brush? fuellung, Pen? stift, IPdfMittel mittel)
  {
    if (g.Verbs.IsEmpty) return;
    if (fuellung is not null) Fuelle(w, g, fuellung, mittel);
    // A stroke with zero or negative thickness is dropped; the fill above is still written.
    if (stift is { Thickness: > 0 } s)
    {
      var c = Farbe(s.Brush);
      w.Append("q ");
      // Stroke opacity goes into the second argument while fill opacity stays at 1, the mirror of
      // the plain fill below.
      if (c.A < 255) w.Append('/').Append(mittel.Deckkraft(1, c.A / 255d)).Append(" gs ");
      w.Append(Z(s.Thickness)).Append(" w ")
       .Append(s.LineCap switch { PenLineCap.Round => 1, PenLineCap.Square => 2, _ => 0 }).Append(" J ")
       .Append(s.LineJoin switch { PenLineJoin.Round => 1, PenLineJoin.Bevel => 2, _ => 0 })
       .Append(" j ").Append(Z(s.MiterLimit)).Append(" M ");
      // Null means a solid line, so no dash operator is written and the default pattern stays in
      // force.
      var muster = Muster(s);
      if (muster is not null) w.Append(muster);
      Rgb(w, c).Append(" RG\n");
      Pfad(w, g);
      // The stroke is wrapped in q … Q so width, cap, join, dash and colour do not leak into later
      // shapes.
      w.Append("S Q\n");
    }
  }

  private static void Fuelle(StringBuilder w, PathGeometry g, Brush pinsel, IPdfMittel mittel)
  {
    // Offen endende Umrisse schließt die Füllung selbst.
    var stopf = g.FillRule == FillRule.EvenOdd ? "*" : "";

    if (pinsel is GradientBrush gb)
    {
      var verlauf = mittel.Verlauf(gb, out var deckkraft);
      w.Append("q ");
      Pfad(w, g);
      // The path is only used as a clip here (n paints nothing), and the shading then fills the
      // clipped area.
      w.Append('W').Append(stopf).Append(" n ");
      if (deckkraft is not null) w.Append('/').Append(deckkraft).Append(" gs ");
      // A radial gradient is drawn in a unit space scaled to the radii and moved to the centre, so
      // its two axes can differ.
      if (gb is RadialGradientBrush rb)
        w.Append(Z(rb.RadiusX)).Append(" 0 0 ").Append(Z(rb.RadiusY)).Append(' ')
         .Append(Z(rb.Center.X)).Append(' ').Append(Z(rb.Center.Y)).Append(" cm ");
      w.Append('/').Append(verlauf).Append(" sh Q\n");
      return;
    }

    var c = Farbe(pinsel);
    // A fully transparent solid brush writes nothing at all, not even an empty q … Q group.
    if (c.A == 0) return;
    w.Append("q ");
    if (c.A < 255) w.Append('/').Append(mittel.Deckkraft(c.A / 255d, 1)).Append(" gs ");
    Rgb(w, c).Append(" rg\n");
    Pfad(w, g);
    w.Append('f').Append(stopf).Append(" Q\n");
  }

  /// <summary>
  /// Liefert den Umriss mit der Füllregel <see cref="FillRule.NonZero"/>; trägt er sie schon,
  /// wird er unverändert zurückgegeben, sonst als Kopie.
  /// </summary>
  private static PathGeometry NonzeroKopie(PathGeometry umriss) =>
    umriss.FillRule == FillRule.NonZero
      ? umriss
      : new(umriss.Verbs.ToArray(), umriss.Points.ToArray(), FillRule.NonZero);

  /// <summary>Serialisiert einen <see cref="PathGeometry"/>-Weg in PDF-Pfadbefehle.</summary>
  internal static void Pfad(StringBuilder w, PathGeometry g)
  {
    var v = g.Verbs;
    var p = g.Points;
    var i = 0;
    var letzter = default(Point);
    foreach (var verb in v)
    {
      switch (verb)
      {
        // The guards on the point count silently skip a verb whose points are missing, and the
        // remaining verbs still read from the same index.
        case PathVerb.Move when i < p.Length:
          letzter = p[i++];
          Punkt(w, letzter).Append(" m\n");
          break;
        case PathVerb.Line when i < p.Length:
          letzter = p[i++];
          Punkt(w, letzter).Append(" l\n");
          break;
        case PathVerb.Quad when i + 1 < p.Length:
          var q = p[i];
          var e = p[i + 1];
          i += 2;
          // A quadratic curve becomes a cubic with control points two thirds of the way towards q.
          // With start (0,0), q (3,3) and end (6,0), this gives (2,2) and (4,2).
          Punkt(w, new(letzter.X + 2.0 / 3.0 * (q.X - letzter.X), letzter.Y + 2.0 / 3.0 * (q.Y - letzter.Y))).Append(' ');
          Punkt(w, new(e.X + 2.0 / 3.0 * (q.X - e.X), e.Y + 2.0 / 3.0 * (q.Y - e.Y))).Append(' ');
          Punkt(w, e).Append(" c\n");
          letzter = e;
          break;
        case PathVerb.Cubic when i + 2 < p.Length:
          Punkt(w, p[i]).Append(' ');
          Punkt(w, p[i + 1]).Append(' ');
          Punkt(w, p[i + 2]).Append(" c\n");
          letzter = p[i + 2];
          i += 3;
          break;
        case PathVerb.Close:
          w.Append("h\n");
          break;
      }
    }
  }

  /// <summary>
  /// Serialisiert das Strichmuster: DashArray in Vielfachen der Stiftbreite plus Startversatz.
  /// </summary>
  private static string? Muster(Pen s)
  {
    var m = s.DashArray;
    var summe = 0d;
    foreach (var l in m) summe += l;
    // The negated comparison also drops a NaN sum. A total dash length under 0.1 point counts as a
    // solid line, since such short dashes would print as a blur.
    if (m.IsEmpty || !(summe * s.Thickness >= 0.1)) return null;
    var w = new StringBuilder("[");
    for (var i = 0; i < m.Length; i++)
      w.Append(i == 0 ? "" : " ").Append(Z(Math.Max(0, m[i]) * s.Thickness));
    return w.Append("] ").Append(Z(s.DashOffset * s.Thickness)).Append(" d ").ToString();
  }

  private static StringBuilder Rgb(StringBuilder w, Color c) =>
    w.Append(Z(c.R / 255d)).Append(' ').Append(Z(c.G / 255d)).Append(' ').Append(Z(c.B / 255d));

  private static StringBuilder Punkt(StringBuilder w, Point p) => w.Append(Z(p.X)).Append(' ').Append(Z(p.Y));

  /// <summary>Die sechs Einträge einer <see cref="Matrix"/> als <c>PDF</c>-Matrixausdruck.</summary>
  internal static string Matrix(Matrix m) => $"{Z(m.M11)} {Z(m.M12)} {Z(m.M21)} {Z(m.M22)} {Z(m.OffsetX)} {Z(m.OffsetY)}";

  /// <summary>
  /// Eine Zahl als <c>PDF</c>-Zahl mit <b>invariantem Dezimalpunkt</b>, auf vier Nachkommastellen
  /// gerundet und auf ±3,2·10⁷ begrenzt. <c>NaN/∞</c> werden zu <c>0</c>.
  /// </summary>
  internal static string Z(double wert)
  {
    if (!double.IsFinite(wert)) return "0";
    // Rounding comes before the clamp, so values that round to zero are written as "0" rather than
    // "-0".
    wert = Math.Clamp(Math.Round(wert, 4), -3.2e7, 3.2e7);
    return wert == 0 ? "0"
      : wert.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
  }

  private enum Art : byte { Zustand, Gruppe, Uebergangen }
}
