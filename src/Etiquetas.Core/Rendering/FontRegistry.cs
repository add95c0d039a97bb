/*
 * Resolves font family names to typefaces embedded in the assembly. A JSON manifest of families
 * and their files is read once, on first use. Get picks the closest file for a weight and slant,
 * loads it from resources and caches the typeface by file name under a lock. SubstituteFor maps
 * common system family names to bundled equivalents.
 */
using System.Text.Json;
using Etiquetas.Core.Model;

namespace Etiquetas.Core.Rendering;

using SkiaSharp;

/// <summary>
/// Fuentes embebidas en el assembly para que las
/// etiquetas se vean igual en cualquier máquina, y reemplazos métricamente
/// compatibles para las fuentes clásicas de Windows.
/// </summary>
public static class FontRegistry
{
    private sealed record FontFamilyInfo(string Family, string License, List<FontFile> Files);
    private sealed record FontFile(string File, int Weight, bool Italic);

    /// <summary>
    /// By default Lazy runs Load once, even when several threads call it first at the same time.
    /// Family lookups ignore case.
    /// </summary>
    private static readonly Lazy<Dictionary<string, FontFamilyInfo>> Families = new(Load);
    private static readonly Dictionary<string, SKTypeface> Loaded = new();
    private static readonly Lock Gate = new();

    // Arimo ⇒ Arial/Helvetica, Tinos ⇒ Times New Roman, Cousine ⇒ Courier New
    // (métricas idénticas).
    private static readonly Dictionary<string, string> Substitutes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Arial"] = "Arimo",
            ["Helvetica"] = "Arimo",
            ["Times New Roman"] = "Tinos",
            ["Times"] = "Tinos",
            ["Courier New"] = "Cousine",
            ["Courier"] = "Cousine",
        };

    /// <summary>
    /// Builds a new sorted list on each call.
    /// </summary>
    public static IReadOnlyList<string> BundledFamilies =>
        Families.Value.Values.Select(f => f.Family).OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();

    public static bool IsBundled(string family) => Families.Value.ContainsKey(family);

    /// <summary>Tipografía embebida para la familia y estilo; null si no la hay.</summary>
    public static SKTypeface? Get(string family, bool bold, bool italic)
    {
        if (!Families.Value.TryGetValue(family, out var info))
            return null;

        var weight = bold ? 700 : 400;
        // The fallback order is exact weight and slant, then weight only, then slant only, then
        // the first file listed. Bold asks for weight 700 and anything else for 400.
        var file = info.Files.FirstOrDefault(f => f.Weight == weight && f.Italic == italic)
                   ?? info.Files.FirstOrDefault(f => f.Weight == weight)
                   ?? info.Files.FirstOrDefault(f => f.Italic == italic)
                   ?? info.Files.FirstOrDefault();
        if (file == null)
            return null;

        lock (Gate)
        {
            // A missing resource or a failed decode is not cached, so the next call tries again.
            if (Loaded.TryGetValue(file.File, out var cached))
                return cached;

            using var stream = typeof(FontRegistry).Assembly.GetManifestResourceStream($"Fonts.{file.File}");
            if (stream == null)
                return null;
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            // CreateCopy gives Skia its own copy of the bytes, so the streams can be disposed
            // right after.
            var tf = SKTypeface.FromData(SKData.CreateCopy(bytes.ToArray()));
            if (tf != null)
                Loaded[file.File] = tf;
            return tf;
        }
    }

    public static string? SubstituteFor(string family) => Substitutes.GetValueOrDefault(family);

    private static Dictionary<string, FontFamilyInfo> Load()
    {
        using var stream = typeof(FontRegistry).Assembly.GetManifestResourceStream("Fonts.fonts.json");
        // Without the manifest no family is bundled, and Get always returns null.
        if (stream == null)
            return new(StringComparer.OrdinalIgnoreCase);
        var list = JsonSerializer.Deserialize<List<FontFamilyInfo>>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        // Two families whose names differ only in case make ToDictionary throw.
        return list.ToDictionary(f => f.Family, f => f, StringComparer.OrdinalIgnoreCase);
    }
}
