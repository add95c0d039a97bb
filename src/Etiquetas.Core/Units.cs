namespace Etiquetas.Core;

/// <summary>Conversiones entre milímetros, puntos de la impresora y puntos tipográficos.</summary>
public static class Units
{
    /// <summary>
    /// 25.4 mm per inch and 72 points per inch. For example, 12 pt is 4.23 mm.
    /// </summary>
    public static double MmToDots(double mm, int dpi) => mm * dpi / 25.4;

    public static double DotsToMm(double dots, int dpi) => dots * 25.4 / dpi;

    public static double PtToMm(double pt) => pt * 25.4 / 72.0;
}
