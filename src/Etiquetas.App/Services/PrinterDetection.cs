using System.Text.RegularExpressions;
using Etiquetas.Core.Model;

namespace Etiquetas.App.Services;

/// <summary>
/// Deduce el lenguaje y la resolución de una impresora por el nombre de su cola de Windows
/// (los drivers suelen llevar la marca y los dpi en el nombre).
/// </summary>
public static partial class PrinterDetection
{
    /// <summary>
    /// Zebra/ZDesigner → ZPL, TSC/3nStar → TSPL, Datamax → DPL; «300dpi», «600 dpi»… → esa
    /// resolución. <c>null</c> en lo que el nombre no dice.
    /// </summary>
    public static (PrinterLanguage? Language, int? Dpi) Guess(string printerName)
    {
        // A null name becomes empty, so every check fails and both results come back null.
        var name = printerName ?? "";
        // Brands are tried in this order and the first match wins. Matching ignores case and only
        // requires no letter or digit right before the brand.
        PrinterLanguage? language =
            Brand(name, "zebra|zdesigner") ? PrinterLanguage.Zpl
            : Brand(name, "tsc|3nstar") ? PrinterLanguage.Tspl
            : Brand(name, "datamax") ? PrinterLanguage.Dpl
            : null;
        // The lookbehind rejects numbers glued to other digits, so "1300dpi" does not match. 200
        // is reported as 203; the other values are kept as written.
        int? dpi = DpiInName().Match(name) is { Success: true } m
            ? m.Groups[1].Value == "200" ? 203 : int.Parse(m.Groups[1].Value)   // TSC llama «200 dpi» a los 203
            : null;
        return (language, dpi);
    }

    // La marca como palabra suelta: «TSC TTP-244», «ZDesigner GK420t», «Datamax-O'Neil».
    private static bool Brand(string name, string brands)
        => Regex.IsMatch(name, $@"(?<![a-z0-9])({brands})", RegexOptions.IgnoreCase);

    /// <summary>
    /// Allows spaces or a hyphen before "dpi": "300dpi", "300 dpi", "300-dpi".
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(200|203|300|600)\s*-?\s*dpi", RegexOptions.IgnoreCase)]
    private static partial Regex DpiInName();
}
