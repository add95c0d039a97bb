/*
 * Fits a text object's string into its box. It picks a typeface and decides whether bold or italic
 * must be synthesised, then splits the text on line breaks and can word-wrap it using real font
 * measurements. When ShrinkToFit is set, the point size is reduced step by step until the lines
 * fit. LabelRenderer draws the result's Lines with the font from CreateFont, advancing by
 * LineHeight. The barcode caption reuses GetTypeface and Measure. Typefaces are cached
 * process-wide.
 */
using Etiquetas.Core.Model;
using SkiaSharp;

namespace Etiquetas.Core.Rendering;

/// <summary>
/// Text layout for a label text object: typeface, font size in mm and wrapped lines.
/// </summary>
public sealed class TextLayout
{
    /// <summary>
    /// Shared by all threads and never pruned. A null family is stored under the empty string.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Family, bool Bold, bool Italic), SKTypeface> Typefaces = new();

    /// <summary>Never shrink below this, whatever the box.</summary>
    private const double MinShrinkPt = 2.0;

    public required SKTypeface Typeface { get; init; }
    public required bool FakeBold { get; init; }
    public required bool FakeItalic { get; init; }
    public required float FontSizeMm { get; init; }
    public required IReadOnlyList<string> Lines { get; init; }
    public required float LineHeight { get; init; }

    public float TotalHeight => Lines.Count * LineHeight;

    public SKFont CreateFont(bool antialias) => CreateFont(Typeface, FontSizeMm, FakeBold, FakeItalic, antialias);

    /// <summary>Lays out <paramref name="text"/> inside the box, shrinking the size when asked to.</summary>
    public static TextLayout Create(TextObject t, string text, float width, float height)
    {
        var typeface = GetTypeface(t.FontFamily, t.Bold, t.Italic);
        // Bold or italic is synthesised only when the chosen typeface lacks it: weight below
        // SemiBold, or an upright slant.
        bool fakeBold = t.Bold && typeface.FontWeight < (int)SKFontStyleWeight.SemiBold;
        bool fakeItalic = t.Italic && typeface.FontSlant == SKFontStyleSlant.Upright;

        // CRLF and lone CR are normalised to LF, so each paragraph starts a forced new line.
        string[] paragraphs = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        double size = Math.Max(0.5, t.FontSize);
        float sizeMm;
        List<string> lines;
        float lineHeight;

        // Each pass builds a font at the current size, wraps the text and tests the fit with a
        // 0.01 mm tolerance. Each miss cuts the size by 6%, for example 10 pt, then 9.4, then
        // 8.836. Without ShrinkToFit, the first pass returns.
        while (true)
        {
            sizeMm = (float)Units.PtToMm(size);
            using (var font = CreateFont(typeface, sizeMm, fakeBold, fakeItalic, antialias: true))
            {
                lines = t.Wrap ? WrapLines(font, paragraphs, width) : paragraphs.ToList();
                lineHeight = font.Spacing;

                bool fits = !t.ShrinkToFit || size <= MinShrinkPt
                    || (lines.Count * lineHeight <= height + 0.01f && lines.All(l => Measure(font, l) <= width + 0.01f));
                if (fits)
                {
                    return new TextLayout
                    {
                        Typeface = typeface, FakeBold = fakeBold, FakeItalic = fakeItalic,
                        FontSizeMm = sizeMm, Lines = lines, LineHeight = lineHeight,
                    };
                }
            }

            // The floor makes the size land exactly on MinShrinkPt, which always counts as a fit,
            // so the loop ends.
            size = Math.Max(MinShrinkPt, size * 0.94);
        }
    }

    /// <summary>Cached typeface lookup: registered fonts first, then the system family, then a registered substitute.</summary>
    public static SKTypeface GetTypeface(string? family, bool bold, bool italic)
    {
        // GetOrAdd may run the factory more than once under contention, but only one result is
        // stored.
        return Typefaces.GetOrAdd((family ?? "", bold, italic), static key =>
        {
            var embedded = FontRegistry.Get(key.Family, key.Bold, key.Italic);
            if (embedded is not null)
            {
                return embedded;
            }

            var style = new SKFontStyle(
                key.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal,
                key.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            var match = SKTypeface.FromFamilyName(key.Family, style);

            // Skia substitutes when the family is absent; only accept an exact family match here.
            if (match is not null && match.FamilyName.Equals(key.Family, StringComparison.OrdinalIgnoreCase))
            {
                return match;
            }

            if (FontRegistry.SubstituteFor(key.Family) is { } twin)
            {
                var fallback = FontRegistry.Get(twin, key.Bold, key.Italic);
                if (fallback is not null)
                {
                    return fallback;
                }
            }

            // As a last resort, Skia's substitute is used, or the default typeface if there is
            // none.
            return match ?? SKTypeface.Default;
        });
    }

    /// <summary>
    /// Sizes are in mm because the canvas is. With hinting off, subpixel positioning and linear
    /// metrics, widths scale linearly with no grid fitting. SkewX -0.2 slants upright glyphs to the
    /// right for synthetic italic.
    /// </summary>
    private static SKFont CreateFont(SKTypeface typeface, float sizeMm, bool fakeBold, bool fakeItalic, bool antialias) => new(typeface, sizeMm, 1, 0)
    {
        Hinting = SKFontHinting.None,
        Subpixel = true,
        LinearMetrics = true,
        Edging = antialias ? SKFontEdging.Antialias : SKFontEdging.Alias,
        Embolden = fakeBold,
        SkewX = fakeItalic ? -0.2f : 0,
    };

    public static float Measure(SKFont font, string text)
    {
        // Empty text measures 0 without calling the glyph APIs.
        if (text.Length == 0)
        {
            return 0;
        }
        return MeasureGlyphs(font, text);
    }

    /// <summary>Measures the text by its glyph ids.</summary>
    private static float MeasureGlyphs(SKFont font, string text)
    {
        var glyphs = new ushort[font.CountGlyphs(text)];
        font.GetGlyphs(text, glyphs);
        return font.MeasureText(glyphs);
    }

    /// <summary>Greedy word wrap that measures with the real font; over-long words are split at character level.</summary>
    private static List<string> WrapLines(SKFont font, IEnumerable<string> paragraphs, float width)
    {
        var result = new List<string>();
        foreach (string paragraph in paragraphs)
        {
            // Empty paragraphs and paragraphs that fit are kept whole, so blank lines survive
            // wrapping.
            if (paragraph.Length == 0 || Measure(font, paragraph) <= width)
            {
                result.Add(paragraph);
                continue;
            }

            // The text is split on single spaces only, so runs of spaces yield empty words that
            // still count toward line width.
            string[] words = paragraph.Split(' ');
            string current = "";
            foreach (string word in words)
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (Measure(font, candidate) <= width)
                {
                    current = candidate;
                    continue;
                }

                if (current.Length > 0)
                {
                    result.Add(current);
                }

                // The word alone may still overflow — break it at character level.
                current = word;
                // Each piece is the longest prefix that fits, with at least one character, so
                // every pass makes progress. For example, ABCDEFG with room for three characters
                // becomes ABC, DEF and G. The last piece stays in current for the next word.
                while (current.Length > 1 && Measure(font, current) > width)
                {
                    int cut = current.Length - 1;
                    while (cut > 1 && Measure(font, current[..cut]) > width)
                    {
                        cut--;
                    }
                    result.Add(current[..cut]);
                    current = current[cut..];
                }
            }
            // Whatever remains in current ends the paragraph as its last line.
            result.Add(current);
        }
        return result;
    }
}
