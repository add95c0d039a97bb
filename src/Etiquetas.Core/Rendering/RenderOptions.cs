using Etiquetas.Core.Model;

namespace Etiquetas.Core.Rendering;

/// <summary>
/// Opciones de renderizado.
/// </summary>
public sealed class RenderOptions
{
    /// <summary>
    /// Defaults are antialiasing and background on, no clipping, SnapDpi 0, and Values and Exclude
    /// null.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Values { get; init; }

    public bool Antialias { get; init; } = true;

    /// <summary>Recorta a la etiqueta.</summary>
    public bool ClipToLabel { get; init; }

    public int SnapDpi { get; init; }

    /// <summary>Objeto que no se dibuja.</summary>
    public LabelObject? Exclude { get; init; }

    /// <summary>Relleno de fondo.</summary>
    public bool DrawBackground { get; init; } = true;
}
