/*
 * Validates barcode data and completes it, encodes it with ZXing's MultiFormatWriter at zero
 * margin, and copies the resulting bit matrix into a BarcodeMatrix. EncodeCore reports bad input
 * as a message in the second tuple item instead of throwing, and it also turns encoder exceptions
 * into that message. ToGs1 turns the parenthesized GS1 text into Code 128 contents. Linear symbols
 * and PDF417 have their repeated rows collapsed. A linear symbol that still has more than one row
 * is refused.
 */
using System.Text;
using System.Text.RegularExpressions;
using Etiquetas.Core.Model;
using ZXing;
using ZXing.OneD;
using ZXing.QrCode.Internal;

namespace Etiquetas.Core.Rendering;

/// <summary>
/// Codificación: valida el dato, completa el dígito verificador y arma la matriz de
/// módulos con ZXing, sin margen (el margen blanco lo agrega LabelRenderer).
/// </summary>
public static partial class BarcodeEncoder
{
    /// <summary>
    /// ZXing's Code 128 writer reads this character as FNC1, so it is placed inside the contents
    /// string as a field separator.
    /// </summary>
    private const char Fnc1 = '\u00f1';

    // Identificadores GS1 de largo fijo (por sus dos primeros dígitos): no llevan separador.
    private static readonly HashSet<string> FixedLengthAis =
        ["00", "01", "02", "03", "04", "11", "12", "13", "14", "15", "16", "17", "18", "19", "20",
         "31", "32", "33", "34", "35", "36", "41"];

    /// <summary>
    /// One element: an identifier of two to four digits in parentheses, followed by everything up
    /// to the next parenthesis.
    /// </summary>
    [GeneratedRegex(@"\((\d{2,4})\)([^()]*)")]
    private static partial Regex Gs1Element();

    private static (BarcodeMatrix?, string?) EncodeCore(Symbology s, string data, QrErrorLevel level)
    {
        if (string.IsNullOrEmpty(data)) return (null, "Sin dato para el código");
        if (ValidateDigits(s, data) is { } invalid) return (null, invalid);

        // Sin el dígito verificador: se calcula y se agrega.
        int? withoutCheck = s switch { Symbology.Ean13 => 12, Symbology.Ean8 => 7, Symbology.UpcA => 11, _ => null };
        string contents = data, human = data;
        // withoutCheck is null for symbologies that have no length entry, so only a short EAN-13,
        // EAN-8 or UPC-A gets a digit appended. For example, "779000123456" becomes
        // "7790001234568" in both the encoded contents and the human-readable text.
        if (data.Length == withoutCheck)
            contents = human = data + CheckDigit(data);
        else if (s == Symbology.UpcE && data.Length == 7)
            contents = human = data + CheckDigit(UPCEReader.convertUPCEtoUPCA(data));
        else if (s == Symbology.Gs1_128)
            contents = ToGs1(data) ?? "";
        // data is known to be non-empty here, so an empty value can only come from ToGs1 returning
        // null.
        if (contents.Length == 0)
            return (null, "En GS1-128 escribí los identificadores entre paréntesis: (01)…(10)…");

        var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 };
        if (s == Symbology.QrCode)
        {
            hints[EncodeHintType.ERROR_CORRECTION] = level switch
            {
                QrErrorLevel.L => ErrorCorrectionLevel.L,
                QrErrorLevel.Q => ErrorCorrectionLevel.Q,
                QrErrorLevel.H => ErrorCorrectionLevel.H,
                _ => ErrorCorrectionLevel.M,
            };
        }
        // The pattern binds before &&, so UTF-8 is requested only for the three 2D symbologies,
        // and only when the data has a character above 127.
        if (s is Symbology.QrCode or Symbology.DataMatrix or Symbology.Pdf417 && data.Any(c => c > 127))
            hints[EncodeHintType.CHARACTER_SET] = "UTF-8";
        if (s == Symbology.Gs1_128) hints[EncodeHintType.GS1_FORMAT] = true;

        ZXing.Common.BitMatrix bits;
        try
        {
            // A requested size of 0 by 0 makes the writer return the matrix at its natural module
            // size.
            bits = new MultiFormatWriter().encode(contents, ToZxing(s), 0, 0, hints);
        }
        catch (Exception)
        {
            return (null, $"{DisplayName(s)} no admite el dato \"{data}\"");
        }

        // ZXing indexes its bits as [x, y]; modules is stored row-first as [y, x].
        var modules = new bool[bits.Height, bits.Width];
        for (var y = 0; y < bits.Height; y++)
            for (var x = 0; x < bits.Width; x++)
                modules[y, x] = bits[x, y];

        bool is2D = s is Symbology.QrCode or Symbology.DataMatrix or Symbology.Pdf417;
        int rows = bits.Height;
        if (!is2D || s == Symbology.Pdf417)
            modules = CollapseRepeatedRows(modules, out rows);
        // The check runs after the collapse, so rows counts distinct rows. A linear result with
        // more than one row gets the same message as an encoder failure.
        if (!is2D && rows > 1)
            return (null, $"{DisplayName(s)} no admite el dato \"{data}\"");

        return (new BarcodeMatrix
        {
            Modules = modules,
            Columns = modules.GetLength(1),
            Rows = rows,
            Is2D = is2D,
            HumanText = is2D ? "" : human,
        }, null);
    }

    /// <summary>"(01)…(10)…" a los datos de Code 128 con FNC1 entre los campos de largo variable.</summary>
    private static string? ToGs1(string data)
    {
        var elements = Gs1Element().Matches(data);
        // The matches must cover the whole string. Unparenthesized text such as
        // "0107790001234565", or any text between elements, returns null.
        if (elements.Count == 0 || string.Concat(elements.Select(m => m.Value)) != data) return null;
        var text = new StringBuilder();
        for (var i = 0; i < elements.Count; i++)
        {
            string ai = elements[i].Groups[1].Value, value = elements[i].Groups[2].Value;
            if (value.Length == 0) return null;
            text.Append(ai).Append(value);
            // For "(01)07790001234565(10)AB1", identifier 01 is in the fixed-length set, so no
            // FNC1 is added. The last element never gets one.
            if (i < elements.Count - 1 && !FixedLengthAis.Contains(ai[..2])) text.Append(Fnc1);
        }
        return text.ToString();
    }
}
