using System.Text;
using Etiquetas.Core.Model;
using static Etiquetas.Core.Printing.LanguageEncoders;

namespace Etiquetas.Core.Printing;

/// <summary>
/// Zebra ZPL II: la etiqueta va como gráfico <c>^GFA</c> en hexadecimal sin comprimir.
/// </summary>
public sealed class ZplEncoder : ILanguageEncoder
{
    /// <summary><c>~SD</c> oscuridad, y un formato con ancho, largo, sensor y velocidad.</summary>
    public byte[] JobHeader(LabelDocument doc, PrintSettings settings)
    {
        // Sizes are rounded to whole dots. For example, 50 mm at 203 dpi is 399.6 dots and goes
        // out as ^PW400.
        int width = (int)Math.Round(Units.MmToDots(doc.WidthMm, settings.Dpi));
        int length = (int)Math.Round(Units.MmToDots(doc.HeightMm, settings.Dpi));
        string media = settings.MediaType switch
        {
            MediaType.BlackMark => "M",
            MediaType.Continuous => "N",
            _ => "Y",
        };
        // Darkness is clamped to 0–30 and padded to two digits. Speed is clamped to 1–14.
        return Encoding.ASCII.GetBytes(Inv(
            $"~SD{Math.Clamp(settings.Darkness, 0, 30):00}\r\n^XA^PW{width}^LL{length}^MN{media}^PR{Math.Clamp(settings.Speed, 1, 14)}^XZ\r\n"));
    }

    /// <summary><c>~JC</c>: mide el largo de la etiqueta y ajusta los sensores.</summary>
    public byte[] Calibrate(LabelDocument doc, PrintSettings settings) => Encoding.ASCII.GetBytes("~JC\r\n");

    public byte[] Label(MonoImage mono, LabelDocument doc, PrintSettings settings, int copies)
    {
        int total = mono.Data.Length;
        // The data is uncompressed hex, two characters per byte, so both ^GFA byte counts are the
        // raw length. A copy count below 1 prints one label.
        return Encoding.ASCII.GetBytes(Inv(
            $"^XA^FO0,0^GFA,{total},{total},{mono.BytesPerRow},{Convert.ToHexString(mono.Data)}^FS^PQ{Math.Max(1, copies)}^XZ\r\n"));
    }

    /// <summary>
    /// ZPL has nothing to close after the last label.
    /// </summary>
    public byte[] JobFooter(PrintSettings settings) => [];
}
