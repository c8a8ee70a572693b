using System.Collections.Generic;
using System.Text;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Drucken;

internal static partial class PdfVektor
{
  /// <summary>
  /// Spielt <paramref name="liste"/> (Layouteinheiten zu 1/96 Zoll, y nach unten) als Inhaltsstrom
  /// einer Seite ab, die <paramref name="hoehe"/> Punkte hoch ist.
  /// </summary>
  /// <param name="liste">Das Befehlspaket der Seite.</param>
  /// <param name="hoehe">Seitenhöhe in Punkten.</param>
  /// <param name="mittel">Legt Bilder, Schriften, Deckkräfte und Gruppen an.</param>
  /// <returns>Der Inhaltsstrom, noch mit den Platzhaltern der Glyphen.</returns>
  internal static string Seite(DrawingList liste, double hoehe, IPdfMittel mittel)
  {
    var seite = new StringBuilder("0.75 0 0 -0.75 0 ").Append(Z(hoehe)).Append(" cm\n");
    var w = seite;
    // One entry per push. A group keeps the builder it interrupted, so its content can go into its
    // own form and the outer stream continues at the pop.
    var stapel = new Stack<(Art Art, StringBuilder Aussen, double Deckkraft)>();

    void Schiebe(Art art, double deckkraft = 1) => stapel.Push((art, w, deckkraft));

    void Schliesse()
    {
      var (art, aussen, o) = stapel.Pop();
      if (art == Art.Zustand) w.Append("Q\n");
      if (art != Art.Gruppe) return;
      var inhalt = w.ToString();
      w = aussen;
      // A group that drew nothing would only add an empty form object.
      if (inhalt.Length > 0)
        w.Append("q /").Append(mittel.Deckkraft(o, o)).Append(" gs /").Append(mittel.Gruppe(inhalt)).Append(" Do Q\n");
    }

    foreach (var befehl in liste.Befehle)
    {
      // While the top entry is skipped, nested pushes still get an entry of their own, so the pop
      // that ends the skipped part is the one matching its push.
      var uebergehen = stapel.Count > 0 && stapel.Peek().Art == Art.Uebergangen;
      switch (befehl)
      {
        case Hebe:
          // An unmatched pop has nothing to close and is dropped.
          if (stapel.Count > 0) Schliesse();
          break;
        case SchiebeTransformation or SchiebeAusschnitt or SchiebeDeckkraft when uebergehen || stapel.Count >= MaxTiefe:
          Schiebe(Art.Uebergangen);
          break;
        case Zeichenbefehl when uebergehen:
          break;
        case SchiebeTransformation(var m):
          w.Append("q ").Append(Matrix(m)).Append(" cm\n");
          Schiebe(Art.Zustand);
          break;
        case SchiebeAusschnitt(var g):
          var vor = w.Length;
          w.Append("q ");
          Pfad(w, g);
          // No path written (no verbs, or only verbs without their points) means nothing stays
          // visible, and W without a current path is invalid, so the content is skipped.
          if (w.Length == vor + 2)
          {
            w.Length = vor;
            Schiebe(Art.Uebergangen);
            break;
          }
          w.Append('W').Append(g.FillRule == FillRule.EvenOdd ? "*" : "").Append(" n\n");
          Schiebe(Art.Zustand);
          break;
        case SchiebeDeckkraft(var o):
          // The negated test also skips NaN, like zero.
          if (!(o > 0)) Schiebe(Art.Uebergangen);
          else if (o >= 1)
          {
            // Still a q, so the pop can always answer with Q.
            w.Append("q\n");
            Schiebe(Art.Zustand);
          }
          else
          {
            // Opacity must apply to the content as a whole, not to each shape, so the content is
            // collected and drawn later as one transparency group.
            Schiebe(Art.Gruppe, o);
            w = new StringBuilder();
          }
          break;
        case ZeichneGeometrie(var g, var pinsel, var stift):
          Geometrie(w, g, pinsel, stift, mittel);
          break;
        case ZeichneBild(var bild, var ziel):
          // An image paints the unit square with y up; the negative height flips it back under the
          // page's y-down transform.
          w.Append("q ").Append(Z(ziel.Width)).Append(" 0 0 ").Append(Z(-ziel.Height)).Append(' ')
           .Append(Z(ziel.X)).Append(' ').Append(Z(ziel.Bottom)).Append(" cm /")
           .Append(mittel.Bild(bild)).Append(" Do Q\n");
          break;
        case ZeichneGlyphen z:
          Glyphen(w, z, mittel);
          break;
      }
    }
    // Pushes left open at the end are closed innermost first, so every q and every group is ended.
    while (stapel.Count > 0) Schliesse();
    return seite.ToString();
  }

  /// <summary>Schreibt einen Glyphenlauf als Text mit eingebetteter Schrift.</summary>
  private static void Glyphen(StringBuilder w, ZeichneGlyphen z, IPdfMittel mittel)
  {
    var c = Farbe(z.Pinsel);
    // Like a fill, fully transparent text writes nothing.
    if (c.A == 0) return;
    w.Append("q ");
    if (c.A < 255) w.Append('/').Append(mittel.Deckkraft(c.A / 255d, 1)).Append(" gs ");
    Rgb(w, c).Append(" rg\nBT /").Append(mittel.Schrift(z.Schrift)).Append(' ').Append(Z(z.Groesse)).Append(" Tf\n");
    for (var i = 0; i < z.Glyphen.Length; i++)
    {
      // Tm replaces the text matrix for every glyph; its -1 turns the glyph upright again under
      // the y-down page transform.
      w.Append("1 0 0 -1 ");
      Punkt(w, z.Ursprung[i]).Append(" Tm ").Append(mittel.Glyphe(z.Schrift, z.Glyphen[i])).Append(" Tj\n");
    }
    w.Append("ET Q\n");
  }

  /// <summary>
  /// Die Farbe eines Pinsels: bei einem Verlauf der erste Farbhalt der Liste; ohne Farbhalt,
  /// ohne Pinsel oder bei anderen Pinseln durchsichtig.
  /// </summary>
  private static Color Farbe(Brush? pinsel) => pinsel switch
  {
    SolidColorBrush s => s.Color,
    GradientBrush { Stops.Count: > 0 } v => v.Stops[0].Color,
    _ => default,
  };
}
