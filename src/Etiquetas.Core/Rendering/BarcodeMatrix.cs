namespace Etiquetas.Core.Rendering;

/// <summary>
/// Matriz de módulos de una simbología.
/// </summary>
public sealed class BarcodeMatrix
{
    /// <summary>
    /// Instances are shared through the encoder cache, so don't modify this array in place.
    /// </summary>
    public required bool[,] Modules { get; init; }
    public required int Columns { get; init; }
    public required int Rows { get; init; }
    public required bool Is2D { get; init; }
    /// <summary>Texto legible debajo.</summary>
    public required string HumanText { get; init; }
}
