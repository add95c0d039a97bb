/*
 * Backs the print dialog for one LabelDocument. The constructor copies the document's saved print
 * settings into bindable properties, and change hooks then trigger a debounced preview render
 * through a 200 ms DispatcherTimer. CurrentSettings turns the dialog fields into a normalized
 * PrintSettings. BuildRequest with dryRun uses the document's stored settings instead, only to
 * count labels for the total text and for preview navigation. PrintAsync checks barcodes, writes
 * settings and quantities back into the document, opens a transport and runs PrintJob.Send on a
 * worker thread with progress and cancellation. Calibration, configuration sheets and driver
 * preferences go through PrinterTargets and report back through Status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Etiquetas.App.Services;
using Etiquetas.Core.Data;
using Etiquetas.Core.Model;
using Etiquetas.Core.Printing;
using Etiquetas.Core.Rendering;

namespace Etiquetas.App.ViewModels;

/// <summary>El diálogo de impresión: qué impresora, cuántas copias y verla antes de imprimir.</summary>
public partial class PrintViewModel : ObservableObject
{
    /// <summary>
    /// The document is edited in place: settings, quantities, data path, media type and driver
    /// preferences are all written back into it.
    /// </summary>
    private readonly LabelDocument _doc;
    /// <summary>
    /// Debounce timer: each SchedulePreview restarts it, so a burst of changes yields one render
    /// 200 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _previewTimer;
    /// <summary>
    /// A new source is created for each PrintAsync run, so CancelPrint does nothing before the
    /// first print starts.
    /// </summary>
    private CancellationTokenSource? _cancel;

    /// <summary>
    /// Changing printer raises IsNetwork and runs OnSelectedPrinterChanged, which may overwrite
    /// UpsideDown, Language and Dpi.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNetwork))]
    private PrinterChoice selectedPrinter;

    [ObservableProperty]
    private string networkHost;

    [ObservableProperty]
    private int networkPort;

    [ObservableProperty]
    private EnumOption language;

    [ObservableProperty]
    private int dpi;

    [ObservableProperty]
    private int darkness;

    [ObservableProperty]
    private int speed;

    [ObservableProperty]
    private double offsetX;

    [ObservableProperty]
    private double offsetY;

    [ObservableProperty]
    private bool upsideDown;

    /// <summary>
    /// CanCalibrate is computed from this, so it is re-raised whenever the media type changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCalibrate))]
    private EnumOption mediaType;

    [ObservableProperty]
    private bool calibrateBeforePrint;

    /// <summary>
    /// Null means no spreadsheet is loaded; HasData, TotalText and DataInfo all read it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasData), nameof(TotalText), nameof(DataInfo))]
    private TabularData? data;

    [ObservableProperty]
    private Bitmap? preview;

    /// <summary>
    /// Zero-based index of the label shown in the preview; every change schedules a render.
    /// </summary>
    [ObservableProperty]
    private int previewIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isBusy;

    [ObservableProperty]
    private bool showPrintConfiguration;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    private int copies = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    private int labelCount = 1;

    [ObservableProperty]
    private string dataPath = "";

    /// <summary>
    /// FirstRow and LastRow are one-based as the user sees them; BuildRequest turns them into
    /// zero-based row indexes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    private int firstRow = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    private int lastRow = 1;

    [ObservableProperty]
    private string previewText = "";

    [ObservableProperty]
    private string problems = "";

    [ObservableProperty]
    private string status = "";

    public PrintViewModel(LabelDocument doc, string documentName)
    {
        _doc = doc;
        DocumentName = documentName;
        _previewTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(200) };
        // Stopping inside the tick makes it fire once per burst instead of every 200 ms.
        _previewTimer.Tick += (_, _) => { _previewTimer.Stop(); UpdatePreview(); };

        // The backing fields are assigned directly, so the generated change hooks and preview
        // scheduling do not run during setup.
        var ps = doc.Print;
        Printers = PrinterTargets.BuildList();

        darkness = ps.Darkness;
        speed = ps.Speed;
        offsetX = ps.OffsetX;
        offsetY = ps.OffsetY;
        upsideDown = ps.UpsideDown;
        // Stored quantities of zero or less come back as 1.
        copies = System.Math.Max(1, ps.LastCopies);
        labelCount = System.Math.Max(1, ps.LastLabelCount);
        // First throws if the stored media type is not one of the options; the language lookup
        // below behaves the same way.
        mediaType = Options.MediaTypes.First(o => Equals(o.Value, ps.MediaType));
        calibrateBeforePrint = ps.CalibrateBeforePrint;
        networkHost = ps.NetworkHost;
        networkPort = ps.NetworkPort;
        language = Options.Languages.First(o => Equals(o.Value, ps.Language));
        dpi = ps.Dpi;
        // Printers has to be built first, because the initial choice is taken from that list.
        selectedPrinter = PrinterTargets.Initial(Printers, ps);
        // A preference remembered for this printer overrides the UpsideDown value stored in the
        // document.
        var pref = PrinterTargets.GetPreference(selectedPrinter, ps.NetworkHost);
        if (pref != null)
        {
            upsideDown = pref.UpsideDown;           // lo que tu impresora guarda se usa en este documento
        }
        // Si no tiene impresora ni IP (documento nuevo o antiguo), detecta por el nombre: imprimís al toque.
        if (string.IsNullOrWhiteSpace(ps.PrinterName) && selectedPrinter.Kind == PrinterKind.Windows)
        {
            // Called by hand because assigning the field skipped the generated hook. It runs only
            // when the document names no printer and the choice is a Windows printer, so a
            // document that already names its printer keeps its language and dpi.
            OnSelectedPrinterChanged(selectedPrinter);
        }
        // Without counter variables, BuildRequest ignores LabelCount and forces it to 1.
        HasCounters = doc.Variables.Any(v => v.Kind == VariableKind.Counter);

        // A saved data path that no longer exists is skipped silently, and the dialog opens
        // without data.
        if (!string.IsNullOrWhiteSpace(doc.DataFilePath) && File.Exists(doc.DataFilePath))
        {
            LoadData(doc.DataFilePath);
        }
        // Renders at once rather than through the timer, so a preview is ready when the dialog
        // opens.
        UpdatePreview();
    }

    public string DocumentName { get; }
    public IReadOnlyList<PrinterChoice> Printers { get; }
    public bool IsNetwork => SelectedPrinter.Kind == PrinterKind.Network;
    public bool HasCounters { get; }
    public bool HasData => Data != null;
    public bool IsIdle => !IsBusy;
    public bool CanCalibrate => MediaType.Value is not Etiquetas.Core.Model.MediaType.Continuous;
    public string DataInfo => Data == null ? "" : $"{Data.Rows.Count} filas · columnas: {string.Join(", ", Data.Columns)}";
    public string TotalText
    {
        get
        {
            // The count comes from the dry-run request times copies. For example, 3 labels with 2
            // copies gives "Se imprimen 6 etiquetas", and N0 adds thousands separators.
            var n = BuildRequest(dryRun: true).TotalLabels * System.Math.Max(1, Copies);
            return n == 1 ? "Se imprime 1 etiqueta" : $"Se imprimen {n:N0} etiquetas";
        }
    }

    /// <summary>
    /// Set by the view. When PickDataFile is null, ChooseDataAsync does nothing; PickPrintFile is
    /// handed on to PrinterTargets.
    /// </summary>
    public System.Func<Task<string?>>? PickDataFile { get; set; }
    public System.Func<string, Task<string?>>? PickPrintFile { get; set; }

    public event System.EventHandler? Printed;

    /// <summary>
    /// Stop followed by Start restarts the countdown from zero.
    /// </summary>
    private void SchedulePreview() { _previewTimer.Stop(); _previewTimer.Start(); }

    /// <summary>
    /// Normalizes the dialog input: a port of zero or less becomes 9100, any dpi other than 203,
    /// 300 or 600 becomes 203 (250 gives 203), darkness is clamped to 0–30 and speed to 1–14.
    /// </summary>
    private PrintSettings CurrentSettings() => new()
    {
        Language = (PrinterLanguage)Language.Value,
        Connection = SelectedPrinter.Kind switch
        {
            PrinterKind.Network => PrinterConnection.Network,
            PrinterKind.Windows => PrinterConnection.Windows,
            _ => _doc.Print.Connection, // al archivo: la etiqueta sigue anotando su impresora
        },
        PrinterName = SelectedPrinter.Kind == PrinterKind.Windows ? SelectedPrinter.Name : _doc.Print.PrinterName,
        NetworkHost = NetworkHost?.Trim() ?? "",
        NetworkPort = NetworkPort <= 0 ? 9100 : NetworkPort,
        Dpi = Dpi is 203 or 300 or 600 ? Dpi : 203,
        Darkness = System.Math.Clamp(Darkness, 0, 30),
        Speed = System.Math.Clamp(Speed, 1, 14),
        OffsetX = OffsetX,
        OffsetY = OffsetY,
        UpsideDown = UpsideDown,
        MediaType = (MediaType)MediaType.Value,
        CalibrateBeforePrint = CalibrateBeforePrint
    };

    /// <summary>
    /// With dryRun the document's stored settings are used, which is enough for counting. FirstRow
    /// and LastRow become zero-based (rows 2 to 5 give 1 to 4), and LastRow is null when there is
    /// no data.
    /// </summary>
    private PrintRequest BuildRequest(bool dryRun = false) => new()
    {
        Settings = dryRun ? _doc.Print : CurrentSettings(),
        Copies = System.Math.Max(1, Copies),
        LabelCount = HasCounters ? System.Math.Max(1, LabelCount) : 1,
        Data = Data,
        FirstRow = System.Math.Max(0, FirstRow - 1),
        LastRow = Data == null ? null : System.Math.Max(0, LastRow - 1)
    };

    // La vista previa recorre las etiquetas una por una, con sus propios datos.
    private int PreviewCount => System.Math.Max(1, BuildRequest(dryRun: true).TotalLabels);

    /// <summary>
    /// Moving back stops at the first label.
    /// </summary>
    [RelayCommand]
    private void PreviousPreview() => PreviewIndex = System.Math.Max(0, PreviewIndex - 1);

    /// <summary>
    /// The upper bound is PreviewCount - 1. PreviewCount is at least 1, so the bound is never
    /// negative.
    /// </summary>
    [RelayCommand]
    private void NextPreview() => PreviewIndex = System.Math.Min(PreviewCount - 1, PreviewIndex + 1);

    /// <summary>
    /// Picks the data row at FirstRow + PreviewIndex, capped at the last row: first row 3 (index 2)
    /// with index 1 gives index 3, but with only 3 rows it is capped at 2. With no data or no rows,
    /// the row is null.
    /// </summary>
    private IReadOnlyDictionary<string, string>? ValuesForPreview()
    {
        var r = BuildRequest(dryRun: true);
        var row = r.Data != null && r.Data.Rows != null && r.Data.Rows.Count > 0
            ? r.Data.RowValues(System.Math.Min(r.Data.Rows.Count - 1, r.FirstRow + PreviewIndex))
            : null;
        // ValuesFor also receives the label index itself, not only the row.
        return PrintJob.ValuesFor(_doc, PreviewIndex, row);
    }

    private void UpdatePreview()
    {
        try
        {
            var values = ValuesForPreview();
            using var renderer = new LabelRenderer();
            // Renders with CurrentSettings, so unsaved dpi, offset and upside-down changes show
            // before printing.
            var mono = MonoImage.Render(_doc, CurrentSettings(), values, renderer);
            using var bmp = mono.ToBitmap();
            using var data = bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            // The old bitmap is disposed only after the new one is assigned, so the view never
            // holds a disposed image.
            var old = Preview;
            Preview = new Bitmap(data.AsStream());
            old?.Dispose();
            PreviewText = $"Etiqueta {PreviewIndex + 1} de {PreviewCount} · {mono.Width} × {mono.Height} puntos a {Dpi} dpi";
            var problems = PrintJob.Validate(_doc, values);
            // Each problem goes on its own line, prefixed with a warning sign; an empty string
            // means none.
            Problems = problems.Count == 0 ? "" : "⚠ " + string.Join("\n⚠ ", problems);
        }
        catch (System.Exception ex)
        {
            // On failure only the text changes; the previous image and problem list stay.
            PreviewText = "No se pudo generar la vista previa: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ChooseDataAsync()
    {
        if (PickDataFile == null)
        {
            return;
        }
        var path = await PickDataFile();
        if (path != null)
        {
            LoadData(path);
        }
    }

    [RelayCommand]
    private void ClearData()
    {
        Data = null;
        DataPath = "";
        // The document's path is cleared too, so the data is not reloaded the next time the dialog
        // opens.
        _doc.DataFilePath = "";
        PreviewIndex = 0;
        SchedulePreview();
    }

    private void LoadData(string path)
    {
        try
        {
            // If Load throws, Data and both paths keep their previous values and only Status
            // reports the error.
            Data = TabularData.Load(path);
            DataPath = path;
            _doc.DataFilePath = path;                     // se guarda con el documento y se reutiliza
            // The range resets to every row; an empty sheet still gets LastRow 1.
            FirstRow = 1;
            LastRow = System.Math.Max(1, Data.Rows.Count);
            PreviewIndex = 0;
            Status = "";
            SchedulePreview();
        }
        catch (System.Exception ex)
        {
            Status = "No se pudo leer la planilla: " + ex.Message;
        }
    }

    private void SaveSettingsToDocument()
    {
        // The values are copied after CurrentSettings has normalized them.
        var s = CurrentSettings();
        var p = _doc.Print;
        p.Language = s.Language;
        p.Connection = s.Connection;
        p.PrinterName = s.PrinterName;
        p.NetworkHost = s.NetworkHost;
        p.NetworkPort = s.NetworkPort;
        p.Dpi = s.Dpi;
        p.Darkness = s.Darkness;
        p.Speed = s.Speed;
        p.OffsetX = s.OffsetX;
        p.OffsetY = s.OffsetY;
        p.UpsideDown = s.UpsideDown;
        p.MediaType = s.MediaType;
        p.CalibrateBeforePrint = s.CalibrateBeforePrint;           // al documento
        // UpsideDown is also remembered per printer and host, and the constructor and
        // OnSelectedPrinterChanged read it back.
        PrinterTargets.SaveUpsideDown(SelectedPrinter, s.NetworkHost, s.UpsideDown);   // cada impresora recuerda el suyo
    }

    /// <summary>
    /// Passes the driver settings stored in the document for the selected printer; PrintAsync
    /// treats a null transport as a silent stop.
    /// </summary>
    private Task<IPrintTransport?> OpenTransportAsync(PrintSettings settings) =>
        PrinterTargets.OpenAsync(SelectedPrinter, settings, DocumentName, PickPrintFile,
            PrinterTargets.DriverSettingsFor(_doc.Print, SelectedPrinter));

    /// <summary>Las cantidades se recuerdan en el documento.</summary>
    public void SaveQuantities()
    {
        // Clamped the same way as in the constructor, so reopening never shows zero.
        _doc.Print.LastCopies = System.Math.Max(1, Copies);
        _doc.Print.LastLabelCount = System.Math.Max(1, LabelCount);
    }

    /// <summary>Abre el diálogo de preferencias del driver de la impresora seleccionada. Devuelve
    /// los bytes nuevos o <c>null</c> si se cerró sin tocar nada.</summary>
    public System.Func<string, byte[], byte[]?>? EditDriverSettings { get; set; }

    /// <summary>¿Se pueden leer/escribir preferencias de driver? En Windows usa la API real; en
    /// pruebas, la impresora simulada.</summary>
    public bool CanEditDriver => (OperatingSystem.IsWindows() || PrinterTargets.SimulatedWindowsPrinters != null)
                                 && SelectedPrinter.Kind == PrinterKind.Windows;

    /// <summary>¿Hay ajustes elegidos para esta etiqueta y esta impresora?</summary>
    public bool HasDriverSettings => PrinterTargets.DriverSettingsFor(_doc.Print, SelectedPrinter) != null;

    [RelayCommand]
    private void EditDriverPreferences()
    {
        // Only Windows printers have driver preferences, and the view must have supplied the
        // editor.
        if (EditDriverSettings == null || SelectedPrinter.Kind != PrinterKind.Windows)
        {
            return;
        }
        try
        {
            var current = PrinterTargets.DriverSettingsFor(_doc.Print, SelectedPrinter);
            var picked = EditDriverSettings(SelectedPrinter.Name, current);
            if (picked == null)
            {
                return;                                                 // se canceló
            }
            // Stored as Base64 together with the printer name, which DriverSettingsFor uses to
            // match them to a printer.
            _doc.Print.DriverSettings = System.Convert.ToBase64String(picked);
            _doc.Print.DriverSettingsPrinter = SelectedPrinter.Name;
            // HasDriverSettings is computed, so the change has to be announced by hand.
            OnPropertyChanged(nameof(HasDriverSettings));
            Status = "Se guardaron las preferencias del driver en la etiqueta. Se usan cada vez que imprimas con esta impresora.";
        }
        catch (System.Exception ex)
        {
            Status = "No se pudieron abrir las preferencias: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ClearDriverPreferences()
    {
        _doc.Print.DriverSettings = "";
        _doc.Print.DriverSettingsPrinter = "";
        OnPropertyChanged(nameof(HasDriverSettings));
        Status = "Se quitaron las preferencias del driver guardadas en la etiqueta.";
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        var req = BuildRequest();
        // Reached, for example, when the row range yields no labels.
        if (req.TotalLabels <= 0)
        {
            Status = "No hay filas para imprimir en ese rango.";
            return;
        }

        // Antes de mandar nada, revisá que los datos den para los códigos de barras de cada etiqueta.
        var badCodes = PrintJob.ValidateJob(_doc, req, 5);
        if (badCodes.Count > 0)
        {
            Status = "No se imprimió: hay códigos de barras con datos no válidos.";
            Problems = "⚠ " + string.Join("\n⚠ ", badCodes);
            return;
        }

        // Saved before the transport opens, so the settings persist even if sending fails or is
        // cancelled.
        SaveSettingsToDocument();
        SaveQuantities();
        IsBusy = true;
        _cancel = new CancellationTokenSource();
        var total = req.TotalLabels;
        try
        {
            using var transport = await OpenTransportAsync(req.Settings);
            // Returning here still runs the finally block, which clears IsBusy.
            if (transport == null)
            {
                return;
            }
            Status = "Enviando…";
            // Progress is created on the UI thread, so its callback updates Status there while
            // Send runs in the background.
            var progress = new Progress<int>(n => Status = $"Enviando etiqueta {n} de {total}…");
            var token = _cancel.Token;
            // The same token goes to Send and to Task.Run; cancelling surfaces as
            // OperationCanceledException below.
            await Task.Run(() => PrintJob.Send(_doc, req, transport, progress, token), token);
            Status = "Listo.";
            Printed?.Invoke(this, System.EventArgs.Empty);
        }
        catch (System.OperationCanceledException)
        {
            Status = "Impresión cancelada.";
        }
        catch (System.Exception ex)
        {
            Status = "Error: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only signals the token; the job stops when Send notices it.
    /// </summary>
    [RelayCommand]
    private void CancelPrint() => _cancel?.Cancel();

    [RelayCommand]
    private async Task CalibrateAsync()
    {
        IsBusy = true;
        // The configuration prompt is hidden at the start and shown again only when a measurement
        // was asked for but none came back.
        ShowPrintConfiguration = false;
        try
        {
            var settings = CurrentSettings();
            var progress = new Progress<string>(m => Status = m);
            var result = await PrinterTargets.CalibrateAsync(_doc, SelectedPrinter, settings, PickPrintFile, progress);
            // An empty message means there is nothing to report, and the status is left as the
            // progress set it.
            if (result.Message.Length == 0)
            {
                return;
            }
            var message = result.Message;
            var m = result.Measurement;
            if (m != null)
            {
                // El alto físico de la etiqueta (detectado en el sensor) vs. el de tu diseño: si difieren,
                // la hoja se mueve con cada etiqueta.
                message += System.Math.Abs(m.LabelMm - _doc.HeightMm) >= 0.5
                    ? $" ⚠ Tu diseño mide {_doc.HeightMm:0.#} mm: ajustalo en Configurar página para que no salga corrido."
                    : " Coincide con tu diseño. ✓";
            }
            Status = message;
            ShowPrintConfiguration = result.AskedForMeasure && result.Measurement == null;
            // Only the media type is written back; the other calibration settings stay in the
            // dialog.
            _doc.Print.MediaType = settings.MediaType;     // el tipo de medio se guarda con el documento
        }
        catch (System.Exception ex)
        {
            Status = "Error: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PrintConfigurationAsync()
    {
        try
        {
            // Unlike calibration, this does not set IsBusy.
            await PrinterTargets.PrintConfigurationAsync(SelectedPrinter, CurrentSettings(), PickPrintFile);
            Status = "Se imprimió la hoja de configuración: buscá «LABEL LENGTH» o «PAPER SIZE» (largo de etiqueta).";
            ShowPrintConfiguration = false;
        }
        catch (System.Exception ex)
        {
            Status = "Error: " + ex.Message;
        }
    }

    partial void OnSelectedPrinterChanged(PrinterChoice value)
    {
        OnPropertyChanged(nameof(CanEditDriver));
        OnPropertyChanged(nameof(HasDriverSettings));
        // The preference is looked up with the current NetworkHost value.
        var pref = PrinterTargets.GetPreference(value, NetworkHost);
        if (pref != null)
        {
            UpsideDown = pref.UpsideDown;            // la impresora elegida recuerda su posición
        }
        // Network and file targets keep their language and dpi.
        if (value.Kind != PrinterKind.Windows)
        {
            return;
        }
        // Impresora nueva: adivinar lenguaje y resolución por el nombre (ZDesigner → ZPL, TSC → TSPL, «300 dpi» → 300…).
        var guess = PrinterDetection.Guess(value.Name);
        // Each guess is applied only if it was detected; assigning Dpi also schedules a preview.
        if (guess.Language.HasValue)
        {
            var lang = guess.Language.Value;
            Language = Options.Languages.First(o => Equals(o.Value, lang));
        }
        if (guess.Dpi.HasValue)
        {
            Dpi = guess.Dpi.Value;
        }
    }

    /// <summary>
    /// Only properties that affect rendering schedule a preview; darkness, speed and language do
    /// not.
    /// </summary>
    partial void OnDpiChanged(int value) => SchedulePreview();
    partial void OnOffsetXChanged(double value) => SchedulePreview();
    partial void OnOffsetYChanged(double value) => SchedulePreview();
    partial void OnUpsideDownChanged(bool value) => SchedulePreview();
    /// <summary>
    /// A new first row sends the preview back to the first label.
    /// </summary>
    partial void OnFirstRowChanged(int value) { PreviewIndex = 0; SchedulePreview(); }
    /// <summary>
    /// Keeps the index within the new label count; PreviewCount is at least 1.
    /// </summary>
    partial void OnLastRowChanged(int value) { PreviewIndex = System.Math.Min(PreviewIndex, PreviewCount - 1); SchedulePreview(); }
    partial void OnLabelCountChanged(int value) { PreviewIndex = System.Math.Min(PreviewIndex, PreviewCount - 1); SchedulePreview(); }
    /// <summary>
    /// Every index change, including the clamping above, goes through one debounced render.
    /// </summary>
    partial void OnPreviewIndexChanged(int value) => SchedulePreview();
}
