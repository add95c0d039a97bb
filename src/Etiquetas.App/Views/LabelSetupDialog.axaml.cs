using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Etiquetas.App.Services;
using Etiquetas.App.ViewModels;
using Etiquetas.Core.Model;
using Etiquetas.Core.Printing;

namespace Etiquetas.App.Views;

/// <summary>
/// Tamaño del rollo y todo lo de la impresora -para que coincidan con lo que trae el
/// rollo y la impresora que la imprimen-. Se abre al crear una etiqueta nueva y desde
/// «Etiqueta → Configurar página…»; «Aceptar» guarda en el diseño, «Cancelar» no toca nada.
///
/// Se puede calibrar el rollo: la impresora avanza unas etiquetas, mide el largo y la
/// separación y se compara con el diseño; si no coincide, se ofrece usar la medida.
/// </summary>
public partial class LabelSetupDialog : Window
{
    private readonly LabelDocument? _doc;
    private readonly List<PrinterChoice> _printers = PrinterTargets.BuildList();
    private MediaMeasurement? _measured;
    /// <summary>
    /// Starts true so that selection events raised while the constructor fills the boxes do not run
    /// the printer guess over the stored values.
    /// </summary>
    private bool _loading = true;

    /// <summary>Solo para que Avalonia pueda abrir el XAML desde el diseñador.</summary>
    public LabelSetupDialog() { InitializeComponent(); }

    public LabelSetupDialog(LabelDocument doc, bool isNew) : this()
    {
        _doc = doc;
        Title = HeaderText.Text = isNew ? "Nueva etiqueta" : "Configurar página";
        var p = doc.Print;

        WidthBox.Value = (decimal)doc.WidthMm;
        HeightBox.Value = (decimal)doc.HeightMm;
        GapBox.Value = (decimal)doc.GapMm;
        // A stored resolution that is not among the offered options shows 203 instead of leaving
        // the box empty.
        DpiBox.SelectedItem = Options.Resolutions.Contains(p.Dpi) ? p.Dpi : 203;
        // First throws if the stored language or media type is not among the options.
        LanguageBox.SelectedItem = Options.Languages.First(o => Equals(o.Value, p.Language));
        MediaBox.SelectedItem = Options.MediaTypes.First(o => Equals(o.Value, p.MediaType));

        HostBox.Text = p.NetworkHost;   // antes de llenar la lista: el nombre lleva la dirección
        // A port of zero or below shows 9100.
        PortBox.Value = p.NetworkPort <= 0 ? 9100 : p.NetworkPort;

        PrinterBox.ItemsSource = _printers;
        PrinterBox.SelectedItem = PrinterTargets.Initial(_printers, p);
        // A preference saved for this printer wins over the document's own flag. The document's
        // flag is used only when nothing is saved.
        UpsideDownCheck.IsChecked = PrinterTargets.GetPreference(SelectedPrinter, p.NetworkHost)?.UpsideDown
                                    ?? p.UpsideDown;
        _loading = false;

        // Etiqueta nueva o sin impresora anotada: se deducen lenguaje y dpi del driver.
        if (isNew || string.IsNullOrWhiteSpace(p.PrinterName)) ApplyGuess();
        // Runs after loading so that the gap label, visibility and calibrate button match the
        // media that was loaded.
        UpdateMediaFields();
    }

    private PrinterChoice? SelectedPrinter => PrinterBox.SelectedItem as PrinterChoice;
    /// <summary>
    /// With no media selected, this is treated as gap media.
    /// </summary>
    private MediaType SelectedMedia => (MediaBox.SelectedItem as EnumOption)?.Value is MediaType m ? m : MediaType.Gap;

    private void OnPrinterChanged(object? sender, SelectionChangedEventArgs e)
    {
        NetworkPanel.IsVisible = SelectedPrinter?.Kind == PrinterKind.Network;
        // The panel visibility is still updated during loading. Only the guess and the saved
        // preference are skipped.
        if (_loading) return;   // al abrir el diálogo el sondeo no debe pisar lo que estaba anotado
        ApplyGuess();
        // El giro es físico de CADA impresora: al cambiar de impresora se muestra el
        // guardado para esa, si lo hay.
        if (SelectedPrinter is { } choice)
        {
            var saved = PrinterTargets.GetPreference(choice, HostBox.Text ?? "");
            if (saved is not null) UpsideDownCheck.IsChecked = saved.UpsideDown;
        }
    }

