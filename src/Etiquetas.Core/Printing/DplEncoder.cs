using System.Text;
using Etiquetas.Core.Model;
using static Etiquetas.Core.Printing.LanguageEncoders;

namespace Etiquetas.Core.Printing;

/// <summary>
/// Datamax DPL: la etiqueta se descarga como imagen en el formato ASCII de 7 bits de
/// Datamax y un formato de etiqueta la imprime. Las líneas terminan en CR.
/// </summary>
public sealed class DplEncoder : ILanguageEncoder
{
    /// <summary>
    /// Every DPL command starts with this control character.
    /// </summary>
    private const char Stx = '\x02';
    private const string ImageName = "PRINEREN";

    /// <summary>Modo métrico, sensor (separación, marca negra o continuo), largo máximo y velocidad.</summary>
    public byte[] JobHeader(LabelDocument doc, PrintSettings settings)
    {
        // Twice (height + gap) in tenths of mm, clamped to 1–9999: 50 mm + 3 mm gives 53 × 10 × 2
        // = 1060, sent as "M1060".
        int pitch = Math.Clamp((int)Math.Round((doc.HeightMm + doc.GapMm) * 10 * 2), 1, 9999);
        return Encoding.ASCII.GetBytes(Inv(
            $"{Stx}m\r{Sensor(doc, settings)}{Stx}M{pitch:0000}\r{Stx}S{SpeedCode(settings)}\r"));
    }

    /// <summary><c>&lt;STX&gt;e</c> separación, <c>&lt;STX&gt;r</c> marca negra,
    /// <c>&lt;STX&gt;c</c> continuo con su largo en décimas de mm (en cero para los sensores).</summary>
    private static string Sensor(LabelDocument doc, PrintSettings settings) => settings.MediaType switch
    {
        MediaType.BlackMark => $"{Stx}c0000\r{Stx}r\r",
        MediaType.Continuous => Inv($"{Stx}c{Math.Clamp((int)Math.Round(doc.HeightMm * 10), 1, 9999):0000}\r"),
        _ => $"{Stx}c0000\r{Stx}e\r",
    };

    /// <summary>Letra de velocidad de DPL: A = 1 pulgada/s, cada letra suma media.</summary>
    private static char SpeedCode(PrintSettings settings) => (char)('A' + Math.Clamp((settings.Speed - 1) * 2, 0, 25));

    /// <summary>Selecciona el sensor y avanza una etiqueta (<c>&lt;STX&gt;F</c>) para que la
    /// impresora se sitúe en el borde de la siguiente.</summary>
    public byte[] Calibrate(LabelDocument doc, PrintSettings settings)
        => Encoding.ASCII.GetBytes($"{Sensor(doc, settings)}{Stx}F\r");

    public byte[] Label(MonoImage mono, LabelDocument doc, PrintSettings settings, int copies)
    {
        // Cada fila de la imagen lleva su largo en dos cifras hexadecimales: como mucho 255 bytes.
        if (mono.BytesPerRow > 0xFF)
            throw new NotSupportedException($"En DPL a {settings.Dpi} dpi la etiqueta puede tener hasta {Units.DotsToMm(0xFF * 8, settings.Dpi):0.#} mm de ancho.");
        var sb = new StringBuilder();
        sb.Append($"{Stx}IAAF{ImageName}\r");
        for (int y = 0; y < mono.Height; y++)
        {
            // Row prefix "80" plus the byte count in two hex digits: 104 bytes gives "8068".
            sb.Append(Inv($"80{mono.BytesPerRow:X2}"));
            // Uppercase hex, two characters per byte of this row.
            sb.Append(Convert.ToHexString(mono.Data, y * mono.BytesPerRow, mono.BytesPerRow));
            sb.Append('\r');
        }
        // Ends the image data.
        sb.Append("FFFF\r");
        sb.Append(Inv($"{Stx}L\rD11\rH{Math.Clamp(settings.Darkness, 0, 30):00}\rP{SpeedCode(settings)}\r"));
        sb.Append($"1Y1100000000000{ImageName}\r");
        // At least one copy, always four digits.
        sb.Append(Inv($"Q{Math.Max(1, copies):0000}\rE\r"));
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>
    /// DPL needs nothing after the labels.
    /// </summary>
    public byte[] JobFooter(PrintSettings settings) => [];
}
