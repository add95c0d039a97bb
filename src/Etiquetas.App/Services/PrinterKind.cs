namespace Etiquetas.App.Services;

/// <summary>Adónde va un trabajo: una cola de Windows, una impresora de red o un archivo.</summary>
public enum PrinterKind
{
    /// <summary>Una impresora instalada en Windows (la cola del sistema).</summary>
    Windows,

    /// <summary>Una impresora de red, por IP y puerto (normalmente 9100).</summary>
    Network,

    /// <summary>Sin impresora: los comandos se guardan en un archivo .prn.</summary>
    File,
}
