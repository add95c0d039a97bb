using Avalonia.Media;
using Etiquetas.App.Services;
using Etiquetas.Core.Model;
using Etiquetas.Core.Rendering;
using SkiaSharp;

namespace Etiquetas.App.ViewModels;

/// <summary>Par valor/etiqueta para listas (ambos legibles).</summary>
public sealed record EnumOption(object Value, string Label)
{
    /// <summary>
    /// Pickers that show items through ToString display the label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Catálogos para los pickers de la UI. Las fuentes fijadas van primero,
/// seguidas de las familias empaquetadas con la app y del resto de familias del sistema.
/// <para/>
/// El catálogo distingue el <b>nombre</b> de cada fuente de la fuente con que se
/// <b>pinta</b> en pantalla. Ver <see cref="FontChoice"/>.
/// </summary>
public static class Options
{
    /// <summary>
    /// Filled on first read of FontFamilies, not by a field initializer. This keeps it from running
    /// before Pinned is set. The list is built once, so families installed later do not appear
    /// until restart.
    /// </summary>
    static FontChoice[]? _fonts;

    /// <summary>
    /// Fuentes en orden: fijadas, familias empaquetadas de la app, resto de familias del sistema (alfabéticas).
    /// </summary>
    public static FontChoice[] FontFamilies => _fonts ??= BuildFonts();

    static FontChoice[] BuildFonts()
    {
        var bundled = FontRegistry.BundledFamilies; // lo que trae la app, en orden
        // Pinned and bundled names are dropped here so each family appears only once. Names
        // starting with '.' are skipped. Distinct compares by exact case, while the pinned check
        // ignores case.
        var systemFamilies = SKFontManager.Default.FontFamilies
            .Where(f => !f.StartsWith('.')
                        && !FontRegistry.IsBundled(f)
                        && !Pinned.Contains(f, StringComparer.OrdinalIgnoreCase))
            .Distinct()
            .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase);

        // Pinned entries are listed even if the system lacks them. They are flagged IsWindows, so
        // Preview can fall back to a bundled substitute.
        return Pinned.Select(f => new FontChoice(
                f, false, true))
            .Concat(bundled.Select(f => new FontChoice(f, true)))
            .Concat(systemFamilies.Select(f => new FontChoice(f, false)))
            .ToArray();
    }

    /// <summary>Fuentes que se muestran siempre al principio.</summary>
    static readonly string[] Pinned =
    {
        "Arial", "Times New Roman"
    };

    public static EnumOption[] Rotations { get; } =
    {
        new(Rotation.Deg0, "0°"), new(Rotation.Deg90, "90°"),
        new(Rotation.Deg180, "180°"), new(Rotation.Deg270, "270°"),
    };

    public static EnumOption[] TextAligns { get; } =
    {
        new(TextAlign.Left, "Izquierda"), new(TextAlign.Center, "Centro"), new(TextAlign.Right, "Derecha"),
    };

    public static EnumOption[] VerticalAligns { get; } =
    {
        new(VerticalAlign.Top, "Arriba"), new(VerticalAlign.Middle, "Medio"), new(VerticalAlign.Bottom, "Abajo"),
    };

    public static EnumOption[] LineDirections { get; } =
    {
        new(LineDirection.Horizontal, "Horizontal"), new(LineDirection.Vertical, "Vertical"),
        new(LineDirection.DiagonalDown, "Diagonal ↘"), new(LineDirection.DiagonalUp, "Diagonal ↗"),
    };

    public static EnumOption[] VariableKinds { get; } =
    {
        new(VariableKind.Text, "Valor fijo"), new(VariableKind.Counter, "Contador"),
        new(VariableKind.DataColumn, "Columna de planilla"), new(VariableKind.Date, "Fecha / hora"),
    };

    public static EnumOption[] Languages { get; } =
    {
        new(PrinterLanguage.Zpl, "ZPL (Zebra)"),
        new(PrinterLanguage.Tspl, "TSPL (TSC / 3nStar)"),
        new(PrinterLanguage.Dpl, "DPL (Datamax)"),
    };