    /// <summary>
    /// Fija lenguaje y resolución desde el nombre de la impresora de Windows: los lee de la
    /// cola del sistema, y así no hace falta escribir las dos cosas. Después se pueden
    /// cambiar a mano.
    /// </summary>
    private void ApplyGuess()
    {
        // Only Windows printers have a system queue to read, so network printers keep what is
        // selected.
        if (SelectedPrinter is not { Kind: PrinterKind.Windows } choice) return;
        var (language, dpi) = PrinterDetection.Guess(choice.Name);
        if (language is { } l) LanguageBox.SelectedItem = Options.Languages.First(o => Equals(o.Value, l));
        if (dpi is { } d) DpiBox.SelectedItem = d;
    }

    private void OnMediaChanged(object? sender, SelectionChangedEventArgs e) => UpdateMediaFields();

    /// <summary>
    /// El rótulo del espacio cambia según el material (con marca negra es el alto de la
    /// marca), y en el rollo continuo se ocultan el espacio y la calibración.
    /// </summary>
    private void UpdateMediaFields()
    {
        var m = SelectedMedia;
        GapLabel.Text = m == MediaType.BlackMark ? "Alto de la marca negra (mm)" : "Espacio entre etiquetas (mm)";
        GapLabel.IsVisible = GapBox.IsVisible = m != MediaType.Continuous;
        // En rollo continuo no hay nada que medir:
        CalibrateButton.IsEnabled = m != MediaType.Continuous;
    }

