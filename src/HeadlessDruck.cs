/*
 * Pairs a print job with the PDF bytes produced for it.
 */
using Wellavik.UI.Dienste;

namespace Wellavik.UI.Hosts;
public sealed record HeadlessDruck(Druckauftrag Auftrag, byte[] Pdf);
