using System.Text.RegularExpressions;

namespace Etiquetas.Core;

/// <summary>Los campos {Nombre} de un texto: cuáles usa y su reemplazo por valores.</summary>
public static partial class FieldResolver
{
    /// <summary>
    /// Matches text between braces with no nested braces. "{}" matches with an empty name.
    /// </summary>
    [GeneratedRegex(@"\{([^{}]*)\}")]
    private static partial Regex Field();

    /// <summary>Reemplaza cada {Nombre} por su valor; un nombre desconocido queda como está.</summary>
    public static string Resolve(string text, IReadOnlyDictionary<string, string>? values)
    {
        // With no values the text comes back unchanged; null text becomes "".
        if (string.IsNullOrEmpty(text) || values is null || values.Count == 0) return text ?? "";
        return Field().Replace(text, m =>
        {
            string name = m.Groups[1].Value.Trim();
            // Exact key first, then a case-insensitive scan, so this works whatever comparer the
            // dictionary has.
            if (values.TryGetValue(name, out string? value)) return value;
            foreach (var (key, v) in values)
                if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return v;
            return m.Value;
        });
    }

    /// <summary>Los nombres de los campos que usa el texto, en orden de aparición.</summary>
    public static IEnumerable<string> FieldNames(string text)
        => string.IsNullOrEmpty(text)
            ? []
            : Field().Matches(text).Select(m => m.Groups[1].Value.Trim());
}
