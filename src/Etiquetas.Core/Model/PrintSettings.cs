using CommunityToolkit.Mvvm.ComponentModel;

namespace Etiquetas.Core.Model;

/// <summary>
/// Configuración de impresión guardada con el diseño: la impresora concreta,
/// los ajustes del driver de Windows elegidos por el usuario y
/// opciones generales de papel y calibración.
/// </summary>
public partial class PrintSettings : ObservableObject
{
    [ObservableProperty] private PrinterLanguage language;
    [ObservableProperty] private PrinterConnection connection;
    [ObservableProperty] private string printerName = "";
    [ObservableProperty] private string networkHost = "";
    /// <summary>
    /// 9100 is the usual raw TCP printing port.
    /// </summary>
    [ObservableProperty] private int networkPort = 9100;

    /// <summary>
    /// DplEncoder uses Dpi to word its maximum label width error.
    /// </summary>
    [ObservableProperty] private int dpi = 203;
    /// <summary>
    /// DplEncoder clamps Darkness to 0–30 and turns Speed into a letter.
    /// </summary>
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

    /// <summary>Ajustes propios del driver de Windows (su DEVMODE), en Base64.</summary>
    [ObservableProperty] private string driverSettings = "";

    /// <summary>Impresora de Windows a la que pertenecen esos ajustes del driver.</summary>
    [ObservableProperty] private string driverSettingsPrinter = "";
}
