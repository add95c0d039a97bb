/*
 * Draws a label document onto a SkiaSharp canvas whose units are millimetres. It can draw onto a
 * caller's canvas or, through RenderToBitmap, onto a white bitmap scaled by dpi/25.4. Render
 * clips, paints the background and hands each object to RenderObject. RenderObject can snap the
 * box to the printer's dot grid, turns the canvas about the box centre and picks a Draw method by
 * object type. Each Draw method works in a rectangle centred on the origin. Text and barcode data
 * first pass through FieldResolver with options.Values. Decoded images are cached by id for the
 * renderer's lifetime and freed by Dispose. QrImage separately builds a standalone QR bitmap
 * measured in pixels.
 */
using Etiquetas.Core.Model;
using SkiaSharp;

namespace Etiquetas.Core.Rendering;

/// <summary>
/// Renders label objects to Skia. Coordinates everywhere except px parameters are in millimetres.
/// The canvas is expected to be scaled so that 1 unit = 1 mm; RenderToBitmap handles dpi conversion.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000",
    Justification = "Bitmaps are cached label-wide; LabelRenderer.Dispose releases them.")]
public sealed class LabelRenderer : IDisposable
{
    /// <summary>
    /// Decoded images keyed by image id. A null entry records an id that was absent or failed to
    /// decode, so it is not looked up again. The renderer owns every bitmap here.
    /// </summary>
    private readonly Dictionary<string, SKBitmap?> _bitmaps = new();

    // --- full document -------------------------------------------------

    public void Render(SKCanvas canvas, LabelDocument doc, RenderOptions options)
    {
        var rect = SKRect.Create(0, 0, (float)doc.WidthMm, (float)doc.HeightMm);
        // Paired with the Restore at the end so the clip does not leak to the caller's canvas.
        canvas.Save();
        if (options.ClipToLabel)
        {
            canvas.ClipRect(rect);
        }

        if (options.DrawBackground)
        {
            using var bg = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill };
            canvas.DrawRect(rect, bg);
        }

        foreach (var obj in doc.Objects)
        {
            // The match is by reference, so a different object with equal values is still drawn.
            if (ReferenceEquals(obj, options.Exclude))
            {
                continue;
            }

            RenderObject(canvas, doc, obj, options);
        }