    public static int[] Resolutions { get; } = { 203, 300, 600 };

    public static EnumOption[] MediaTypes { get; } =
    {
        new(MediaType.Gap, "Espacio entre etiquetas (Gap)"),
        new(MediaType.BlackMark, "Con marca negra"),
        new(MediaType.Continuous, "Papel continuo"),
    };

    /// <summary>
    /// The value is the format string passed to date formatting. The label is a fixed sample, so it
    /// does not follow the culture that actually formats.
    /// </summary>
    public static EnumOption[] DateFormats { get; } =
    {
        new("dd/MM/yyyy", "31/12/2026"),
        new("dd/MM/yy", "31/12/26"),
        new("dd-MM-yyyy", "31-12-2026"),
        new("MM/yyyy", "12/2026"),
        new("MMM yyyy", "dic 2026"),
        new("dd MMM yyyy", "31 dic 2026"),
        new("yyyy-MM-dd", "2026-12-31"),
        new("ddMMyy", "311226 (lote)"),
        new("HH:mm", "14:30 (hora)"),
        new("dd/MM/yyyy HH:mm", "31/12/2026 14:30"),
    };

    /// <summary>
    /// This is built from every Symbology value, so new members show up here in the enum's value
    /// order.
    /// </summary>
    public static EnumOption[] Symbologies { get; } =
        Enum.GetValues<Symbology>().Select(s => new EnumOption(s, BarcodeEncoder.DisplayName(s))).ToArray();

    public static EnumOption[] QrErrorLevels { get; } =
    {
        new(QrErrorLevel.L, "L (7%)"), new(QrErrorLevel.M, "M (15%)"),
        new(QrErrorLevel.Q, "Q (25%)"), new(QrErrorLevel.H, "H (30%)"),
    };
}

/// <summary>
/// Una familia pintable en los selectores. <see cref="Name"/> es el nombre de la familia;
/// <see cref="Preview"/> es la fuente con que se pinta en pantalla: la empaquetada en la app
/// si <see cref="IsBundled"/>, o bien la del sistema, seguida de la sustituta que indique
/// <see cref="FontRegistry"/> cuando <see cref="IsWindows"/> y exista una.
/// </summary>
public sealed record FontChoice(string Name, bool IsBundled, bool IsWindows = false)
{
    /// <summary>
    /// This is computed once from the constructor values. A with-expression that changes Name or
    /// IsBundled copies this stale value. The comma string lists Name first, then the bundled
    /// substitute as a fallback.
    /// </summary>
    public FontFamily Preview { get; } = IsBundled
        ? new($"avares://PrineRen/Fonts#{Name}")
        : IsWindows && FontRegistry.SubstituteFor(Name) is { } substitute
            ? new($"{Name}, avares://PrineRen/Fonts#{substitute}")
            : new(Name);

    public override string ToString() => Name;
}

/// <summary>Medidas de etiqueta habituales (en milímetros).</summary>
public sealed record LabelPreset(string Name, double Width, double Height)
{
    public override string ToString() => Name;

    public static LabelPreset[] All { get; } =
    {
        new("100 × 150 mm (envíos)", 100, 150),
        new("100 × 100 mm", 100, 100),
        new("100 × 50 mm", 100, 50),
        new("100 × 25 mm", 100, 25),
        new("80 × 50 mm", 80, 50),
        new("60 × 40 mm", 60, 40),
        new("58 × 40 mm", 58, 40),
        new("50 × 30 mm", 50, 30),
        new("50 × 25 mm", 50, 25),
        new("40 × 30 mm", 40, 30),
        new("38 × 25 mm", 38, 25),
        new("32 × 25 mm", 32, 25),
    };
}

/// <summary>Una impresora de la lista.</summary>
public sealed record PrinterChoice(PrinterKind Kind, string Name, string Display)
{
    public override string ToString() => Display;
}
