using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;

namespace Etiquetas.App.Controls;

/// <summary>
/// Regla de mm para la vista previa. Con <see cref="Orientation"/> Horizontal es una franja
/// superior (marcas hacia arriba desde el borde inferior) y Vertical una lateral
/// (marcas hacia la izquierda desde el borde derecho).
/// </summary>
public sealed class Ruler : Control
{
    /// <summary>
    /// Cross-axis size in px for placing the ruler. Render itself reads Bounds, so the drawing
    /// follows whatever size the layout gives it.
    /// </summary>
    public const double Thickness = 20;

    public static readonly StyledProperty<Orientation> OrientationProperty =
        AvaloniaProperty.Register<Ruler, Orientation>(nameof(Orientation));

    private static readonly IBrush Background = new SolidColorBrush(Color.FromRgb(246, 246, 246));
    private static readonly IBrush LabelBand = Brushes.White;
    private static readonly Pen TickPen = new(new SolidColorBrush(Color.FromRgb(120, 120, 120)));
    private static readonly Pen BorderPen = new(new SolidColorBrush(Color.FromRgb(210, 210, 210)));
    private static readonly Pen CursorPen = new(new SolidColorBrush(Color.FromRgb(0, 120, 215)));
    private static readonly Typeface Font = new("Inter");
    /// <summary>
    /// Starts at 1 because Render divides by the scale, and Render can run before the first Update.
    /// </summary>
    private double _pxPerMm = 1;
    private double _origin, _lengthMm;
    private double? _cursorMm;

    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    // Redibujar solo si el origen / escala / longitud varían más que una fracción de píxel
    // para el contenido (evita ticks que “saltan” tras un reencuadre). El cursor (SetCursor)
    // no pasa por aquí y sigue pintándose sin tope.
    public void Update(double origin, double pxPerMm, double lengthMm)
    {
        // The origin is in pixels and compared to 0.01 px; scale and length use 1e-6. Changes
        // below those tolerances keep the old values and skip the repaint.
        if (Math.Abs(origin - _origin) < 0.01 &&
            Math.Abs(pxPerMm - _pxPerMm) < 1e-6 &&
            Math.Abs(lengthMm - _lengthMm) < 1e-6)
            return;
        _origin = origin; _pxPerMm = pxPerMm; _lengthMm = lengthMm;
        InvalidateVisual();
    }

    /// <summary>Cursor de referencia; null lo oculta.</summary>
    public void SetCursor(double? mm)
    {
        _cursorMm = mm;
        InvalidateVisual();
    }

    public override void Render(DrawingContext ctx)
    {
        bool h = Orientation == Orientation.Horizontal;
        double len = h ? Bounds.Width : Bounds.Height;
        double cross = h ? Bounds.Height : Bounds.Width;
        ctx.FillRectangle(Background, new Rect(Bounds.Size));

        // Pixel span of the label along the axis. The white band marks where the label is; the
        // rest of the ruler stays gray.
        double start = _origin, end = _origin + _lengthMm * _pxPerMm;
        ctx.FillRectangle(LabelBand, h ? new Rect(start, 0, end - start, cross) : new Rect(0, start, cross, end - start));

        // Paso mayor: el primero que ocupe al menos 45 px; las etiquetas van en cada paso mayor.
        double major = new[] { 1, 2, 5, 10, 20, 50, 100 }.FirstOrDefault(s => s * _pxPerMm >= 45, 100);
        // A quarter for 2 and 20, so subdivisions land on 0.5 and 5 mm; a fifth otherwise.
        // Example: major 10 gives minor 2, major 20 gives minor 5.
        double minor = major / ((major == 2 || major == 20) ? 4 : 5);
        // Minor ticks closer than 4 px fall back to halves. Example: 0.1 px/mm with major 100
        // gives minor 20 = 2 px, so minor becomes 50.
        if (minor * _pxPerMm < 4) minor = major / 2;
        // First tick at or before pixel 0, snapped to a multiple of minor, so ticks before the
        // label (negative mm) are drawn too. Example: origin 30 px, 3 px/mm, minor 2 gives -30/3/2
        // = -5, so firstMm = -10.
        double firstMm = Math.Floor(-_origin / _pxPerMm / minor) * minor;
        double endMm = (len - _origin) / _pxPerMm;
        // The mm value accumulates floating-point error. That is why the major and half tests
        // compare with a 1e-6 tolerance, not with equality.
        for (double mm = firstMm; mm <= endMm; mm += minor)
        {
            // Whole pixel plus 0.5 so a 1 px line covers one pixel column instead of blurring over
            // two.
            double p = Math.Round(_origin + mm * _pxPerMm) + 0.5;
            bool isMajor = Math.Abs(mm / major - Math.Round(mm / major)) < 1e-6;
            bool isHalf = !isMajor && Math.Abs(mm / (major / 2) - Math.Round(mm / (major / 2))) < 1e-6;
            double tick = isMajor ? cross * 0.55 : isHalf ? cross * 0.35 : cross * 0.2;
            if (h)
                ctx.DrawLine(TickPen, new Point(p, cross - tick), new Point(p, cross));
            else
                ctx.DrawLine(TickPen, new Point(cross - tick, p), new Point(cross, p));

            if (!isMajor)
                continue;
            // Labels are whole mm written with invariant digits.
            var ft = new FormattedText(((long)Math.Round(mm)).ToString(CultureInfo.InvariantCulture),
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Font, 9, Brushes.DimGray);
            if (h)
                ctx.DrawText(ft, new Point(p + 2, 1));
            else
            {
                // Text rotated -90° reads bottom to top. The translation puts its start at p +
                // width + 2, so it ends 2 px past the tick, like the horizontal p + 2.
                using var _ = ctx.PushTransform(Matrix.CreateRotation(-Math.PI / 2) * Matrix.CreateTranslation(1, p + ft.Width + 2));
                ctx.DrawText(ft, new Point(0, 0));
            }
        }

        // Drawn after the ticks so the cursor line stays on top across the full thickness.
        if (_cursorMm is { } c)
        {
            double p = Math.Round(_origin + c * _pxPerMm) + 0.5;
            if (h)
                ctx.DrawLine(CursorPen, new Point(p, 0), new Point(p, cross));
            else
                ctx.DrawLine(CursorPen, new Point(0, p), new Point(cross, p));
        }

        // Border drawn last on the inner edge (bottom or right), half a pixel in so it stays one
        // pixel wide.
        if (h)
            ctx.DrawLine(BorderPen, new Point(0, cross - 0.5), new Point(len, cross - 0.5));
        else
            ctx.DrawLine(BorderPen, new Point(cross - 0.5, 0), new Point(cross - 0.5, len));
    }
}