        canvas.Restore();
    }

    /// <summary>Renders straight to a bitmap of <paramref name="dpi"/> — what is printed.</summary>
    public SKBitmap RenderToBitmap(LabelDocument doc, int dpi, RenderOptions options)
    {
        // Math.Max keeps the bitmap at least 1×1 even for zero or tiny label sizes.
        int width = Math.Max(1, (int)Math.Round(Units.MmToDots(doc.WidthMm, dpi)));
        int height = Math.Max(1, (int)Math.Round(Units.MmToDots(doc.HeightMm, dpi)));
        // The caller owns the returned bitmap and must dispose it.
        var bmp = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bmp);
        // Clearing to white means unpainted areas stay white even when DrawBackground is off.
        canvas.Clear(SKColors.White);
        // Pixels per millimetre, so that one canvas unit is 1 mm; at 203 dpi this is about 7.99.
        float scale = (float)(dpi / 25.4);
        canvas.Scale(scale);
        Render(canvas, doc, options);
        return bmp;
    }

    // --- single object ---------------------------------------------------

    public void RenderObject(SKCanvas canvas, LabelDocument doc, LabelObject obj, RenderOptions options)
    {
        float x = (float)obj.X;
        float y = (float)obj.Y;
        float w = (float)obj.Width;
        float h = (float)obj.Height;

        // Snapping example at 203 dpi: x = 10 mm gives 79.92 dots, rounds to 80 and comes back as
        // about 10.0098 mm. Width and height never drop below one dot, so zero-size boxes still
        // show.
        if (options.SnapDpi > 0)
        {
            x = SnapToDots(x, options.SnapDpi);
            y = SnapToDots(y, options.SnapDpi);
            w = Math.Max(SnapToDots(w, options.SnapDpi), DotMm(options.SnapDpi));
            h = Math.Max(SnapToDots(h, options.SnapDpi), DotMm(options.SnapDpi));
        }

        // Objects that do not support rotation are always drawn unrotated.
        var rot = obj.SupportsRotation ? obj.Rotation : Rotation.Deg0;
        // At 90 or 270 degrees the local frame swaps width and height, so the turned content still
        // covers the box. A 30×10 box is drawn in a 10×30 frame, and turning that frame gives
        // 30×10.
        bool swapped = rot is Rotation.Deg90 or Rotation.Deg270;

        canvas.Save();
        // Moving the origin to the box centre makes the rotation pivot about the centre rather
        // than the corner.
        canvas.Translate(x + w / 2f, y + h / 2f);
        if (rot != Rotation.Deg0)
        {
            canvas.RotateDegrees((float)rot);
        }

        float drawW = swapped ? h : w;
        float drawH = swapped ? w : h;
        // Draw in a frame centred on the (possibly rotated) box.
        var draw = SKRect.Create(-drawW / 2f, -drawH / 2f, drawW, drawH);

        // Object types not listed here draw nothing.
        switch (obj)
        {
            case TextObject t: DrawText(canvas, t, draw, options); break;
            case RectangleObject r: DrawRectangle(canvas, r, draw, options); break;
            case EllipseObject e: DrawEllipse(canvas, e, draw, options); break;
            case LineObject l: DrawLine(canvas, l, draw, options); break;
            case ImageObject i: DrawImage(canvas, doc, i, draw, options); break;
            case BarcodeObject b: DrawBarcode(canvas, b, draw, options); break;
        }

        canvas.Restore();
    }

    // --- text ------------------------------------------------------------

    private static void DrawText(SKCanvas canvas, TextObject t, SKRect rect, RenderOptions options)
    {
        // A null Text is treated as empty before placeholders are filled from options.Values.
        string text = FieldResolver.Resolve(t.Text ?? "", options.Values);

        // Inverse: black background first, even when there is no text.
        if (t.Inverse)
        {
            using var bg = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill, IsAntialias = options.Antialias };
            canvas.DrawRect(rect, bg);
        }

        // Resolved empty text still leaves the inverse background drawn above.
        if (text.Length == 0)
        {
            return;
        }

        // The layout may come back at a smaller size than requested when ShrinkToFit is on.
        var layout = TextLayout.Create(t, text, rect.Width, rect.Height);
        using var font = layout.CreateFont(options.Antialias);
        using var paint = new SKPaint { Color = t.Inverse ? SKColors.White : SKColors.Black, IsAntialias = options.Antialias, Style = SKPaintStyle.Fill };

        // The block is aligned using TotalHeight, which is the line count times the line height.
        // For example, with a 10 mm box, a 6 mm block and Middle alignment, top = rect.Top + 2.
        float top = t.VerticalAlign switch
        {
            VerticalAlign.Middle => rect.Top + (rect.Height - layout.TotalHeight) / 2f,
            VerticalAlign.Bottom => rect.Bottom - layout.TotalHeight,
            _ => rect.Top,
        };

        // Skia reports Ascent as a negative value, so subtracting it moves the first baseline down
        // by the ascent height.
        float baseline = top - font.Metrics.Ascent; // first line's baseline in canvas mm
        var metrics = font.Metrics;
        foreach (var line in layout.Lines)
        {
            float width = TextLayout.Measure(font, line);
            // Each line is aligned on its own measured width, so centred lines of different
            // lengths each sit centred.
            float x = t.Align switch
            {
                TextAlign.Center => rect.Left + (rect.Width - width) / 2f,
                TextAlign.Right => rect.Right - width,
                _ => rect.Left,
            };
            canvas.DrawText(line, x, baseline, font, paint);

            if (t.Underline && line.Length > 0)
            {
                // Metrics describe one line; every line can carry its own rule.
                float pos = metrics.UnderlinePosition ?? font.Size * 0.1f;
                float thickness = metrics.UnderlineThickness ?? font.Size * 0.06f;
                canvas.DrawRect(SKRect.Create(x, baseline + pos, width, thickness), paint);
            }

            // Lines advance by the font's spacing, the same value the layout used to compute
            // TotalHeight.
            baseline += layout.LineHeight;
        }
    }

    /// <summary>
    /// Size of one printer dot in mm, for example 25.4/203 ≈ 0.1251 at 203 dpi.
    /// </summary>
    private static float DotMm(int dpi) => (float)(25.4 / dpi);

    /// <summary>Pulls a mm value onto the printer's dot grid (round, so edges stay consistent).</summary>
    private static float SnapToDots(float mm, int dpi) => (float)(Math.Round(mm * dpi / 25.4) * 25.4 / dpi);

    // --- barcode -----------------------------------------------------------

    private static void DrawBarcode(SKCanvas canvas, BarcodeObject b, SKRect rect, RenderOptions options)
    {
        // If encoding fails, the matrix is null and the encoder's message, or a fixed fallback, is
        // drawn in place of the code.
        string data = FieldResolver.Resolve(b.Data ?? "", options.Values);
        var matrix = BarcodeEncoder.Encode(b.Symbology, data, b.ErrorLevel, out string? error);
        if (matrix is null)
        {
            DrawBarcodeError(canvas, rect, error ?? "Código no válido");
            return;
        }

        using var paint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill, IsAntialias = false };
        // A negative quiet zone is clamped to zero. The quiet zone is counted on both sides when
        // the box is divided into module widths.
        int quiet = Math.Max(0, b.QuietZoneModules);
        int totalColumns = matrix.Columns + 2 * quiet;
        // When SnapDpi is 0, dot stays 0 and every whole-dot rounding below is skipped.
        float dot = options.SnapDpi > 0 ? DotMm(options.SnapDpi) : 0f; // module = integral dots

        if (matrix.Is2D)
        {
            int totalRows = matrix.Rows + 2 * quiet;
            float mw = rect.Width / totalColumns;
            float mh = rect.Height / totalRows;
            // PDF417 may stretch its modules on each axis independently; every other 2D symbology
            // keeps square modules sized to the tighter axis.
            if (b.Symbology != Symbology.Pdf417)
            {
                mw = mh = Math.Min(mw, mh); // square modules
            }
            if (dot > 0)
            {
                // Module size is floored to whole dots, with a minimum of one. The 1e-3 margin
                // lets 2.9999 dots count as 3. Example at 203 dpi: 0.40 mm is 3.197 dots, which
                // becomes 3 dots, about 0.375 mm.
                mw = Math.Max(1, MathF.Floor(mw / dot + 1e-3f)) * dot;
                mh = b.Symbology == Symbology.Pdf417 ? Math.Max(1, MathF.Floor(mh / dot + 1e-3f)) * dot : mw;
            }
            // The symbol is centred together with its quiet zone, then the origin steps past the
            // quiet zone to the first data module.
            float left = rect.Left + (rect.Width - totalColumns * mw) / 2f + quiet * mw;
            float top = rect.Top + (rect.Height - totalRows * mh) / 2f + quiet * mh;
            if (dot > 0)
            {
                // The offset is rounded to the dot grid relative to the box, so module edges fall
                // on printer dots.
                left = rect.Left + MathF.Round((left - rect.Left) / dot) * dot;
                top = rect.Top + MathF.Round((top - rect.Top) / dot) * dot;
            }

            for (int y = 0; y < matrix.Rows; y++)
            {
                DrawRuns(canvas, matrix, y, left, top + y * mh, mw, mh, paint);
            }
        }
        else
        {
            // With no caption, fontHeight stays 0 and the bars take the full height.
            float fontHeight = 0;
            SKFont? readable = null;
            if (b.ShowText)
            {
                // The caption size is given in points, floored at 1 pt, and converted to mm
                // because the canvas is in mm.
                readable = new SKFont(TextLayout.GetTypeface(b.TextFontFamily, false, false), (float)Units.PtToMm(Math.Max(1d, b.TextFontSize)), 1, 0)
                {
                    Hinting = SKFontHinting.None,
                    Subpixel = true,
                    LinearMetrics = true,
                    Edging = options.Antialias ? SKFontEdging.Antialias : SKFontEdging.Alias,
                };
                // The font's line spacing is reserved under the bars for the caption.
                fontHeight = readable.Spacing;
            }

            float mw = rect.Width / totalColumns;
            if (dot > 0)
            {
                mw = Math.Max(1, MathF.Floor(mw / dot + 1e-3f)) * dot;
            }
            float barsWidth = totalColumns * mw;
            float left = rect.Left + (rect.Width - barsWidth) / 2f + quiet * mw;
            if (dot > 0)
            {
                left = rect.Left + MathF.Round((left - rect.Left) / dot) * dot;
            }
            // The bars always keep at least 30% of the height. For example, a 10 mm box with 8 mm
            // of caption gives max(2, 3) = 3 mm of bars.
            float barsHeight = Math.Max(rect.Height - fontHeight, rect.Height * 0.3f);

            // A linear symbol is drawn from matrix row 0, stretched to the full bar height.
            DrawRuns(canvas, matrix, 0, left, rect.Top, mw, barsHeight, paint);

            if (readable is not null)
            {
                // This using statement takes over disposal of the font created above.
                using var font = readable;
                string text = matrix.HumanText;
                float width = TextLayout.Measure(font, text);
                // Puts the caption's top at the bottom of the bars, plus a gap of 5% of the font
                // size.
                float baselineY = rect.Top + barsHeight - font.Metrics.Ascent + font.Size * 0.05f;
                // Centres the caption under the data modules only; left is already past the quiet
                // zone.
                float centerX = left + matrix.Columns * mw / 2f;
                // The bars were drawn without antialiasing; the caption follows the option
                // instead.
                paint.IsAntialias = options.Antialias;
                canvas.DrawText(text, centerX - width / 2f, baselineY, font, paint);
            }
        }
    }

    /// <summary>Draws the dark runs of one matrix row as merged rectangles (crisper than per-module fills).</summary>
    private static void DrawRuns(SKCanvas canvas, BarcodeMatrix m, int row, float left, float top, float mw, float mh, SKPaint paint)
    {
        // Scans one row and merges each run of dark modules into a single rectangle. For the row
        // 0110111, one rectangle starts at column 1 with width 2 and another at column 4 with
        // width 3.
        int x = 0;
        while (x < m.Columns)
        {
            if (!m.Modules[row, x])
            {
                x++;
                continue;
            }

            int start = x;
            while (x < m.Columns && m.Modules[row, x])
            {
                x++;
            }

            canvas.DrawRect(SKRect.Create(left + start * mw, top, (x - start) * mw, mh), paint);
        }
    }

    /// <summary>Stand-in for an unreadable code: red hatched frame, message in small type.</summary>
    private static void DrawBarcodeError(SKCanvas canvas, SKRect rect, string message)
    {
        using var red = new SKPaint { Color = new SKColor(0xC8, 0x28, 0x28), Style = SKPaintStyle.Stroke, StrokeWidth = 0.2f, IsAntialias = true };
        canvas.DrawRect(rect, red);

        canvas.Save();
        canvas.ClipRect(rect);
        for (float i = -rect.Height; i < rect.Width; i += 2f)
        {
            canvas.DrawLine(rect.Left + i, rect.Bottom, rect.Left + i + rect.Height, rect.Top, red);
        }
        canvas.Restore();

        // The message size is capped at 3 mm or 40% of the box height, then scaled down if the
        // text would exceed 95% of the box width.
        using var font = new SKFont(SKTypeface.Default, Math.Min(3, rect.Height * 0.4f));
        float width = TextLayout.Measure(font, message);
        if (width > rect.Width * 0.95f && width > 0)
        {
            font.Size *= rect.Width * 0.95f / width;
            width = TextLayout.Measure(font, message);
        }
        using var textPaint = new SKPaint { Color = new SKColor(0xC8, 0x28, 0x28), IsAntialias = true };
        using var bg = new SKPaint { Color = SKColors.White };
        // A white plate behind the message keeps it readable over the hatching.
        var textRect = SKRect.Create(rect.MidX - width / 2f - 0.5f, rect.MidY - font.Size * 0.7f, width + 1, font.Size * 1.3f);
        canvas.DrawRect(textRect, bg);
        canvas.DrawText(message, rect.MidX - width / 2f, rect.MidY + font.Size * 0.35f, font, textPaint);
    }

    // --- shapes ------------------------------------------------------------

    private static void DrawRectangle(SKCanvas canvas, RectangleObject r, SKRect rect, RenderOptions options)
    {
        float thickness = (float)Math.Max(0, r.StrokeThickness);
        float radius = (float)Math.Max(0, r.CornerRadius);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = options.Antialias };

        // Once the stroke thickness reaches half the shorter side, the outline would cover the
        // interior anyway, so the shape is filled. For example, a 4×2 box with 1 mm thickness
        // gives 2 ≥ 2, so it is filled.
        if (r.Filled || thickness * 2 >= Math.Min(rect.Width, rect.Height))
        {
            paint.Style = SKPaintStyle.Fill;
            canvas.DrawRoundRect(rect, radius, radius, paint);
            return;
        }

        // An unfilled shape with zero thickness draws nothing.
        if (thickness <= 0)
        {
            return;
        }

        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = thickness;
        // Skia centres a stroke on its path, so the path is inset by half the thickness to keep
        // the outline inside the box. The corner radius shrinks to match.
        var inner = SKRect.Inflate(rect, -thickness / 2f, -thickness / 2f);
        float innerRadius = Math.Max(0, radius - thickness / 2f);
        canvas.DrawRoundRect(inner, innerRadius, innerRadius, paint);
    }

    private static void DrawEllipse(SKCanvas canvas, EllipseObject e, SKRect rect, RenderOptions options)
    {
        float thickness = (float)Math.Max(0, e.StrokeThickness);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = options.Antialias };

        // Follows the same fill and inset rules as DrawRectangle.
        if (e.Filled || thickness * 2 >= Math.Min(rect.Width, rect.Height))
        {
            paint.Style = SKPaintStyle.Fill;
            canvas.DrawOval(rect, paint);
            return;
        }

        if (thickness <= 0)
        {
            return;
        }

        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = thickness;
        canvas.DrawOval(SKRect.Inflate(rect, -thickness / 2f, -thickness / 2f), paint);
    }

    private static void DrawLine(SKCanvas canvas, LineObject l, SKRect rect, RenderOptions options)
    {
        // Thickness is floored at 0.05 mm so a zero or negative value still leaves a visible line.
        float thickness = (float)Math.Max(0.05, l.StrokeThickness);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = options.Antialias, Style = SKPaintStyle.Fill };

        // Directions refer to the local frame, so a rotated object turns its horizontal line too.
        // Horizontal and vertical lines are filled bars centred in the box.
        switch (l.Direction)
        {
            case LineDirection.Horizontal:
                canvas.DrawRect(SKRect.Create(rect.Left, rect.MidY - thickness / 2f, rect.Width, thickness), paint);
                break;
            case LineDirection.Vertical:
                canvas.DrawRect(SKRect.Create(rect.MidX - thickness / 2f, rect.Top, thickness, rect.Height), paint);
                break;
            default:
                paint.Style = SKPaintStyle.Stroke;
                paint.StrokeWidth = thickness;
                // Butt caps keep diagonal ends from reaching past the box corners.
                paint.StrokeCap = SKStrokeCap.Butt;
                if (l.Direction == LineDirection.DiagonalDown)
                {
                    canvas.DrawLine(rect.Left, rect.Top, rect.Right, rect.Bottom, paint);
                }
                else
                {
                    canvas.DrawLine(rect.Left, rect.Bottom, rect.Right, rect.Top, paint);
                }
                break;
        }
    }

    // --- image ---------------------------------------------------------------

    private void DrawImage(SKCanvas canvas, LabelDocument doc, ImageObject img, SKRect rect, RenderOptions options)
    {
        // A missing or undecodable image is drawn as a crossed-out grey frame.
        var bmp = GetBitmap(doc, img.ImageId);
        if (bmp is null)
        {
            DrawMissingImage(canvas, rect);
            return;
        }

        var dest = rect;
        // Fits the whole image inside the box, centred. For example, a 100×50 px image in a 20×20
        // mm box gets scale 0.2 and is drawn 20×10 mm, centred vertically.
        if (img.KeepAspectRatio && bmp.Width > 0 && bmp.Height > 0)
        {
            float scale = Math.Min(rect.Width / bmp.Width, rect.Height / bmp.Height);
            float w = bmp.Width * scale, h = bmp.Height * scale;
            dest = SKRect.Create(rect.MidX - w / 2f, rect.MidY - h / 2f, w, h);
        }

        using var paint = new SKPaint { IsAntialias = options.Antialias, FilterQuality = SKFilterQuality.High };
        canvas.DrawBitmap(bmp, dest, paint);
    }

    private static void DrawMissingImage(SKCanvas canvas, SKRect rect)
    {
        using var paint = new SKPaint { Color = SKColors.Gray, Style = SKPaintStyle.Stroke, StrokeWidth = 0.2f, IsAntialias = true };
        canvas.DrawRect(rect, paint);
        canvas.DrawLine(rect.Left, rect.Top, rect.Right, rect.Bottom, paint);
        canvas.DrawLine(rect.Left, rect.Bottom, rect.Right, rect.Top, paint);
    }

    private SKBitmap? GetBitmap(LabelDocument doc, string id)
    {
        // An empty id returns null without adding a cache entry.
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        if (_bitmaps.TryGetValue(id, out var cached))
        {
            return cached;
        }

        SKBitmap? bmp = null;
        // The stored bytes come from the document and are decoded once per id; later calls reuse
        // the cached entry.
        if (doc.Images.TryGetValue(id, out var png))
        {
            bmp = SKBitmap.Decode(png);
            // Images with any non-opaque alpha type are flattened so their transparent pixels come
            // out white.
            if (bmp is not null && bmp.AlphaType != SKAlphaType.Opaque)
            {
                bmp = FlattenOnWhite(bmp);
            }
        }

        _bitmaps[id] = bmp;
        return bmp;
    }

    /// <summary>Composites transparency over white.</summary>
    private static SKBitmap FlattenOnWhite(SKBitmap source)
    {
        // Returns a new opaque bitmap and disposes the source, so the caller must use only the
        // returned one.
        var dest = new SKBitmap(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(dest))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(source, 0, 0);
        }
        source.Dispose();
        return dest;
    }

    /// <summary>
    /// Frees every cached bitmap. Clearing the cache makes later renders decode their images again.
    /// </summary>
    public void Dispose()
    {
        foreach (var bmp in _bitmaps.Values)
        {
            bmp?.Dispose();
        }
        _bitmaps.Clear();
    }
}

