using Etiquetas.Core.Model;
using Etiquetas.Core.Rendering;
using SkiaSharp;

namespace Etiquetas.Core.Printing;

/// <summary>
/// La imagen de 1 bit que imprime el cabezal: filas de arriba abajo, el bit más
/// significativo primero, 1 = punto negro.
/// </summary>
public sealed class MonoImage
{
    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Rows are padded to whole bytes: a width of 203 dots takes 26 bytes per row, with the last 5
    /// bits unused.
    /// </summary>
    public int BytesPerRow => (Width + 7) / 8;
    public byte[] Data { get; }

    private MonoImage(int width, int height)
    {
        Width = width;
        Height = height;
        Data = new byte[BytesPerRow * height];
    }

    /// <summary>
    /// For x = 9 this reads byte 1 of the row with mask 0x40.
    /// </summary>
    public bool IsBlack(int x, int y) => (Data[y * BytesPerRow + x / 8] & (0x80 >> (x % 8))) != 0;

    private void Set(int x, int y, bool black)
    {
        int i = y * BytesPerRow + x / 8;
        byte bit = (byte)(0x80 >> (x % 8));
        Data[i] = black ? (byte)(Data[i] | bit) : (byte)(Data[i] & ~bit);
    }

    /// <summary>
    /// Dibuja la etiqueta a la resolución de la impresora, objeto por objeto: cada uno
    /// pasa a negro o blanco donde lo cubre, y los siguientes pisan a los anteriores.
    /// </summary>
    public static MonoImage Render(LabelDocument doc, PrintSettings settings,
        IReadOnlyDictionary<string, string> values, LabelRenderer renderer)
    {
        int dpi = settings.Dpi;
        // Math.Max keeps a label of zero or negative size from producing an empty bitmap.
        var mono = new MonoImage(Math.Max(1, (int)Math.Round(Units.MmToDots(doc.WidthMm, dpi))),
                                 Math.Max(1, (int)Math.Round(Units.MmToDots(doc.HeightMm, dpi))));
        using var layer = new SKBitmap(mono.Width, mono.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(layer);
        // The canvas is scaled to dots so the renderer can draw in millimetres; at 203 dpi one
        // millimetre is about 7.99 dots.
        canvas.Scale((float)(dpi / 25.4));
        // Applied after the scale, so the offsets are in millimetres, not dots.
        canvas.Translate((float)settings.OffsetX, (float)settings.OffsetY);
        if (settings.UpsideDown)
            canvas.RotateDegrees(180, (float)doc.WidthMm / 2f, (float)doc.HeightMm / 2f);

        // Antialiasing is off so edges come out as full coverage and not as half-alpha pixels that
        // the 128 alpha cut would drop.
        var options = new RenderOptions { Values = values, Antialias = false, SnapDpi = dpi };
        foreach (var obj in doc.Objects)
        {
            // Cleared for each object so Composite sees only this object's coverage; pixels it
            // leaves untouched keep the earlier result.
            canvas.Clear(SKColors.Transparent);
            renderer.RenderObject(canvas, doc, obj, options);
            canvas.Flush();
            mono.Composite(layer, obj as ImageObject);
        }
        return mono;
    }

    /// <summary>Pasa a la imagen los puntos que cubrió un objeto (alfa ≥ 128), según su luminancia:
    /// umbral fijo de 128, el umbral de la imagen, o Floyd–Steinberg si la imagen pide tramado.</summary>
    private void Composite(SKBitmap layer, ImageObject? image)
    {
        ReadOnlySpan<byte> px = layer.GetPixelSpan();
        int stride = layer.RowBytes;
        int threshold = image?.Threshold ?? 128;
        float[]? error = image is { Dither: true } ? new float[Width * Height] : null;
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                int i = y * stride + x * 4;
                int a = px[i + 3];
                // Pixels under half coverage are skipped, so transparent parts of an object never
                // erase what earlier objects drew.
                if (a < 128) continue;
                // Colores premultiplicados: se divide por alfa para la luminancia real.
                float lum = (px[i] * 0.299f + px[i + 1] * 0.587f + px[i + 2] * 0.114f) * 255f / a;
                if (error is null)
                {
                    Set(x, y, lum < threshold);
                    continue;
                }
                float v = lum + error[y * Width + x];
                // Error diffusion always uses a fixed midpoint of 128, so the image's Threshold
                // has no effect while dithering.
                bool black = v < 128;
                Set(x, y, black);
                // e is the error of the chosen dot: v = 100 prints black and pushes +100 to the
                // neighbours.
                float e = v - (black ? 0 : 255);
                // The four weights 7, 3, 5 and 1 sixteenths add up to the whole error.
                Spread(error, x + 1, y, e * 7 / 16);
                Spread(error, x - 1, y + 1, e * 3 / 16);
                Spread(error, x, y + 1, e * 5 / 16);
                Spread(error, x + 1, y + 1, e / 16);
            }
        }
    }

    private void Spread(float[] error, int x, int y, float e)
    {
        // Shares falling off the left, right or bottom edge are dropped; y only grows, so there is
        // no test for y < 0.
        if (x >= 0 && x < Width && y < Height) error[y * Width + x] += e;
    }

    /// <summary>Negro sobre blanco, para la vista previa del diálogo de impresión.</summary>
    public SKBitmap ToBitmap()
    {
        var colors = new SKColor[Width * Height];
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                colors[y * Width + x] = IsBlack(x, y) ? SKColors.Black : SKColors.White;
        return new SKBitmap(Width, Height) { Pixels = colors };
    }
}
