/*
 * Turns a symbology, its data and an error level into a module matrix, and checks numeric input
 * for the retail formats. Encode looks up a shared cache and calls EncodeCore only on a miss,
 * storing the matrix together with any error text. The cache is emptied once it holds more than
 * 2000 entries. ValidateDigits, CheckDigit and ToZxing check and map the input, and DisplayName
 * supplies the names used in messages.
 */
using System.Collections.Concurrent;
using Etiquetas.Core.Model;
using ZXing;

namespace Etiquetas.Core.Rendering;

/// <summary>
/// Codificación de simbologías.
/// </summary>
public static partial class BarcodeEncoder
{
    // Encode() se llama en cada re-render de un código de barras y redibuja la
    // misma matriz de forma repetida (mover, redimensionar, editar propiedades).
    // ZXing es caro, así que cacheamos por (simbología, datos, corrección).
    private static readonly ConcurrentDictionary<(Symbology, string, QrErrorLevel), (BarcodeMatrix?, string?)> Cache = new();

    /// <summary>
    /// Enum values without a case fall back to their enum name.
    /// </summary>
    public static string DisplayName(Symbology s) => s switch
    {
        Symbology.Code128 => "Code 128",
        Symbology.Code39 => "Code 39",
        Symbology.Code93 => "Code 93",
        Symbology.Ean13 => "EAN-13",
        Symbology.Ean8 => "EAN-8",
        Symbology.UpcA => "UPC-A",
        Symbology.UpcE => "UPC-E",
        Symbology.Itf => "ITF (Interleaved 2 of 5)",
        Symbology.Codabar => "Codabar",
        Symbology.Gs1_128 => "GS1-128",
        Symbology.QrCode => "Código QR",
        Symbology.DataMatrix => "Data Matrix",
        Symbology.Pdf417 => "PDF417",
        _ => s.ToString(),
    };

    public static BarcodeMatrix? Encode(Symbology symbology, string data, QrErrorLevel errorLevel, out string? error)
    {
        // Null data is keyed as the empty string, so null and empty share one entry. The lambda is
        // static and takes everything from the key. With concurrent callers the factory may run
        // more than once for a key, but only one result is kept.
        var (matrix, message) = Cache.GetOrAdd((symbology, data ?? "", errorLevel),
            static key => EncodeCore(key.Item1, key.Item2, key.Item3));

        // Por si el usuario prueba muchísimos textos distintos antes de volver a uno.
        if (Cache.Count > 2000) Cache.Clear();

        // The error text is cached along with the matrix, so invalid data returns the same message
        // again without a new encoding.
        error = message;
        return matrix;
    }

    /// <summary>
    /// Colapsa las filas consecutivas repetidas en una sola.
    /// </summary>
    private static bool[,] CollapseRepeatedRows(bool[,] m, out int rows)
    {
        // Keeps the first row of each run of equal adjacent rows: rows A, A, B, A become A, B, A,
        // with rows = 3.
        var width = m.GetLength(1);
        var unique = new List<int>();
        for (var y = 0; y < m.GetLength(0); y++)
            if (unique.Count == 0 || !RowEquals(m, y, unique[^1], width))
                unique.Add(y);

        rows = unique.Count;
        var collapsed = new bool[rows, width];
        for (var y = 0; y < rows; y++)
            for (var x = 0; x < width; x++)
                collapsed[y, x] = m[unique[y], x];
        return collapsed;
    }

    private static bool RowEquals(bool[,] m, int a, int b, int w)
    {
        for (var x = 0; x < w; x++)
            if (m[a, x] != m[b, x]) return false;
        return true;
    }

    private static string? ValidateDigits(Symbology s, string data)
    {
        // For each listed format the first length leaves out the check digit and the second
        // includes it; for example, EAN-13 accepts 12 or 13 digits.
        var exact = s switch
        {
            Symbology.Ean13 => new[] { 12, 13 },
            Symbology.Ean8 => new[] { 7, 8 },
            Symbology.UpcA => new[] { 11, 12 },
            Symbology.UpcE => new[] { 7, 8 },
            _ => null,
        };
        if (exact == null)
        {
            // ITF only needs an even count of ASCII digits, so an empty string passes. Other
            // unlisted symbologies are not checked here.
            if (s == Symbology.Itf && (data.Length % 2 != 0 || !data.All(char.IsAsciiDigit)))
                return "ITF necesita una cantidad par de dígitos";
            return null;
        }
        // Only the full length leads to the check-digit comparison below, and UPC-E is exempt from
        // it.
        if (!data.All(char.IsAsciiDigit) || !exact.Contains(data.Length))
            return $"{DisplayName(s)} necesita {string.Join(" o ", exact)} dígitos";
        // Si viene el dígito verificador, validarlo.
        if (data.Length == exact[1] && s is not Symbology.UpcE &&
            $"{data[..^1]}{CheckDigit(data[..^1])}" != data)
            return $"El dígito verificador no es correcto (debería ser {CheckDigit(data[..^1])})";
        return null;
    }

    /// <summary>Dígito verificador módulo 10 (aplica a EAN-8/EAN-13/UPC-A).</summary>
    public static char CheckDigit(string digits)
    {
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            // Weights alternate 3, 1 from the rightmost digit. For "1234567" the sum is
            // 7·3+6+5·3+4+3·3+2+1·3 = 60, so the digit is (10 − 0) % 10 = '0', which gives
            // 12345670.
            var d = digits[^(1 + i)] - '0';
            sum += i % 2 == 0 ? d * 3 : d;
        }
        return (char)('0' + (10 - sum % 10) % 10);
    }

    /// <summary>
    /// GS1-128 uses the plain Code 128 format, and any unlisted value falls back to Code 128 as
    /// well.
    /// </summary>
    private static BarcodeFormat ToZxing(Symbology s) => s switch
    {
        Symbology.Code128 or Symbology.Gs1_128 => BarcodeFormat.CODE_128,
        Symbology.Code39 => BarcodeFormat.CODE_39,
        Symbology.Code93 => BarcodeFormat.CODE_93,
        Symbology.Ean13 => BarcodeFormat.EAN_13,
        Symbology.Ean8 => BarcodeFormat.EAN_8,
        Symbology.UpcA => BarcodeFormat.UPC_A,
        Symbology.UpcE => BarcodeFormat.UPC_E,
        Symbology.Itf => BarcodeFormat.ITF,
        Symbology.Codabar => BarcodeFormat.CODABAR,
        Symbology.QrCode => BarcodeFormat.QR_CODE,
        Symbology.DataMatrix => BarcodeFormat.DATA_MATRIX,
        Symbology.Pdf417 => BarcodeFormat.PDF_417,
        _ => BarcodeFormat.CODE_128,
    };
}