/// <summary>Renders a QR payload to a bitmap, optionally with a centred logo.</summary>
public static class QrImage
{
    /// <summary>
    /// Sizes are in pixels. An encoding failure throws ArgumentException carrying the encoder's
    /// message. Level M is used without a logo and level H with one.
    /// </summary>
    public static SKBitmap Create(string data, int modulePixels, SKColor dark, byte[]? logoPng = null)
    {
        // With a logo, demand the highest redundancy so obscured modules stay recoverable.
        var matrix = BarcodeEncoder.Encode(Model.Symbology.QrCode, data, logoPng is null ? Model.QrErrorLevel.M : Model.QrErrorLevel.H, out string? error)
            ?? throw new ArgumentException(error);

        int quiet = 2;
        // Side length in pixels, including 2 quiet modules on each side. For example, 21 modules
        // at 4 px each gives (21 + 4) × 4 = 100 px.
        int total = (matrix.Columns + 2 * quiet) * modulePixels;
        var bmp = new SKBitmap(total, total, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(SKColors.White);

        using var paint = new SKPaint { Color = dark, IsAntialias = false };
        for (int y = 0; y < matrix.Rows; y++)
        {
            for (int x = 0; x < matrix.Columns; x++)
            {
                if (!matrix.Modules[y, x])
                {
                    continue;
                }
                // Each module is a whole-pixel square with antialiasing off, so edges stay sharp.
                canvas.DrawRect(SKRect.Create((x + quiet) * modulePixels, (y + quiet) * modulePixels, modulePixels, modulePixels), paint);
            }
        }

        if (logoPng is not null)
        {
            using var logo = SKBitmap.Decode(logoPng);
            // If the logo fails to decode, the QR code is returned without a logo but still
            // encoded at level H.
            if (logo is not null)
            {
                // ~22% of the symbol width keeps well within error-correction reach.
                float logoSize = total * 0.22f;
                var logoRect = SKRect.Create((total - logoSize) / 2f, (total - logoSize) / 2f, logoSize, logoSize);
                using var white = new SKPaint { Color = SKColors.White, IsAntialias = true };
                // A white disc slightly larger than the logo, by 0.8 of a module, clears the
                // modules behind it. At 100 px and 4 px modules, the logo is 22 px and the disc
                // radius is 14.2 px.
                canvas.DrawCircle(logoRect.MidX, logoRect.MidY, logoSize / 2f + modulePixels * 0.8f, white);
                using var logoPaint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
                canvas.DrawBitmap(logo, logoRect, logoPaint);
            }
        }

        return bmp;
    }
}
