/*
 * Builds each printer family's media-query and configuration-print commands, decides when a reply
 * is finished, and turns it into a label length (and, for TSPL, a gap) in millimetres. A caller
 * sends MediaQueryCommand, feeds the growing answer to IsComplete until it returns true, then
 * passes it to Parse with the printhead dpi. Any family other than ZPL and TSPL is treated as DPL.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Etiquetas.Core.Model;

namespace Etiquetas.Core.Printing;

/// <summary>
/// Asks a printer for the loaded media's measurements (ZPL <c>~HS</c>, DPL its
/// status query, TSPL a settings echo) and reads the answer back.
/// </summary>
public static partial class PrinterQuery
{
    private const char Stx = '\x02';

    /// <summary>
    /// The DPL form is STX-prefixed and ends with a lone carriage return, while the ZPL and TSPL
    /// forms end with CRLF; the TSPL form asks for two lines, PAPER= and GAP=.
    /// </summary>
    public static byte[] MediaQueryCommand(PrinterLanguage language)
        => System.Text.Encoding.ASCII.GetBytes(language switch
        {
            PrinterLanguage.Zpl => "~HS\r\n",
            PrinterLanguage.Tspl => "OUT \"PAPER=\";GETSETTING$(\"CONFIG\",\"TSPL\",\"PAPER SIZE\")\r\n"
                                  + "OUT \"GAP=\";GETSETTING$(\"CONFIG\",\"TSPL\",\"GAP SIZE\")\r\n",
            _ => $"{Stx}KC\r",
        });

    /// <summary>True once the answer can no longer grow, so a reader can stop.</summary>
    public static bool IsComplete(PrinterLanguage language, string response) => language switch
    {
        PrinterLanguage.Zpl => response.Count(c => c == Etx) >= 3,
        PrinterLanguage.Tspl => response.Contains("GAP=") && response.TrimEnd(' ').EndsWith('\n'),
        _ => response.Contains("LABEL LENGTH", StringComparison.OrdinalIgnoreCase)
             && LabelLengthLine().IsMatch(response),
    };

    /// <param name="dpi">printhead resolution; only needed to read a dots body</param>
    public static MediaMeasurement? Parse(PrinterLanguage language, string response, int dpi)
    {
        if (string.IsNullOrWhiteSpace(response)) return null;
        return language switch
        {
            PrinterLanguage.Zpl => ParseZpl(response, dpi),
            PrinterLanguage.Tspl => ParseTspl(response, dpi),
            _ => ParseDpl(response),
        };
    }

    /// <summary>Reads the label length from the first ~HS record.</summary>
    private static MediaMeasurement? ParseZpl(string response, int dpi)
    {
        // Only the text before the first ETX is used, stripped of STX and line breaks; the fourth
        // comma-separated field is read as dots, so "030,0,0,0812" gives 812 dots, converted with
        // dpi, and a zero or unparsable field gives null.
        string record = response.Split(Etx)[0].Trim(Stx, '\r', '\n', ' ');
        string[] fields = record.Split(',');
        if (fields.Length < 4 || !int.TryParse(fields[3].Trim(), out int length) || length <= 0)
            return null;
        return new MediaMeasurement(Math.Round(Units.DotsToMm(length, dpi), 1),
                                    GapMm: null, response);
    }

    /// <summary>
    /// The number may use a comma or a point as decimal separator; the unit group takes letters or
    /// a double quote and is empty when the printer reports a bare number.
    /// </summary>
    [GeneratedRegex(@"PAPER=[ \t]*([0-9.,]+)[ \t]*([a-z""]*)", RegexOptions.IgnoreCase)]
    private static partial Regex TsplPaper();
    [GeneratedRegex(@"GAP=[ \t]*([0-9.,]+)[ \t]*([a-z""]*)", RegexOptions.IgnoreCase)]
    private static partial Regex TsplGap();

    private static MediaMeasurement? ParseTspl(string response, int dpi)
    {
        var paper = TsplPaper().Match(response);
        if (!paper.Success) return null;
        double? mm = ToMm(paper.Groups[1].Value, paper.Groups[2].Value, dpi);
        // A zero, negative or unconvertible paper size means no measurement at all; a missing or
        // unreadable gap only leaves GapMm null.
        if (mm is null or <= 0) return null;
        double? gap = TsplGap().Match(response) is { Success: true } gm
            ? ToMm(gm.Groups[1].Value, gm.Groups[2].Value, dpi) : null;
        return new MediaMeasurement(Math.Round(mm.Value, 1),
                                    gap is null ? null : Math.Round(gap.Value, 1),
                                    response);
    }

    /// <summary>
    /// The number is expected on a line after the LABEL LENGTH heading, with any non-digit text
    /// before it, and must be followed by in or mm.
    /// </summary>
    [GeneratedRegex(@"LABEL LENGTH\s*[\r\n]+\s*[^\d]*([0-9]+(?:[.,][0-9]+)?)\s*(in|mm)",
                    RegexOptions.IgnoreCase)]
    private static partial Regex LabelLengthLine();

    private static MediaMeasurement? ParseDpl(string response)
    {
        var m = LabelLengthLine().Match(response);
        if (!m.Success) return null;
        // With dpi 0 a dots value could not be converted, but this regex only ever captures in or
        // mm.
        double? mm = ToMm(m.Groups[1].Value, m.Groups[2].Value, dpi: 0);
        if (mm is null or <= 0) return null;
        return new MediaMeasurement(Math.Round(mm.Value, 1), null, response);
    }

    private static double? ToMm(string number, string unit, int dpi)
    {
        // The comma becomes a point so "4,5" and "4.5" both parse as 4.5 under the invariant
        // culture.
        if (!double.TryParse(number.Replace(',', '.'), NumberStyles.Float,
                              CultureInfo.InvariantCulture, out double value))
            return null;
        unit = unit.Trim().ToLowerInvariant();
        if (unit.StartsWith("mm")) return value;
        if (unit.StartsWith("in") || unit == "\"") return value * 25.4;
        // An empty unit counts as dots and needs a positive dpi, so "812" with dpi 0 returns null.
        if (unit.StartsWith("dot") || unit.Length == 0)
            return dpi > 0 ? Units.DotsToMm(value, dpi) : null;
        return null;
    }

    private const char Etx = '\x03';

    /// <summary>
    /// The family's own "print the configuration" command: ZPL <c>~WC</c>,
    /// DPL <c>Z</c>, TSPL <c>SELFTEST</c>.
    /// </summary>
    public static byte[] PrintConfigurationCommand(PrinterLanguage language)
        => System.Text.Encoding.ASCII.GetBytes(language switch
        {
            PrinterLanguage.Zpl => "~WC\r\n",
            PrinterLanguage.Tspl => "SELFTEST\r\n",
            _ => $"{Stx}Z\r",
        });
}
