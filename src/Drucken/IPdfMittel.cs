using Wellavik.Global.Fonts;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Drucken;

/// <summary>
/// Legt die Mittel einer PDF-Seite an und gibt jeweils ihren Namen zurueck.
/// </summary>
internal interface IPdfMittel
{
    string Bild(BitmapSource bild);

    /// <summary>
    /// Fill and stroke opacity are taken separately and share one returned name.
    /// </summary>
    string Deckkraft(double fuellung, double strich);

    /// <summary>
    /// The second name is returned through the out parameter for the mask, alongside the gradient's
    /// own name.
    /// </summary>
    string Verlauf(GradientBrush pinsel, out string maske);

    string Schrift(TrueTypeFont schrift);

    string Glyphe(TrueTypeFont schrift, int glyphe);

    string Gruppe(string inhalt);
}
