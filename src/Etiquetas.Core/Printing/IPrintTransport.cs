namespace Etiquetas.Core.Printing;

/// <summary>Adonde van los bytes del trabajo: una impresora de red, la cola de Windows o un archivo.</summary>
public interface IPrintTransport : IDisposable
{
    /// <summary>
    /// Receives the blocks of PrintJob.Encode in order, and a block can be empty, as with the TSPL
    /// footer or calibration on continuous media.
    /// </summary>
    void Write(byte[] data);
}

/// <summary>
/// Los comandos de una familia de impresoras (ZPL, TSPL, DPL): el encabezado del trabajo,
/// la calibración del rollo, cada etiqueta como gráfico y el cierre.
/// </summary>
public interface ILanguageEncoder
{
    byte[] JobHeader(Model.LabelDocument doc, Model.PrintSettings settings);
    byte[] Calibrate(Model.LabelDocument doc, Model.PrintSettings settings);
    /// <summary>
    /// copies is how many times the printer repeats this one image; the TSPL encoder raises values
    /// below 1 to 1.
    /// </summary>
    byte[] Label(MonoImage mono, Model.LabelDocument doc, Model.PrintSettings settings, int copies);
    byte[] JobFooter(Model.PrintSettings settings);
}

/// <summary>Lo que la impresora midió del rollo: largo de la etiqueta, separación y la respuesta cruda.</summary>
public sealed record MediaMeasurement(double LabelMm, double? GapMm, string Raw);