    private void OnPresetChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (Presets.SelectedItem is LabelPreset p) { WidthBox.Value = (decimal)p.Width; HeightBox.Value = (decimal)p.Height; }
    }

    /// <summary>La configuración del rollo tal como quedó en el diálogo (para calibrar antes de aceptar).</summary>
    private PrintSettings CurrentSettings()
    {
        // The designer constructor leaves the document null, so default settings supply the
        // fallbacks.
        var p = _doc?.Print ?? new PrintSettings();
        return new PrintSettings
        {
            Language    = (LanguageBox.SelectedItem as EnumOption)?.Value is PrinterLanguage l ? l : p.Language,
            Dpi         = DpiBox.SelectedItem is int d ? d : p.Dpi,
            MediaType   = SelectedMedia,
            Connection  = SelectedPrinter?.Kind == PrinterKind.Network ? PrinterConnection.Network : PrinterConnection.Windows,
            PrinterName = SelectedPrinter is { Kind: PrinterKind.Windows } c ? c.Name : p.PrinterName,
            NetworkHost = HostBox.Text?.Trim() ?? "",
            NetworkPort = (int)(PortBox.Value ?? 9100),
            Darkness    = p.Darkness,            // calor y velocidad no se tocan aquí:
            Speed       = p.Speed,               // se conservan los del diseño
            UpsideDown  = UpsideDownCheck.IsChecked == true,
        };
    }

    /// <summary>El largo de la etiqueta que está en el diálogo (para calibrar sin aceptar todavía).</summary>
    private LabelDocument CurrentLabel() => new()
    {
        WidthMm  = (double)(WidthBox.Value ?? 100),
        HeightMm = (double)(HeightBox.Value ?? 50),
        GapMm    = (double)(GapBox.Value ?? 3),
    };

    private async void OnCalibrate(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (SelectedPrinter is not { } target) return;
        CalibrateButton.IsEnabled = false;
        UseMeasureButton.IsVisible = PrintConfigButton.IsVisible = false;
        CalibrateStatus.IsVisible = true;
        CalibrateStatus.Text = "Enviando la orden de calibrar…";

        try
        {
            var progress = new Progress<string>(m => CalibrateStatus.Text = m);
            var r = await PrinterTargets.CalibrateAsync(CurrentLabel(), target,
                                                        CurrentSettings(), PickFileAsync, progress);
            CalibrateStatus.Text = r.Message;
            // An empty message hides the status line.
            CalibrateStatus.IsVisible = r.Message.Length > 0;
            _measured = r.Measurement;

            // Sin medida pero con la orden enviada: en vez de ofrecer «usar medida», ofrece
            // ver qué tamaño tiene grabado la impresora.
            PrintConfigButton.IsVisible = r.AskedForMeasure && r.Measurement is null;

            // Differences under 0.5 mm count as a match. For example, 49.6 measured against 50 is
            // a match, while 49.4 offers the button.
            if (_measured is { } m && Math.Abs(m.LabelMm - (double)(HeightBox.Value ?? 0)) >= 0.5)
            {
                CalibrateStatus.Text += $" Tu diseño dice {(double)(HeightBox.Value ?? 0):0.#} mm.";
                UseMeasureButton.Content = $"Usar {m.LabelMm:0.#} mm de alto";
                UseMeasureButton.IsVisible = true;
            }
            else if (_measured is not null)
            {
                CalibrateStatus.Text += " Coincide con la medida de la etiqueta. ✓";
            }
        }
        catch (Exception ex)
        {
            CalibrateStatus.Text = "No se pudo calibrar: " + ex.Message;
        }
        finally
        {
            // The media may have changed during the await, so the button is enabled again only for
            // non-continuous media.
            CalibrateButton.IsEnabled = SelectedMedia != MediaType.Continuous;
        }
    }

    private void OnUseMeasure(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_measured is null) return;
        HeightBox.Value = (decimal)_measured.LabelMm;
        // A measured gap is ignored for continuous rolls, where the gap box is hidden.
        if (_measured.GapMm is { } gap && SelectedMedia != MediaType.Continuous)
            GapBox.Value = (decimal)gap;
        UseMeasureButton.IsVisible = false;
        CalibrateStatus.Text = $"Listo: la etiqueta ahora mide {_measured.LabelMm:0.#} mm de alto.";
    }

    /// <summary>
    /// Imprime la hoja de configuración de la impresora: ahí aparece el tamaño de etiqueta
    /// que quedó grabado.
    /// </summary>
    private async void OnPrintConfig(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (SelectedPrinter is not { } target) return;
        try
        {
            await PrinterTargets.PrintConfigurationAsync(target, CurrentSettings(), PickFileAsync);
            CalibrateStatus.Text =
                "Se imprimió la hoja de configuración: buscá «LABEL LENGTH» o «PAPER SIZE» (largo de etiqueta).";
        }
        catch (Exception ex)
        {
            CalibrateStatus.Text = "No se pudo imprimir la configuración: " + ex.Message;
        }
    }

    // Cuando el comando se escribe en un archivo: pide dónde guardarlo.
    private async Task<string?> PickFileAsync(string ext)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Guardar comando de calibración",
            SuggestedFileName = "calibrar" + ext,
            DefaultExtension = ext.TrimStart('.'),
        });
        // Returns null when the picker is cancelled or the file has no local path.
        return file?.TryGetLocalPath();
    }

    private void OnOk(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_doc is null) return;

        // Each call builds a new label from the boxes. Empty boxes fall back to 100, 50 and 3 mm.
        _doc.WidthMm  = CurrentLabel().WidthMm;
        _doc.HeightMm = CurrentLabel().HeightMm;
        _doc.GapMm    = CurrentLabel().GapMm;

        var p = CurrentSettings();
        var dest = _doc.Print;
        dest.Language   = p.Language;
        dest.Dpi        = p.Dpi;
        dest.MediaType  = p.MediaType;
        dest.Connection = p.Connection;
        // With a network printer, the previous Windows name is left in the document.
        if (SelectedPrinter?.Kind == PrinterKind.Windows) dest.PrinterName = p.PrinterName;
        dest.NetworkHost = p.NetworkHost;
        dest.NetworkPort = p.NetworkPort;
        dest.UpsideDown  = p.UpsideDown;

        // El giro es físico de la impresora: se recuerda para ella.
        if (SelectedPrinter is { } choice)
            PrinterTargets.SaveUpsideDown(choice, p.NetworkHost, p.UpsideDown);
        // Darkness and speed are not copied, so the document keeps its own values.
        Close(true);
    }
    private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close(false);
}
