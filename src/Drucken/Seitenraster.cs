using System;
using Wellavik.UI;
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;
using Media = Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Drucken;

/// <summary>
/// Zeichnet die Seiten eines <see cref="Druckauftrag"/> als Befehlspaket oder in Pixel.
/// </summary>
public static class Seitenraster
{
  /// <summary>Standardauflösung für den Rasterweg.</summary>
  public const double StandardDpi = 300;

  /// <summary>Untergrenze der einstellbaren Auflösung.</summary>
  public const double MinDpi = 36;

  /// <summary>Obergrenze der einstellbaren Auflösung für den Rasterweg.</summary>
  public const double MaxDpi = 600;

  /// <summary>
  /// Zeichnet Seite <paramref name="index"/> als <see cref="DrawingList"/>-Befehlspaket.
  /// </summary>
  /// <param name="auftrag">Der Auftrag.</param>
  /// <param name="index">Index der Seite.</param>
  /// <returns>Das aufgezeichnete Befehlspaket der Seite.</returns>
  /// <exception cref="ArgumentNullException">falls <paramref name="auftrag"/> null ist.</exception>
  public static DrawingList Zeichne(Druckauftrag auftrag, int index)
  {
    ArgumentNullException.ThrowIfNull(auftrag);
    var baum = auftrag.BaueSeite(index);
    // Maßstab 300/96.
    baum.Skalierung = StandardDpi / 96.0;
    LayoutManager.Aktualisiere(baum, auftrag.Einrichtung.Seite);

    var ctx = new Media.DrawingContext();
    baum.Zeichne(ctx);
    return ctx.Close();
  }

  /// <summary>
  /// Rastert Seite <paramref name="index"/> auf weißen Hintergrund bei der
  /// gewünschten <paramref name="dpi"/>-Auflösung; grenzt auf 36…600 dpi.
  /// </summary>
  public static PixelFlaeche Rastere(Druckauftrag auftrag, int index, double dpi = StandardDpi)
  {
    ArgumentNullException.ThrowIfNull(auftrag);
    // NaN or infinity falls back to 300 dpi rather than the nearest bound; finite values outside
    // the range are clamped, so 20 becomes 36 and 1200 becomes 600.
    dpi = double.IsFinite(dpi) ? Math.Clamp(dpi, MinDpi, MaxDpi) : StandardDpi;

    var flaeche = new Darstellung(auftrag.BaueSeite(index), Media.Color.FromRgb(255, 255, 255));
    // The scale is relative to 96 dpi, so 300 dpi gives 3.125 pixels per layout unit.
    flaeche.Zeichne(auftrag.Einrichtung.Seite, dpi / 96.0);
    return flaeche.Flaeche;
  }
}
