using CommunityToolkit.Mvvm.ComponentModel;

namespace Etiquetas.Core.Model;

/// <summary>
/// Configuración de impresión guardada con el diseño: la impresora concreta,
/// los parámetros del driver pegados por el usuario (se guardan tal cual) y
/// opciones generales de papel y calibración.
/// </summary>
public partial class PrintSettings : ObservableObject
{
    [ObservableProperty] private PrinterLanguage language;
    [ObservableProperty] private PrinterConnection connection;
    [ObservableProperty] private string printerName = "";
    [ObservableProperty] private string networkHost = "";
    [ObservableProperty] private int networkPort = 9100;

    [ObservableProperty] private int dpi = 203;
    [ObservableProperty] private int darkness = 15;
    [ObservableProperty] private int speed = 4;

    [ObservableProperty] private double offsetX;
    [ObservableProperty] private double offsetY;
    [ObservableProperty] private bool upsideDown;
    [ObservableProperty] private MediaType mediaType;

    /// <summary>Lanza la secuencia de calibración antes de imprimir.</summary>
    [ObservableProperty] private bool calibrateBeforePrint;

    // Última prueba/calibración: para repetirla sin reconfigurar.
    [ObservableProperty] private int lastCopies = 1;
    [ObservableProperty] private int lastLabelCount = 1;

    /// <summary>Líneas "clave=valor" de ajustes avanzados específicos del driver.</summary>
    [ObservableProperty] private string driverSettings = "";

    /// <summary>Bloque crudo de pares clave = valor del driver, pegado tal cual.</summary>
    [ObservableProperty] private string driverSettingsPrinter = "";
}
