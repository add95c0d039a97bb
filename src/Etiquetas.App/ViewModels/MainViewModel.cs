/*
 * View model for a label editor: it holds the current LabelDocument, the selection, the undo
 * history and the view settings, and exposes them as bindable properties and relay commands.
 * Selection has two parts, the primary SelectedObject and the SelectedObjects set, and
 * OnSelectedObjectChanged keeps them consistent. Edits reach the history in one of two ways.
 * DocumentChangeTracker reports every document change, and a 400 ms debounce timer turns a burst
 * of them into one Checkpoint; commands call Checkpoint themselves. File, print, export and
 * clipboard work goes through IDialogService. Undo and redo swap in a whole new document rebuilt
 * from a JSON snapshot.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Etiquetas.App.Services;
using Etiquetas.Core;
using Etiquetas.Core.Data;
using Etiquetas.Core.Editing;
using Etiquetas.Core.Model;
using Etiquetas.Core.Printing;
using Etiquetas.Core.Rendering;
using Etiquetas.Core.Storage;

namespace Etiquetas.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Marks clipboard text as objects serialized by this program. PasteAsync strips it before
    /// deserializing, and treats any other clipboard text as plain text for a new text field.
    /// </summary>
    private const string ClipboardPrefix = "ETIQUETAS-OBJETOS:";
    /// <summary>
    /// Image bytes captured on copy, keyed by image id. ImageObject carries only the id, so
    /// PasteAsync uses this map to add missing images to the target document. It is replaced on
    /// every copy and survives document changes.
    /// </summary>
    private Dictionary<string, byte[]> _copiedImages = new();
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Debounces checkpoints: every document change restarts the countdown. While the timer is
    /// running, the change counts as pending, and CanUndo reports true.
    /// </summary>
    private readonly DispatcherTimer _checkpointTimer;
    /// <summary>
    /// Bound to the current Document. It is disposed before a new tracker is created, so the old
    /// document's changes stop raising OnDocumentChanged.
    /// </summary>
    private DocumentChangeTracker _tracker;
    /// <summary>
    /// True between BeginInteraction and EndInteraction. Changes during that time do not restart
    /// the timer, and EndInteraction records the whole interaction as one checkpoint.
    /// </summary>
    private bool _interacting;

    [ObservableProperty]
    private LabelDocument document;

    /// <summary>
    /// Primary selected object. Setting it also updates SelectedObjects through
    /// OnSelectedObjectChanged.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    private LabelObject selectedObject;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(WindowTitle))]
    private string filePath;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(WindowTitle))]
    private bool isDirty;

    // --- Selección múltiple (mover, alinear, borrar juntos) ---
    public ObservableCollection<LabelObject> SelectedObjects { get; } = new();
    public int SelectionCount => SelectedObjects.Count;
    public bool HasMultipleSelection => SelectedObjects.Count > 1;

    /// <summary>
    /// The timer must exist before SetDocument runs, because RefreshState raises CanUndo, which
    /// asks the timer whether a change is pending.
    /// </summary>
    public MainViewModel(IDialogService dialogs)
    {
        _dialogs = dialogs;

        _checkpointTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _checkpointTimer.Tick += (_, _) =>
        {
            // DispatcherTimer repeats until stopped, so stopping it first gives one checkpoint per
            // burst of changes.
            _checkpointTimer.Stop();
            Checkpoint();
        };

        // The count, multi-selection flag and text are computed from the collection, so each add,
        // remove or clear re-notifies them.
        SelectedObjects.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(SelectionCount));
            OnPropertyChanged(nameof(HasMultipleSelection));
            OnPropertyChanged(nameof(SelectionText));
        };

        // Starts with an untitled 100 × 50 mm document that becomes the history baseline.
        SetDocument(NewDefaultDocument(), null);
    }

    /// <summary>
    /// Empty for zero or one selected object; for three it reads "3 objetos seleccionados".
    /// </summary>
    public string SelectionText => SelectedObjects.Count > 1 ? $"{SelectedObjects.Count} objetos seleccionados" : "";

    public string PrinterInfo
    {
        get
        {
            PrintSettings p = Document.Print;
            // A network connection with a host shows "host:port". Otherwise the printer name is
            // shown, or a "no printer chosen" text when the name is blank.
            string device = p.Connection == PrinterConnection.Network && !string.IsNullOrWhiteSpace(p.NetworkHost) ? $"{p.NetworkHost}:{p.NetworkPort}" : string.IsNullOrWhiteSpace(p.PrinterName) ? "Sin impresora elegida" : p.PrinterName;
            // First expects Options.Languages to contain an entry whose Value equals the
            // document's language; with no match it throws.
            return device + " · " + Options.Languages.First(o => Equals(o.Value, p.Language)).Label;
        }
    }

    /// <summary>
    /// Undo stack of document snapshots. SetDocument resets it, Checkpoint adds to it, MarkSaved
    /// records the saved state, and IsDirty is read from it.
    /// </summary>
    private readonly UndoHistory _history = new();

    /// <summary>
    /// Scale factor for the canvas, where 1 is actual size. ZoomIn and ZoomOut move it between
    /// ZoomSteps.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ZoomText))]
    private double zoom = 2;

    [ObservableProperty]
    private bool showGrid = true;

    [ObservableProperty]
    private bool snapToGrid = true;

    [ObservableProperty]
    private double gridSize = 1;

    [ObservableProperty]
    private string cursorText = "";

    [ObservableProperty]
    private string statusMessage = "";

    /// <summary>Herramienta de colocación activa. Al crear se vuelve a la herramienta de selección.</summary>
    [ObservableProperty]
    private string activeTool = "";

    public bool HasSelection => SelectedObject != null;

    /// <summary>
    /// With no path the name is the untitled text; "C:\x\caja.etq" gives "caja".
    /// </summary>
    public string DocumentName => FilePath != null ? System.IO.Path.GetFileNameWithoutExtension(FilePath) : "Sin t" + "\u00ed" + "tulo";

    /// <summary>
    /// A bullet before the name marks unsaved changes.
    /// </summary>
    public string WindowTitle => "PrineRen — " + (IsDirty ? "• " : "") + DocumentName;

    /// <summary>
    /// Zoom 1.5 shows "150%".
    /// </summary>
    public string ZoomText => $"{Zoom * 100:0}%";

    public string LabelInfo => $"{Document.WidthMm:0.##} × {Document.HeightMm:0.##} mm · {Document.Print.Dpi} dpi";

    /// <summary>
    /// Undo is offered as soon as an edit is pending, before the debounce records it; Undo itself
    /// checkpoints first.
    /// </summary>
    public bool CanUndo => _history.CanUndo || IsPendingChange();

    public bool CanRedo => _history.CanRedo;

    /// <summary>
    /// Clearing the primary object clears the whole set. A primary already in the set keeps the
    /// multi-selection, and any other object replaces it. Commands that build a multi-selection
    /// therefore set null, add the objects, then set a member as primary.
    /// </summary>
    partial void OnSelectedObjectChanged(LabelObject value)
    {
        RefreshFields();
        if (value == null)
        {
            SelectedObjects.Clear();
            return;
        }
        if (!SelectedObjects.Contains(value))
        {
            SelectedObjects.Clear();
            SelectedObjects.Add(value);
        }
    }

    private static LabelDocument NewDefaultDocument()
        => new() { WidthMm = 100, HeightMm = 50 };

    /// <summary>
    /// The old tracker is disposed before Document changes. The history baseline is the new
    /// document, and the tracker is attached last so that resetting raises no change events.
    /// </summary>
    private void SetDocument(LabelDocument doc, string path)
    {
        _tracker?.Dispose();
        Document = doc;
        SelectedObject = null;
        FilePath = path;
        _history.Reset(doc);
        AttachTracker();
        IsDirty = false;
        RefreshState();
    }

    private void AttachTracker()
    {
        _tracker?.Dispose();
        // Every change in the new document goes to OnDocumentChanged, which keeps the field cards
        // and derived texts up to date.
        _tracker = new DocumentChangeTracker(Document);
        _tracker.Changed += (_, _) => OnDocumentChanged();
    }

    private void OnDocumentChanged()
    {
        RefreshFields();
        OnPropertyChanged(nameof(LabelInfo));
        OnPropertyChanged(nameof(PrinterInfo));

        // While dragging, no snapshot is taken per step; EndInteraction takes one when the drag
        // finishes.
        if (_interacting)
            return; // el extremo de la interacción toma la foto

        // Stop then Start restarts the 400 ms countdown. Three edits 100 ms apart give a single
        // checkpoint 400 ms after the last one.
        _checkpointTimer.Stop();
        _checkpointTimer.Start();
        // CanUndo turns true because the running timer now counts as a pending change.
        OnPropertyChanged(nameof(CanUndo));
    }

    /// <summary>
    /// The timer runs only between a change and its checkpoint.
    /// </summary>
    private bool IsPendingChange() => _checkpointTimer.IsEnabled;

    /// <summary>
    /// Records the document in the history right away and cancels any debounce still waiting, so
    /// the same change is not recorded twice. Callers use it before reading dirtiness or moving
    /// through the history.
    /// </summary>
    public void Checkpoint()
    {
        _checkpointTimer.Stop();
        _history.Checkpoint(Document);
        RefreshState();
    }

    private void RefreshState()
    {
        // Dirtiness is taken from the history, not set by the edits themselves.
        IsDirty = _history.IsDirty;
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(LabelInfo));
        OnPropertyChanged(nameof(PrinterInfo));
        OnPropertyChanged(nameof(DocumentName));
    }

    /// <summary>
    /// No checkpoint here; changes until EndInteraction only refresh the derived texts.
    /// </summary>
    public void BeginInteraction() => _interacting = true;

    /// <summary>
    /// The flag must be cleared before Checkpoint, so that later edits use the debounce again.
    /// </summary>
    public void EndInteraction()
    {
        _interacting = false;
        Checkpoint();
    }

    // ---------- Archivo ----------

    [RelayCommand]
    private async Task NewAsync()
    {
        // Unsaved changes are resolved first; refusing keeps the current document.
        if (!await ConfirmDiscardAsync())
            return;
        var doc = NewDefaultDocument();
        // The setup dialog edits a fresh document. Only if it is accepted does that document
        // replace the current one, with no path.
        if (await _dialogs.EditLabelSetupAsync(doc, initialSetup: true))
            SetDocument(doc, null);
    }

    [RelayCommand]
    private async Task OpenAsync()
    {
        if (!await ConfirmDiscardAsync())
            return;
        var path = await _dialogs.PickOpenFileAsync("Abrir etiqueta", "Etiquetas", "*.etq");
        // A cancelled picker returns null and nothing is opened.
        if (path != null)
            await OpenPathAsync(path);
    }

    /// <summary>
    /// Does not ask about unsaved changes; OpenAsync does that before calling it. If loading fails,
    /// SetDocument is never reached, so the current document stays as it was.
    /// </summary>
    public async Task OpenPathAsync(string path)
    {
        try
        {
            SetDocument(LabelFile.Load(path), path);
        }
        catch (Exception ex)
        {
            await _dialogs.ShowMessageAsync("No se pudo abrir", $"No se pudo abrir \"{System.IO.Path.GetFileName(path)}\".\n\n{ex.Message}");
        }
    }

    [RelayCommand]
    private Task<bool> SaveAsync() => FilePath != null ? SaveToAsync(FilePath) : SaveAsAsync();

    [RelayCommand]
    private async Task<bool> SaveAsAsync()
    {
        // DocumentName is offered as the file name. Cancelling yields null and a false result.
        var path = await _dialogs.PickSaveFileAsync("Guardar etiqueta", DocumentName, LabelFile.Extension, "Etiquetas");
        return path != null && await SaveToAsync(path);
    }

    private async Task<bool> SaveToAsync(string path)
    {
        try
        {
            // The extension is appended when missing, compared case-insensitively, so "caja" gets
            // the label extension and a name already ending in it is kept.
            if (!path.EndsWith(LabelFile.Extension, StringComparison.OrdinalIgnoreCase))
                path += LabelFile.Extension;
            LabelFile.Save(Document, path);
            // Path and saved state change only after Save succeeds; on failure both stay as they
            // were.
            FilePath = path;
            _history.MarkSaved(Document);
            RefreshState();
            return true;
        }
        catch (Exception ex)
        {
            await _dialogs.ShowMessageAsync("No se pudo guardar", $"No se pudo guardar la etiqueta.\n\n{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns true when the caller may drop the current document.
    /// </summary>
    public async Task<bool> ConfirmDiscardAsync()
    {
        // Checkpoint first, so an edit still waiting on the timer counts in IsDirty.
        Checkpoint();
        if (!IsDirty)
            return true;
        // Save returns the save's own result, which is false if the picker is cancelled or saving
        // fails. Discard returns true, and any other answer cancels.
        return await _dialogs.AskSaveChangesAsync(DocumentName) switch
        {
            SaveChangesAnswer.Save => await SaveAsync(),
            SaveChangesAnswer.Discard => true,
            _ => false,
        };
    }

    [RelayCommand]
    private async Task ExportPngAsync()
    {
        // The image is rendered at the print resolution, so its pixel size matches the printer
        // dots.
        int dpi = Document.Print.Dpi;
        var path = await _dialogs.PickSaveFileAsync($"Exportar imagen a {dpi} dpi", DocumentName, ".png", "Imagen PNG");
        if (path == null)
            return;
        try
        {
            using var renderer = new LabelRenderer();
            // Fields are filled with their sample values, since no real data is supplied here.
            using var bitmap = renderer.RenderToBitmap(Document, dpi, new RenderOptions { Values = Document.SampleValues() });
            using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            // File.Create overwrites an existing file.
            await using var stream = File.Create(path);
            data.SaveTo(stream);
        }
        catch (Exception ex)
        {
            await _dialogs.ShowMessageAsync("No se pudo exportar", ex.Message);
        }
    }

    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        var path = await _dialogs.PickSaveFileAsync("Exportar a PDF", DocumentName, ".pdf", "Documento PDF");
        if (path == null)
            return;
        try
        {
            // The data file is used only when a path is set and the file exists; otherwise the
            // request carries no data.
            TabularData data = null;
            if (!string.IsNullOrWhiteSpace(Document.DataFilePath) && File.Exists(Document.DataFilePath))
                data = TabularData.Load(Document.DataFilePath);
            var request = new PrintRequest { Settings = Document.Print, Data = data };
            int pages;
            // The stream is closed before the status message uses the page count returned by the
            // exporter.
            await using (var stream = File.Create(path))
                pages = PdfExporter.Export(Document, stream, request, DocumentName);
            // One page shows only the file name; more pages add the count, e.g. "(12 páginas)".
            StatusMessage = pages == 1 ? "PDF exportado: " + System.IO.Path.GetFileName(path) : $"PDF exportado: {System.IO.Path.GetFileName(path)} ({pages} páginas)";
        }
        catch (Exception ex)
        {
            await _dialogs.ShowMessageAsync("No se pudo exportar", ex.Message);
        }
    }

    // ---------- Hoja (papel y etiquetas del rollo) ----------

    [RelayCommand]
    private async Task LabelSetupAsync()
    {
        // The dialog edits Document in place. The checkpoint makes whatever it changed a single
        // undo step, whether the dialog was accepted or not.
        await _dialogs.EditLabelSetupAsync(Document, initialSetup: false);
        Checkpoint();
    }

    // ---------- Insertar ----------

    private void AddObject(LabelObject obj, bool center = true)
    {
        // Centring first clamps the size to the label, then rounds the position to 0.1 mm. A 40 ×
        // 8 object on a 100 × 50 label lands at X 30, Y 21.
        if (center)
        {
            obj.Width = Math.Min(obj.Width, Document.WidthMm);
            obj.Height = Math.Min(obj.Height, Document.HeightMm);
            obj.X = Math.Round((Document.WidthMm - obj.Width) / 2, 1);
            obj.Y = Math.Round((Document.HeightMm - obj.Height) / 2, 1);
        }

        // Adding, selecting and checkpointing make each insertion its own undo step.
        Document.Objects.Add(obj);
        SelectedObject = obj;
        Checkpoint();
    }

    /// <summary>Se dispara cuando se crea un campo de texto para ponerlo en edición.</summary>
    public event EventHandler<TextObject> TextCreated;

    /// <summary>
    /// Choosing the active tool again turns it off, and null counts as the selection tool.
    /// </summary>
    [RelayCommand]
    private void SelectTool(string tool)
    {
        // Tocar la herramienta activa la desactiva: vuelve a selección.
        ActiveTool = ActiveTool == (tool ?? "") ? "" : tool ?? "";
    }

    /// <summary>Coloca el objeto de la herramienta activa donde el operador dibujó la caja.</summary>
    public void PlaceObject(Avalonia.Rect mm)
    {
        // The tool is cleared even for unknown names, so each tool choice places at most one
        // object.
        LabelObject obj = CreateForTool(ActiveTool);
        ActiveTool = "";
        if (obj is null)
            return;

        // The box counts as drawn when it is at least 1 mm in the size that matters: width for
        // horizontal lines, height for vertical lines, both for other objects. A plain click keeps
        // the tool's default size.
        bool dibujada = obj switch
        {
            LineObject { Direction: LineDirection.Horizontal } => mm.Width >= 1,
            LineObject { Direction: LineDirection.Vertical } => mm.Height >= 1,
            _ => mm.Width >= 1 && mm.Height >= 1,
        };
        if (dibujada)
        {
            obj.Width = Math.Round(mm.Width, 2);
            // A horizontal line keeps its default height of 1. A vertical line takes the drawn
            // height with its width reset to 1, so a 3 × 20 box gives a 1 × 20 line.
            obj.Height = obj is LineObject { Direction: LineDirection.Horizontal } ? obj.Height : Math.Round(mm.Height, 2);
            if (obj is LineObject { Direction: LineDirection.Vertical })
                obj.Width = 1;
        }
        // The box's top-left corner becomes the position, rounded to 0.01 mm.
        obj.X = Math.Round(mm.X, 2);
        obj.Y = Math.Round(mm.Y, 2);
        // center: false also skips the clamp to the label size.
        AddObject(obj, center: false);
        // Text objects announce themselves so the view can start editing them.
        if (obj is TextObject colocado)
            TextCreated?.Invoke(this, colocado);
    }

    /// <summary>Crea un objeto con el tamaño por defecto de su herramienta.</summary>
    private LabelObject CreateForTool(string tool) => tool switch
    {
        "texto" => new TextObject { Width = Math.Min(40, Document.WidthMm - 4), Height = 8, Text = "Texto" },
        "codigo" => new BarcodeObject { Width = Math.Min(50, Document.WidthMm - 4), Height = 15, Data = "123456789012" },
        "qr" => new BarcodeObject { Symbology = Symbology.QrCode, Width = 20, Height = 20, Data = "https://", ShowText = false },
        "linea" => new LineObject { Width = Math.Max(5, Document.WidthMm / 2), Height = 1, Direction = LineDirection.Horizontal },
        "lineav" => new LineObject { Width = 1, Height = Math.Max(5, Document.HeightMm / 2), Direction = LineDirection.Vertical },
        "rectangulo" => new RectangleObject { Width = 30, Height = 15 },
        "elipse" => new EllipseObject { Width = 15, Height = 15 },
        _ => null,
    };

    /// <summary>
    /// Same defaults as the barcode tool, then centred on the label.
    /// </summary>
    [RelayCommand]
    private void InsertBarcode() => AddObject(CreateForTool("codigo"));

    [RelayCommand]
    private void InsertQr() => AddObject(CreateForTool("qr"));

    [RelayCommand]
    private void InsertText()
    {
        // Width is 40 mm, or the label width minus 4 if that is smaller; a 30 mm label gives 26
        // mm.
        var text = new TextObject { Width = Math.Min(40, Document.WidthMm - 4), Height = 8, Text = "Texto" };
        AddObject(text);
        // Raised after AddObject, so the text is already in the document and selected.
        TextCreated?.Invoke(this, text);
    }

    [RelayCommand]
    private void InsertRectangle() => AddObject(new RectangleObject { Width = 30, Height = 15 });

    [RelayCommand]
    private void InsertEllipse() => AddObject(new EllipseObject { Width = 15, Height = 15 });

    /// <summary>
    /// The line spans the label width minus 10, at least 5 mm: 100 gives 90, 12 gives 5.
    /// </summary>
    [RelayCommand]
    private void InsertHorizontalLine() => AddObject(new LineObject { Width = Math.Max(5, Document.WidthMm - 10), Height = 1, Direction = LineDirection.Horizontal });

    [RelayCommand]
    private void InsertVerticalLine() => AddObject(new LineObject { Width = 1, Height = Math.Max(5, Document.HeightMm - 10), Direction = LineDirection.Vertical });

    [RelayCommand]
    private async Task InsertImageAsync()
    {
        var path = await _dialogs.PickOpenFileAsync("Insertar imagen", "Imágenes", "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp");
        if (path == null)
            return;
        try
        {
            byte[] bytes = await File.ReadAllBytesAsync(path);
            // SKCodec.Create returns null for data it cannot read; the exception is caught below
            // and shown as a message.
            using var codec = SkiaSharp.SKCodec.Create(new MemoryStream(bytes)) ?? throw new InvalidDataException("El archivo no es una imagen que se pueda leer.");
            // The bytes are stored in the document's image map, and the object refers to them only
            // by the returned id.
            string id = Document.AddImage(bytes, Path.GetExtension(path));
            // Pixels are converted to millimetres at the print resolution, so one image pixel maps
            // to one printer dot.
            double mmAncho = Units.DotsToMm(codec.Info.Width, Document.Print.Dpi);
            double mmAlto = Units.DotsToMm(codec.Info.Height, Document.Print.Dpi);
            // The scale is never above 1, so images are only shrunk, to fit within 80% of the
            // label. A 120 × 40 mm image on a 100 × 50 label gets min(80/120, 40/40) = 0.667,
            // giving 80 × 26.7 mm.
            double escala = Math.Min(1, Math.Min(Document.WidthMm * 0.8 / mmAncho, Document.HeightMm * 0.8 / mmAlto));
            AddObject(new ImageObject
            {
                ImageId = id,
                Width = Math.Round(mmAncho * escala, 1),
                Height = Math.Round(mmAlto * escala, 1),
                Name = Path.GetFileNameWithoutExtension(path),
            });
        }
        catch (Exception ex)
        {
            await _dialogs.ShowMessageAsync("No se pudo insertar la imagen", ex.Message);
        }
    }

    // ---------- Edición ----------

    [RelayCommand]
    private void Undo()
    {
        // Checkpoint first, so a pending edit is recorded and becomes the step that is undone. A
        // null snapshot means there is nothing to undo.
        Checkpoint();
        string snapshot = _history.Undo();
        if (snapshot != null)
            RestoreSnapshot(snapshot);
    }

    [RelayCommand]
    private void Redo()
    {
        // Checkpoint first, so the history reflects the document before redo is asked for a
        // snapshot; a null snapshot means there is nothing to redo.
        Checkpoint();
        string snapshot = _history.Redo();
        if (snapshot != null)
            RestoreSnapshot(snapshot);
    }

    private void RestoreSnapshot(string json)
    {
        // Lo seleccionado se guarda por id: el documento se reemplaza por completo.
        List<string> seleccion = SelectedObjects.Select(o => o.Id).ToList();
        string primaria = SelectedObject?.Id;
        // The current image map is handed to FromJson together with the snapshot text.
        var imagenes = Document.Images;

        // Clearing the primary first empties SelectedObjects, which still holds objects of the
        // outgoing document.
        SelectedObject = null;
        Document = LabelFile.FromJson(json, imagenes);
        // The new document needs its own tracker; AttachTracker disposes the old one.
        AttachTracker();
        // Ids that no longer exist in the restored state drop out of the selection.
        foreach (string id in seleccion)
        {
            LabelObject o = Document.FindObject(id);
            if (o != null)
                SelectedObjects.Add(o);
        }
        // The primary is found again by id, or else the last restored object. Either way it is in
        // the set, so the multi-selection survives; with nothing found the selection is empty.
        SelectedObject = (primaria == null ? null : Document.FindObject(primaria)) ?? SelectedObjects.LastOrDefault();
        // No checkpoint here: the history has already moved to this snapshot.
        RefreshState();
    }

    /// <summary>Los seleccionados en el orden en que están (no en el orden en que se seleccionaron).</summary>
    private List<LabelObject> SelectionInOrder() => Document.Objects.Where(SelectedObjects.Contains).ToList();

    [RelayCommand]
    private void Delete()
    {
        // Every selected object is removed, locked ones included, in document order.
        var objetos = SelectionInOrder();
        if (objetos.Count == 0)
            return;
        foreach (LabelObject o in objetos)
            Document.Objects.Remove(o);
        // Clearing the primary also empties SelectedObjects.
        SelectedObject = null;
        Checkpoint();
    }

    [RelayCommand]
    private void Duplicate()
    {
        // Copia los seleccionados corrida 2,2 mm y deja seleccionadas las copias.
        var copias = SelectionInOrder().Select(o => LabelFile.Clone(o)).ToList();
        // Nothing selected means no copies and no undo step.
        if (copias.Count == 0)
            return;
        // The selection is cleared before the copies are added, so the set ends up holding only
        // the copies. Setting the last copy as primary keeps them all selected; an object at (10,
        // 5) gets a copy at (12, 7).
        SelectedObject = null;
        foreach (LabelObject c in copias)
        {
            c.X += 2;
            c.Y += 2;
            Document.Objects.Add(c);
            SelectedObjects.Add(c);
        }
        SelectedObject = copias[^1];
        Checkpoint();
    }

    [RelayCommand]
    private async Task CopyAsync()
    {
        // Objects are copied in document order, so pasting keeps their stacking.
        var objetos = SelectionInOrder();
        if (objetos.Count == 0)
            return;
        // Las imágenes viven en el documento: se guardan para pegarlas en otro.
        _copiedImages = objetos.OfType<ImageObject>().Select(i => i.ImageId).Distinct()
            .Where(Document.Images.ContainsKey).ToDictionary(id => id, id => Document.Images[id]);
        // The prefix lets PasteAsync tell these objects apart from ordinary text.
        await _dialogs.SetClipboardTextAsync(ClipboardPrefix + LabelFile.SerializeObjects(objetos));
    }

    [RelayCommand]
    private async Task CutAsync()
    {
        // With nothing selected, neither copy nor delete runs.
        if (SelectedObject == null)
            return;
        await CopyAsync();
        Delete();
    }

    [RelayCommand]
    private async Task PasteAsync()
    {
        string text = await _dialogs.GetClipboardTextAsync();
        // An empty clipboard pastes nothing.
        if (string.IsNullOrEmpty(text))
            return;

        // Objetos propios del programa.
        if (text.StartsWith(ClipboardPrefix))
        {
            // If this yields no objects, control falls through and the whole clipboard string is
            // pasted as a text field.
            var copiados = LabelFile.DeserializeObjects(text[ClipboardPrefix.Length..]);
            if (copiados != null && copiados.Count > 0)
            {
                // ¿Vienen del mismo lugar? Entonces se corren 2 mm para que se vean.
                bool aqui = copiados.Any(o => Document.Objects.Any(x => Math.Abs(x.X - o.X) < 0.01 && Math.Abs(x.Y - o.Y) < 0.01));
                // Clearing first lets the selection end up as exactly the pasted objects.
                SelectedObject = null;
                foreach (LabelObject o in copiados)
                {
                    // Id nuevo: el del portapapeles ya vive en el documento de donde salió.
                    o.Id = Guid.NewGuid().ToString("N");
                    // One match shifts the whole batch by 2 mm, so the pasted group keeps its
                    // layout.
                    if (aqui)
                    {
                        o.X += 2;
                        o.Y += 2;
                    }
                    // Image bytes come from the last copy; TryAdd leaves an image already in the
                    // document untouched.
                    if (o is ImageObject imagen && _copiedImages.TryGetValue(imagen.ImageId, out var bytes))
                        Document.Images.TryAdd(imagen.ImageId, bytes);
                    Document.Objects.Add(o);
                    SelectedObjects.Add(o);
                }
                // The last pasted object becomes primary; it is in the set, so all pasted objects
                // stay selected.
                SelectedObject = copiados[^1];
                Checkpoint();
                return;
            }
        }

        // Texto suelto: se pega como un campo de texto.
        AddObject(new TextObject { Text = text.Trim(), Width = Math.Min(60, Document.WidthMm - 4), Height = 10 });
    }

    /// <summary>
    /// The end of the object list is the front; the index is clamped in MoveSelected.
    /// </summary>
    [RelayCommand]
    private void BringToFront() => MoveSelected(Document.Objects.Count - 1);

    [RelayCommand]
    private void SendToBack() => MoveSelected(0);

    [RelayCommand]
    private void BringForward()
    {
        // Only the primary object moves, one place up the list.
        if (SelectedObject != null)
            MoveSelected(Document.Objects.IndexOf(SelectedObject) + 1);
    }

    [RelayCommand]
    private void SendBackward()
    {
        if (SelectedObject != null)
            MoveSelected(Document.Objects.IndexOf(SelectedObject) - 1);
    }

    /// <summary>
    /// Reorders only the primary object, not the rest of the multi-selection.
    /// </summary>
    private void MoveSelected(int newIndex)
    {
        LabelObject o = SelectedObject;
        if (o == null)
            return;
        int oldIndex = Document.Objects.IndexOf(o);
        // Out-of-range targets are clamped. With 5 objects, the top one asked to go to index 5
        // gets 4, its current index, so nothing happens and no checkpoint is taken.
        newIndex = Math.Clamp(newIndex, 0, Document.Objects.Count - 1);
        // An index of -1 means the object is not in the document, so nothing is moved.
        if (oldIndex < 0 || oldIndex == newIndex)
            return;
        Document.Objects.Move(oldIndex, newIndex);
        Checkpoint();
    }

    [RelayCommand]
    private void CenterHorizontally() => AlignToLabel("centro-h");

    [RelayCommand]
    private void CenterVertically() => AlignToLabel("medio-v");

    /// <summary>
    /// Each unlocked selected object is centred on the label on its own, not as a group. A 30 mm
    /// object on a 100 mm label gets X 35. The checkpoint runs even when nothing moved.
    /// </summary>
    private void AlignToLabel(string how)
    {
        foreach (LabelObject o in SelectedObjects.Where(o => !o.Locked))
        {
            if (how == "centro-h")
                o.X = Math.Round((Document.WidthMm - o.Width) / 2, 2);
            else
                o.Y = Math.Round((Document.HeightMm - o.Height) / 2, 2);
        }
        Checkpoint();
    }

    [RelayCommand]
    private void Align(string how)
    {
        // Only unlocked objects move. A null or unmatched alignment moves nothing, but a
        // checkpoint is still taken.
        var objs = SelectedObjects.Where(o => !o.Locked).ToList();
        if (objs.Count == 0 || how == null)
            return;

        // Con un solo objeto se alinea contra la etiqueta; con varios, entre sí.
        double left, top, right, bottom;
        // The choice uses the whole selection, locked objects included. With several objects, the
        // bounds also include locked ones, so they serve as fixed references.
        if (SelectedObjects.Count == 1)
        {
            (left, top) = (0, 0);
            (right, bottom) = (Document.WidthMm, Document.HeightMm);
        }
        else
        {
            // Bounding box of the selection, from the smallest left and top edges to the largest
            // right and bottom edges.
            left = SelectedObjects.Min(o => o.X);
            top = SelectedObjects.Min(o => o.Y);
            right = SelectedObjects.Max(o => o.X + o.Width);
            bottom = SelectedObjects.Max(o => o.Y + o.Height);
        }

        foreach (LabelObject o in objs)
        {
            switch (how)
            {
                case "izquierda":
                    o.X = Math.Round(left, 2);
                    break;
                case "centro":
                    // Left 10, right 70, width 20 gives X = (10 + 70 − 20) / 2 = 30, so the
                    // object's centre lands on the box centre at 40.
                    o.X = Math.Round((left + right - o.Width) / 2, 2);
                    break;
                case "derecha":
                    o.X = Math.Round(right - o.Width, 2);
                    break;
                case "arriba":
                    o.Y = Math.Round(top, 2);
                    break;
                case "medio":
                    o.Y = Math.Round((top + bottom - o.Height) / 2, 2);
                    break;
                case "abajo":
                    o.Y = Math.Round(bottom - o.Height, 2);
                    break;
            }
        }
        Checkpoint();
    }

    [RelayCommand]
    private void Distribute(string how)
    {
        // Fewer than three unlocked objects leave nothing between the ends to spread, so no
        // checkpoint is taken.
        var objs = SelectedObjects.Where(o => !o.Locked).ToList();
        if (objs.Count < 3)
            return;

        // Any value other than "horizontal" distributes vertically.
        bool horizontal = how == "horizontal";
        // Sorting by position keeps the first and last objects as the fixed ends.
        objs = horizontal ? objs.OrderBy(o => o.X).ToList() : objs.OrderBy(o => o.Y).ToList();

        double start = horizontal ? objs[0].X : objs[0].Y;
        double end = horizontal ? objs[^1].X + objs[^1].Width : objs[^1].Y + objs[^1].Height;
        double totalSize = objs.Sum(o => horizontal ? o.Width : o.Height);
        // Equal gaps between edges. Objects at X 0 (w10), 30 (w10) and 80 (w20) give start 0, end
        // 100, total 40 and gap 30, so they land at X 0, 40 and 80. Overlapping objects can make
        // the gap negative.
        double gap = (end - start - totalSize) / (objs.Count - 1);

        double pos = start;
        foreach (LabelObject o in objs)
        {
            if (horizontal)
            {
                o.X = Math.Round(pos, 2);
                pos += o.Width + gap;
            }
            else
            {
                o.Y = Math.Round(pos, 2);
                pos += o.Height + gap;
            }
        }
        Checkpoint();
    }

    [RelayCommand]
    private void RotateRight() => RotateSelection(90);

    [RelayCommand]
    private void RotateLeft() => RotateSelection(-90);

    [RelayCommand]
    private void Rotate180() => RotateSelection(180);

    /// <summary>
    /// Locked objects are skipped. Only ±90 swaps the box size; every turn updates Rotation for
    /// objects that support it.
    /// </summary>
    public void RotateSelection(int degrees)
    {
        var objetos = SelectedObjects.Where(o => !o.Locked).ToList();
        if (objetos.Count == 0)
            return;

        foreach (LabelObject o in objetos)
        {
            if (Math.Abs(degrees) == 90)
            {
                // Un cuarto de vuelta intercambia ancho y alto, así que un objeto
                // metido en la etiqueta tiene que caber después de rotar (si no,
                // la impresora lo recorta o lo sale de la cinta).
                bool dentro = o.X >= 0 && o.Y >= 0 && o.X + o.Width <= Document.WidthMm + 0.01 && o.Y + o.Height <= Document.HeightMm + 0.01;

                // La rotación queda centrada en su punto medio.
                double cx = o.X + o.Width / 2, cy = o.Y + o.Height / 2;
                (o.Width, o.Height) = (o.Height, o.Width);
                // Centre preserved: 40 × 10 at (10, 20) has centre (30, 25) and becomes 10 × 40 at
                // (25, 5).
                double x = cx - o.Width / 2, y = cy - o.Height / 2;
                // Only objects that started inside the label, with a 0.01 mm tolerance, are pulled
                // back in. On a 30 mm tall label the 40 mm object above clamps to Y 0, since the
                // range max(0, 30 − 40) is zero.
                if (dentro)
                {
                    x = Math.Clamp(x, 0, Math.Max(0, Document.WidthMm - o.Width));
                    y = Math.Clamp(y, 0, Math.Max(0, Document.HeightMm - o.Height));
                }
                o.X = Math.Round(x, 2);
                o.Y = Math.Round(y, 2);

                // A quarter turn also swaps a line's direction. Diagonals swap with each other,
                // and any other direction becomes DiagonalDown.
                if (o is LineObject l)
                    l.Direction = l.Direction switch
                    {
                        LineDirection.Horizontal => LineDirection.Vertical,
                        LineDirection.Vertical => LineDirection.Horizontal,
                        LineDirection.DiagonalDown => LineDirection.DiagonalUp,
                        _ => LineDirection.DiagonalDown,
                    };
            }

            // Rotation's numeric value is treated as degrees and wrapped to 0–359, so 0 turned by
            // −90 gives (−90 % 360 + 360) % 360 = 270.
            if (o.SupportsRotation)
                o.Rotation = (Rotation)((((int)o.Rotation + degrees) % 360 + 360) % 360);
        }
        Checkpoint();
    }

    [RelayCommand]
    private void SelectAll()
    {
        SelectedObject = null; // el setter limpia la selección múltiple
        foreach (LabelObject o in Document.Objects)
            SelectedObjects.Add(o);
        // The last object becomes primary; since it is in the set, everything stays selected. An
        // empty document leaves the selection empty.
        SelectedObject = Document.Objects.LastOrDefault();
    }

    /// <summary>
    /// Takes no checkpoint itself. Each move goes through the tracker and debounce, or waits for
    /// EndInteraction if an interaction is open. Positions are rounded to 0.01 mm.
    /// </summary>
    public void Nudge(double dx, double dy)
    {
        foreach (LabelObject o in SelectedObjects.Where(o => !o.Locked))
        {
            o.X = Math.Round(o.X + dx, 2);
            o.Y = Math.Round(o.Y + dy, 2);
        }
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        // The checkpoint before the dialog makes it start from a recorded state.
        Checkpoint();
        await _dialogs.ShowPrintDialogAsync(Document, DocumentName);
        Checkpoint(); // por si se configuró la impresora o se capturaron valores
    }

    // ---------- Campos del documento ----------

    /// <summary>Texto de referencia: el del objeto seleccionado, sea campo de texto o código de barras.</summary>
    private string SelectedContent => SelectedObject switch
    {
        TextObject t => t.Text ?? "",
        BarcodeObject b => b.Data ?? "",
        _ => "",
    };

    /// <summary>Campos del documento que usa el objeto seleccionado.</summary>
    public IReadOnlyList<LabelVariable> FieldsInSelection
    {
        get
        {
            // Field names in the selected text or barcode data are matched case-insensitively
            // against the document's variables. Results follow the variables' order.
            var needed = FieldResolver.FieldNames(SelectedContent).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return Document.Variables.Where(v => needed.Contains(v.Name)).ToList();
        }
    }

    /// <summary>Campos que usa el objeto seleccionado pero que el documento no define todavía.</summary>
    public IReadOnlyList<string> MissingFields
    {
        get
        {
            var defined = Document.Variables.Select(v => v.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Non-empty names with no matching variable, deduplicated case-insensitively; the
            // first spelling of each name is kept.
            return FieldResolver.FieldNames(SelectedContent).Where(n => n.Length > 0 && !defined.Contains(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// Both lists are recomputed on each read.
    /// </summary>
    public bool HasFieldsInSelection => FieldsInSelection.Count > 0 || MissingFields.Count > 0;

    /// <summary>Lo que muestran hoy las tarjetas de "Campos que usa".</summary>
    private List<object> _shownFields = [];

    /// <summary>Avisa solo si cambió lo que las tarjetas muestran: rearmarlas destruye la caja en la que se escribe.</summary>
    private void RefreshFields()
    {
        // Compared item by item with default equality: the same variable objects and the same
        // missing names in the same order count as unchanged, even if a variable's values were
        // edited.
        List<object> shown = [.. FieldsInSelection, .. MissingFields];
        if (shown.SequenceEqual(_shownFields))
            return;
        _shownFields = shown;
        OnPropertyChanged(nameof(FieldsInSelection));
        OnPropertyChanged(nameof(MissingFields));
        OnPropertyChanged(nameof(HasFieldsInSelection));
    }

    /// <summary>
    /// Appends a counter until the name is free, case-insensitively: if "Fecha" exists it returns
    /// "Fecha2", then "Fecha3".
    /// </summary>
    private string UniqueName(string baseName)
    {
        string name = baseName;
        int n = 2;
        while (Document.Variables.Any(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            name = baseName + n++;
        return name;
    }

    /// <summary>Crea el campo del documento que corresponde al atajo pedido y devuelve su nombre.</summary>
    public string EnsureField(string kind) => kind switch
    {
        "fecha" => (FindVariable(v => v.Kind == VariableKind.Date && v.DayOffset == 0 && v.MonthOffset == 0 && !v.DateFormat.Contains('H'))
            ?? Add(new LabelVariable { Name = UniqueName("Fecha"), Kind = VariableKind.Date, DateFormat = "dd/MM/yyyy" })).Name,
        "vencimiento" => Add(new LabelVariable { Name = UniqueName("Vencimiento"), Kind = VariableKind.Date, DateFormat = "dd/MM/yyyy", MonthOffset = 6 }).Name,
        "hora" => (FindVariable(v => v.Kind == VariableKind.Date && v.DateFormat == "HH:mm")
            ?? Add(new LabelVariable { Name = UniqueName("Hora"), Kind = VariableKind.Date, DateFormat = "HH:mm" })).Name,
        "contador" => (FindVariable(v => v.Kind == VariableKind.Counter)
            ?? Add(new LabelVariable { Name = UniqueName("Contador"), Kind = VariableKind.Counter, CounterStart = 1, CounterStep = 1 })).Name,
        "columna" => Add(new LabelVariable { Name = UniqueName("Columna"), Kind = VariableKind.DataColumn, SampleValue = "Ejemplo" }).Name,
        _ => kind, // no es un campo predefinido: el atajo ya trae el nombre del campo
    };

    /// <summary>
    /// Returns the same variable so EnsureField can read its Name inline.
    /// </summary>
    private LabelVariable Add(LabelVariable v)
    {
        Document.Variables.Add(v);
        return v;
    }

    /// <summary>El primer campo del documento que encaje, o null si no hay.</summary>
    private LabelVariable FindVariable(Func<LabelVariable, bool> match)
        => Document.Variables.FirstOrDefault(match);

    [RelayCommand]
    private void CreateField(string name)
    {
        // A blank name, or one already defined in any letter case, adds nothing. New fields are
        // Text with the name as sample value.
        if (string.IsNullOrWhiteSpace(name))
            return;
        if (Document.Variables.Any(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return;
        Document.Variables.Add(new LabelVariable { Name = name, Kind = VariableKind.Text, SampleValue = name });
    }

    [RelayCommand]
    private void AddVariable()
    {
        // Numbering starts after the variable count and climbs past taken names: with two
        // variables it tries "Campo3", then "Campo4".
        int n = Document.Variables.Count + 1;
        string name;
        do
        {
            name = "Campo" + n++;
        }
        while (Document.Variables.Any(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));
        Document.Variables.Add(new LabelVariable { Name = name, SampleValue = "" });
    }

    [RelayCommand]
    private void RemoveVariable(LabelVariable variable)
    {
        // A null argument is ignored.
        if (variable != null)
            Document.Variables.Remove(variable);
    }

    // ---------- Zoom ----------

    private static readonly double[] ZoomSteps = [0.25, 0.5, 0.75, 1, 1.5, 2, 3, 4, 6, 8, 12, 16];

    /// <summary>
    /// Next step strictly above the current zoom, with a 0.001 tolerance: 1.2 goes to 1.5, and at
    /// 16 or above it stays 16.
    /// </summary>
    [RelayCommand]
    private void ZoomIn() => Zoom = ZoomSteps.FirstOrDefault(z => z > Zoom + 0.001, ZoomSteps[^1]);

    /// <summary>
    /// Previous step strictly below: 1.2 goes to 1, and at 0.25 or below it stays 0.25.
    /// </summary>
    [RelayCommand]
    private void ZoomOut() => Zoom = ZoomSteps.LastOrDefault(z => z < Zoom - 0.001, ZoomSteps[0]);

    [RelayCommand]
    private void ZoomActualSize() => Zoom = 1;

    /// <summary>
    /// Leaves a 64 px margin across each dimension. The millimetre size times the factor gives the
    /// label's pixel size at zoom 1. The smaller ratio is floored to a multiple of 0.05 and kept
    /// within 0.25–16. For an 864 × 464 viewport and a 100 × 50 label, both ratios are about 2.117,
    /// so zoom becomes 2.1.
    /// </summary>
    public void ZoomToFit(double viewportWidth, double viewportHeight)
    {
        const double margin = 64;
        double pxAncho = viewportWidth - margin;
        double pxAlto = viewportHeight - margin;
        double zx = pxAncho / (Document.WidthMm * 3.7795275590551185);
        double zy = pxAlto / (Document.HeightMm * 3.7795275590551185);
        Zoom = Math.Clamp(Math.Floor(Math.Min(zx, zy) * 20) / 20, 0.25, 16);
    }

    /// <summary>
    /// Shows one decimal per coordinate; null means the pointer is off the label and clears the
    /// text.
    /// </summary>
    public void UpdateCursor(Avalonia.Point? mm)
        => CursorText = mm is { } p ? $"X {p.X:0.0}  Y {p.Y:0.0} mm" : "";
}
