/*
 * Picks the command encoder for a printer language and formats interpolated command strings with
 * the invariant culture. Any unlisted language value gets the ZPL encoder.
 */
using Etiquetas.Core.Model;
using System.Globalization;

namespace Etiquetas.Core.Printing;

public static class LanguageEncoders
{
    public static ILanguageEncoder For(PrinterLanguage language) => language switch
    {
        PrinterLanguage.Zpl => new ZplEncoder(),
        PrinterLanguage.Tspl => new TsplEncoder(),
        PrinterLanguage.Dpl => new DplEncoder(),
        _ => new ZplEncoder(),
    };

    /// <summary>
    /// Formatting with InvariantCulture keeps decimal points as '.' whatever the thread culture is.
    /// </summary>
    internal static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}
