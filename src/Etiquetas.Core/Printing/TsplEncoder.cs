using System.Text;
using Etiquetas.Core.Model;
using static Etiquetas.Core.Printing.LanguageEncoders;

namespace Etiquetas.Core.Printing;

/// <summary>
/// TSC TSPL/TSPL2: la etiqueta va como <c>BITMAP</c> binario; líneas terminadas en CRLF.
/// </summary>
public sealed class TsplEncoder : ILanguageEncoder
{
    /// <summary>Tamaño, separación o marca negra, densidad (0-15), velocidad y origen.</summary>
    public byte[] JobHeader(LabelDocument doc, PrintSettings settings)
    {
        // Continuous media has no gap or mark, so both are set to zero.
        string media = settings.MediaType switch
        {
            MediaType.BlackMark => Inv($"BLINE {doc.GapMm:0.##} mm,0 mm"),
            MediaType.Continuous => "GAP 0,0",
            _ => Inv($"GAP {doc.GapMm:0.##} mm,0 mm"),
        };
        // Darkness 0–30 is halved to the 0–15 density range: 21 gives 10.5, which Math.Round takes
        // to 10, the even neighbour.
        int density = (int)Math.Round(Math.Clamp(settings.Darkness, 0, 30) / 2.0);
        // DIRECTION 0 and REFERENCE 0,0 are fixed because offsets and upside-down printing are
        // already drawn into the image.
        return Encoding.ASCII.GetBytes(Inv(
            $"SIZE {doc.WidthMm:0.##} mm,{doc.HeightMm:0.##} mm\r\n{media}\r\nDENSITY {density}\r\nSPEED {Math.Max(1, settings.Speed)}\r\nDIRECTION 0\r\nREFERENCE 0,0\r\n"));
    }

    /// <summary><c>GAPDETECT</c> o <c>BLINEDETECT</c>; el papel continuo no tiene nada que medir.</summary>
    public byte[] Calibrate(LabelDocument doc, PrintSettings settings) => Encoding.ASCII.GetBytes(settings.MediaType switch
    {
        MediaType.BlackMark => "BLINEDETECT\r\n",
        MediaType.Continuous => "",
        _ => "GAPDETECT\r\n",
    });

    /// <summary>En el BITMAP de TSPL un bit 0 imprime negro: los bytes van invertidos.</summary>
    public byte[] Label(MonoImage mono, LabelDocument doc, PrintSettings settings, int copies)
    {
        using var stream = new MemoryStream();
        // Width is given in bytes per row and mode 0 overwrites; the raw bitmap bytes follow the
        // last comma directly.
        stream.Write(Encoding.ASCII.GetBytes(Inv($"CLS\r\nBITMAP 0,0,{mono.BytesPerRow},{mono.Height},0,")));
        foreach (byte b in mono.Data) stream.WriteByte((byte)~b);
        // One set per label, with copies as the copy count, at least 1.
        stream.Write(Encoding.ASCII.GetBytes(Inv($"\r\nPRINT 1,{Math.Max(1, copies)}\r\n")));
        return stream.ToArray();
    }

    /// <summary>
    /// TSPL needs nothing after the last label.
    /// </summary>
    public byte[] JobFooter(PrintSettings settings) => [];
}
