/*
 * Print window that binds to a PrintViewModel and hands it platform callbacks: picking a
 * spreadsheet to read data from, and choosing a file to save print commands to. On Windows, it
 * also hands over a callback for editing printer driver settings. The window closes when the view
 * model raises Printed, and it saves quantities while closing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Etiquetas.App.ViewModels;

namespace Etiquetas.App.Views;

public partial class PrintDialog : Window
{
    public PrintDialog()
    {
        InitializeComponent();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Chains to the parameterless constructor so the controls exist before DataContext and the
    /// callbacks are set.
    /// </summary>
    public PrintDialog(PrintViewModel vm) : this()
    {
        DataContext = vm;
        Title = "Imprimir — " + vm.DocumentName;
        vm.PickDataFile = async () =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Elegir planilla",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Planillas (Excel, CSV)") { Patterns = new[] { "*.xlsx", "*.xls", "*.csv", "*.txt" } } }
            });
            // Yields null when the picker is cancelled or the chosen file has no local path.
            return files.Count > 0 ? files[0].TryGetLocalPath() : null;
        };
        vm.PickPrintFile = async ext =>
        {
            var f = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Guardar comandos de impresión",
                SuggestedFileName = vm.DocumentName + ext,
                DefaultExtension = ext.TrimStart('.'),
                ShowOverwritePrompt = true
            });
            return f?.TryGetLocalPath();
        };
        vm.Printed += (_, _) => Close();
        // Closing fires on every close path, including the Printed handler and OnClose, so
        // quantities are saved in each case.
        Closing += (_, _) => vm.SaveQuantities();

        if (OperatingSystem.IsWindows())
        {
            // On other systems this callback is not assigned here.
            vm.EditDriverSettings = (printer, current) => EditDriverSettings(printer, current);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private byte[]? EditDriverSettings(string printer, byte[]? current)
    {
        // Falls back to IntPtr.Zero when no platform handle is available.
        var handle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        return Core.Printing.WindowsSpoolerTransport.EditDriverSettings(handle, printer, current);
    }
}
