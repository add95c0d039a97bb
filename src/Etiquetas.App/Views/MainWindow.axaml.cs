/*
 * Connects the label canvas, rulers, menus and keyboard to a MainViewModel, and serves as that
 * view model's IDialogService for file pickers, messages, dialogs and the clipboard. Canvas events
 * go to the view model. When the selection changes, a properties panel is built for the selected
 * object's type. Window opening runs a first-run welcome, loads any startup file, fits the zoom
 * and checks for updates in the background. Closing, whether by the user or after launching an
 * installer, passes through a single unsaved-changes confirmation controlled by _closeConfirmed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Etiquetas.Core.Model;
using Etiquetas.App.Services;
using Etiquetas.App.ViewModels;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia;

namespace Etiquetas.App.Views;

public partial class MainWindow : Window, IDialogService
{
    /// <summary>
    /// Created in the constructor with this window as its dialog service; every canvas event,
    /// shortcut and menu action below is forwarded to it.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// When true, OnClosing lets the window close without asking; it is set after the user confirms
    /// discarding changes or just before closing for an installer.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// Set through OpenAtStartup before the window opens and read once in OnOpened.
    /// </summary>
    private string? _startupFile;
    /// <summary>
    /// Filled only by the background update check; the banner click opens the update dialog for
    /// this version.
    /// </summary>
    private Etiquetas.Core.Updates.PublishedVersion? _pendingUpdate;

    public MainWindow()
    {
        InitializeComponent();
        // The view model is built before any handler below uses it and before it becomes the
        // DataContext.
        _vm = new MainViewModel(this);
        DataContext = _vm;

        // El canvas reporta gestos de usuario para construir el historial undo.
        Canvas.InteractionStarted += (_, _) => _vm.BeginInteraction();
        Canvas.InteractionCompleted += (_, _) => _vm.EndInteraction();
        // When the pointer position is null, both rulers receive null for their cursor instead of
        // a coordinate.
        Canvas.PointerMmChanged += (_, mm) =>
        {
            _vm.UpdateCursor(mm);
            TopRuler.SetCursor(mm?.X);
            LeftRuler.SetCursor(mm?.Y);
        };
        Canvas.PlaceRequested += (_, rect) => _vm.PlaceObject(rect);
        Canvas.TextEditEnded += (_, _) => _vm.Checkpoint();
        // Posting at Background priority starts the in-place edit after pending layout work for
        // the newly created text has run.
        _vm.TextCreated += (_, text) =>
            Dispatcher.UIThread.Post(() => Canvas.BeginTextEdit(text, selectAll: true),
                DispatcherPriority.Background);

        // Reglas alineadas con el origen de la etiqueta.
        Canvas.LayoutUpdated += (_, _) => UpdateRulers();
        // Layout changes and scrolling both move the label origin relative to the scroller, so
        // either one redraws the rulers.
        CanvasScroller.ScrollChanged += (_, _) => UpdateRulers();
        Canvas.ZoomRequested += (_, dir) =>
        {
            // A positive direction zooms in; zero or negative zooms out.
            if (dir > 0) _vm.ZoomInCommand.Execute(null); else _vm.ZoomOutCommand.Execute(null);
        };
        // Doble click en un objeto: enfocar su editor de contenido.
        Canvas.ObjectDoubleClicked += (_, obj) => FocusTextEditor(obj);

        // Atajos de teclado. tunnel: se ejecuta antes que los TextBox del panel derecho.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
        // The menu entry and its separator appear only on platforms where a desktop shortcut can
        // be created.
        DesktopShortcutItem.IsVisible = DesktopShortcutSeparator.IsVisible = DesktopShortcut.IsSupported;
        Opened += OnOpened;

        // Panel de propiedades: el del tipo del objeto seleccionado.
        _vm.PropertyChanged += (_, e) =>
        {
            // Only a change of SelectedObject rebuilds the panel; other view model notifications
            // are ignored.
            if (e.PropertyName == nameof(MainViewModel.SelectedObject)) ShowPropertiesPanel();
        };
    }

    /// <summary>Arma el panel de propiedades del objeto seleccionado, cada uno cerrando con FrameEditor.</summary>
    private void ShowPropertiesPanel()
    {
        LabelObject? selected = _vm.SelectedObject;
        // Rectangles use a panel that already exists and is only shown or hidden; its DataContext
        // becomes null for any other selection.
        RectanglePanel.IsVisible = selected is RectangleObject;
        RectanglePanel.DataContext = selected as RectangleObject;
        Control? panel = selected switch
        {
            TextObject => BuildTextPropertiesPanel(),
            BarcodeObject => BuildBarcodePanel(),
            ImageObject => BuildImageSection(),
            EllipseObject => BuildEllipsePanel(),
            LineObject => BuildLinePanel(),
            _ => null,
        };
        // For an unknown type or no selection, panel is null and the host is cleared.
        if (panel is not null) panel.DataContext = selected;
        PropertiesHost.Content = panel;
    }

    /// <summary>Un campo que el texto usa y el documento no tiene, con el botón para crearlo.</summary>
    private static Control BuildUnknownFieldItem()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 4) };
        var warning = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#8A4B00")), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // The item's DataContext is the missing field name; the escaped braces wrap it, so "lote"
        // is shown as "⚠ {lote} no existe todavía".
        warning.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding { StringFormat = "⚠ {{{0}}} no existe todavía" });
        row.Children.Add(warning);
        var create = new Button { Content = "Crear", Margin = new Thickness(6, 0, 0, 0) };
        Grid.SetColumn(create, 1);
        // The item's own DataContext is the field name, so the command is found on the DataContext
        // of the enclosing Window, that is, the main view model.
        create.Bind(Button.CommandProperty, new Avalonia.Data.Binding("DataContext.CreateFieldCommand")
        {
            RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        // A path-less binding passes the item's DataContext, the field name, as the command
        // parameter.
        create.Bind(Button.CommandParameterProperty, new Avalonia.Data.Binding());
        row.Children.Add(create);
        return row;
    }

    /// <summary>Una fuente de la lista, pintada con ella misma; punto amarillo si viene con el programa.</summary>
    private static Control BuildFontChoiceItem()
    {
        var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var dot = new Avalonia.Controls.Shapes.Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
        // The dot's brush tracks the BrandYellow resource, so it follows any change to that
        // resource.
        dot.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, dot.GetResourceObservable("BrandYellow"));
        dot.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(FontChoice.IsBundled)));
        item.Children.Add(dot);
        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(FontChoice.Name)));
        // Each font name is rendered in the family given by its Preview value.
        name.Bind(TextBlock.FontFamilyProperty, new Avalonia.Data.Binding(nameof(FontChoice.Preview)));
        item.Children.Add(name);
        var windows = new TextBlock { Text = "Windows", VerticalAlignment = VerticalAlignment.Center };
        windows.Classes.Add("hint");
        windows.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(FontChoice.IsWindows)));
        item.Children.Add(windows);
        return item;
    }

    /// <summary>Archivo a abrir al mostrar la ventana.</summary>
    public void OpenAtStartup(string path) => _startupFile = path;

    /// <summary>Al abrir: bienvenida en la primera ejecución, archivo inicial, zoom a fit y búsqueda de actualizaciones.</summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        // Recién instalado: ofrecer el acceso directo en el escritorio.
        if (Program.IsFirstRun && DesktopShortcut.IsSupported)
            await new WelcomeDialog().ShowDialog(this);

        // The startup file is opened only after the welcome dialog, if it is shown, has closed.
        if (_startupFile is not null)
            await _vm.OpenPathAsync(_startupFile);

        // Zoom a fit una vez hecho el primer layout.
        Dispatcher.UIThread.Post(ZoomToFit, DispatcherPriority.Background);

        // The task is not awaited; CheckForUpdatesInBackgroundAsync catches its own exceptions.
        _ = CheckForUpdatesInBackgroundAsync();
    }

    private void UpdateRulers()
    {
        // TranslatePoint gives null when the canvas and scroller share no visual ancestor; in that
        // case the rulers keep their previous state.
        if (Canvas.TranslatePoint(Canvas.LabelOrigin, CanvasScroller) is not { } origin) return;
        // Each ruler receives the origin offset in scroller coordinates, the current scale and the
        // label length along its axis.
        TopRuler.Update(origin.X, Canvas.PixelsPerMm, _vm.Document.WidthMm);
        LeftRuler.Update(origin.Y, Canvas.PixelsPerMm, _vm.Document.HeightMm);
    }

    /// <summary>Consulta silenciosa al abrir.</summary>
    private async Task CheckForUpdatesInBackgroundAsync()
    {
        try
        {
            Etiquetas.Core.Updates.PublishedVersion? latest = await UpdateService.CheckAsync();
            AppSettings settings = AppSettings.Load(); // después de la consulta: otra ventana pudo guardar mientras
            // The check time is saved whether or not a newer version exists.
            settings.LastUpdateCheckUtc = DateTime.UtcNow;
            settings.Save();
            // Versions are compared on three components: if 1.4.2 was skipped, a published 1.4.2
            // leaves the banner hidden.
            if (latest is null || settings.SkippedVersion == latest.Version.ToString(3)) return;
            _pendingUpdate = latest;
            UpdateBannerText.Text = $"Hay una versión nueva de PrineRen: {latest.Version.ToString(3)} (tenés la {UpdateService.CurrentVersionText}).";
            UpdateBanner.IsVisible = true;
        }
        catch
        {
            // Sin internet o el sitio caído: no pasa nada, se reintenta la próxima vez.
        }
    }

    private async void OnUpdateBannerClick(object? sender, RoutedEventArgs e)
    {
        if (_pendingUpdate is null) return;
        // The banner is hidden before the dialog opens, so it does not come back if the user
        // cancels.
        UpdateBanner.IsVisible = false;
        await RunUpdateDialogAsync(new UpdateDialog(_pendingUpdate));
    }

    private void OnUpdateBannerClose(object? sender, RoutedEventArgs e) => UpdateBanner.IsVisible = false;

    private async void OnCheckUpdatesClick(object? sender, RoutedEventArgs e)
        => await RunUpdateDialogAsync(UpdateDialog.ForManualCheck());

    private async Task RunUpdateDialogAsync(UpdateDialog dialog)
    {
        // The dialog returns the downloaded installer path, or null when the user does not
        // proceed.
        string? installerPath = await dialog.ShowDialog<string?>(this);
        if (installerPath is null) return;
        // Cancelling at the unsaved-changes prompt leaves the installer unlaunched and the window
        // open.
        if (!await _vm.ConfirmDiscardAsync()) return;
        try
        {
            UpdateService.LaunchInstaller(installerPath);
            // The flag is set before Close so OnClosing does not ask about unsaved changes a
            // second time.
            _closeConfirmed = true;
            Close();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("No se pudo instalar", $"No se pudo abrir el instalador.\n\n{ex.Message}");
        }
    }

    private async void OnLicenseClick(object? sender, RoutedEventArgs e)
    {
        await new LicenseDialog().ShowDialog(this);
    }

    private async void OnSuppliesClick(object? sender, RoutedEventArgs e)
    {
        // Marking the event handled stops it from reaching handlers further up the route.
        e.Handled = true;
        await new SuppliesDialog().ShowDialog(this);
    }

    private async void OnWebsiteClick(object? sender, RoutedEventArgs e)
        => await SuppliesDialog.OpenAsync(this, "https://www.labelshop.example/");

    private async void OnInstagramClick(object? sender, RoutedEventArgs e)
        => await SuppliesDialog.OpenAsync(this, "https://www.instagram.com/labelshop_example/");

    private async void OnAboutClick(object? sender, RoutedEventArgs e)
    {
        string? action = await new AboutDialog().ShowDialog<string?>(this);
        // The only action acted on is "actualizar", which starts the same manual check as the menu
        // item.
        if (action == "actualizar") await RunUpdateDialogAsync(UpdateDialog.ForManualCheck());
    }

    /// <summary>Menú para insertar un dato en el editor de contenido del botón pulsado.</summary>
    private void OnInsertFieldClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        // The nearest StackPanel ancestor is treated as the object's card, and its ContentEditor
        // box receives the inserted field.
        StackPanel? card = button.FindAncestorOfType<StackPanel>();
        if (card?.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.Name == "ContentEditor") is not { } editor)
            return;
        // The caret index is recorded at click time, so the field is inserted where the caret was
        // before the menu opened.
        var context = new FieldMenuContext { owner = this, editor = editor, caret = editor.CaretIndex };
        var menu = new MenuFlyout();
        menu.Items.Add(context.CreateMenuItem("Fecha de hoy", "fecha", "IconCalendar", "La fecha del día en que se imprime"));
        menu.Items.Add(context.CreateMenuItem("Fecha de vencimiento", "vencimiento", "IconCalendar", "Fecha de impresión + días o meses (por defecto, 6 meses)"));
        menu.Items.Add(context.CreateMenuItem("Hora", "hora", "IconClock", null));
        menu.Items.Add(context.CreateMenuItem("Contador (numeración)", "contador", "IconCounter", "Número que aumenta en cada etiqueta: 1, 2, 3…"));
        menu.Items.Add(context.CreateMenuItem("Columna de planilla", "columna", "IconData", "Valor de una columna del Excel o CSV"));
        // Document variables follow a separator, each labelled with its name in braces.
        if (_vm.Document.Variables.Count > 0)
        {
            menu.Items.Add(new Separator());
            foreach (LabelVariable variable in _vm.Document.Variables)
                menu.Items.Add(context.CreateMenuItem("{" + variable.Name + "}", variable.Name));
        }
        menu.ShowAt(button);
    }

    private void FocusTextEditor(LabelObject obj)
    {
        // Only text and barcode objects have a content editor.
        if (obj is not TextObject and not BarcodeObject) return;
        // Loaded priority lets the properties panel rebuilt for the new selection load before the
        // window is searched for its editor.
        Dispatcher.UIThread.Post(() =>
        {
            if (this.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.Name == "ContentEditor") is not { } editor)
                return;
            editor.Focus();
            editor.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    private static bool IsTextInput(object? element)
    {
        // ComboBoxes and anything inside a TextBox count as text input, so shortcuts do not steal
        // their keys.
        if (element is TextBox or ComboBox) return true;
        return element is Avalonia.Visual visual && visual.FindAncestorOfType<TextBox>() is not null;
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled) return;
        // While a text input has focus, every shortcut is skipped and the key reaches the input
        // unchanged.
        if (IsTextInput(FocusManager?.GetFocusedElement())) return;

        // Meta is treated like Control so that the Command key also triggers shortcuts.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Shift gives a fine step of 0.1; otherwise the step is the grid size, with 0.1 as the
        // minimum. GridSize 0 gives 0.1 and GridSize 2 gives 2.
        double nudgeStep = shift ? 0.1 : Math.Max(0.1, _vm.GridSize);

        switch (e.Key)
        {
            case Key.N when ctrl: _vm.NewCommand.Execute(null); break;
            case Key.O when ctrl: _vm.OpenCommand.Execute(null); break;
            case Key.S when ctrl: _vm.SaveCommand.Execute(null); break;
            case Key.P when ctrl: _vm.PrintCommand.Execute(null); break;
            // Cases are tested in order, so Ctrl+Shift+Z must come before plain Ctrl+Z; the same
            // holds for the rotate cases on R.
            case Key.Z when ctrl && shift: _vm.RedoCommand.Execute(null); break;
            case Key.Z when ctrl: _vm.UndoCommand.Execute(null); break;
            case Key.Y when ctrl: _vm.RedoCommand.Execute(null); break;
            case Key.C when ctrl: _vm.CopyCommand.Execute(null); break;
            case Key.X when ctrl: _vm.CutCommand.Execute(null); break;
            case Key.V when ctrl: _vm.PasteCommand.Execute(null); break;
            case Key.D when ctrl: _vm.DuplicateCommand.Execute(null); break;
            case Key.OemPlus or Key.Add when ctrl: _vm.ZoomInCommand.Execute(null); break;
            case Key.OemMinus or Key.Subtract when ctrl: _vm.ZoomOutCommand.Execute(null); break;
            // Delete and Backspace need no modifier.
            case Key.Delete or Key.Back: _vm.DeleteCommand.Execute(null); break;
            case Key.A when ctrl: _vm.SelectAllCommand.Execute(null); break;
            case Key.R when ctrl && shift: _vm.RotateLeftCommand.Execute(null); break;
            case Key.R when ctrl: _vm.RotateRightCommand.Execute(null); break;
            // The first Escape leaves the active tool; a second Escape, with no tool active,
            // clears the selection.
            case Key.Escape when _vm.ActiveTool != "": _vm.ActiveTool = ""; break;
            case Key.Escape: _vm.SelectedObject = null; break;
            // The guard applies to both F2 and Enter: one unlocked text object must be selected
            // and Ctrl must not be held.
            case Key.F2 or Key.Enter when !ctrl && _vm.SelectedObjects.Count == 1
                && _vm.SelectedObject is TextObject textObject && !textObject.Locked:
                Canvas.BeginTextEdit(textObject);
                break;
            case Key.Left when _vm.HasSelection: _vm.Nudge(-nudgeStep, 0); break;
            case Key.Right when _vm.HasSelection: _vm.Nudge(nudgeStep, 0); break;
            case Key.Up when _vm.HasSelection: _vm.Nudge(0, -nudgeStep); break;
            case Key.Down when _vm.HasSelection: _vm.Nudge(0, nudgeStep); break;
            // Keys not listed return without setting Handled, so they continue along their normal
            // route.
            default: return;
        }
        e.Handled = true;
    }

    private void OnZoomFitClick(object? sender, RoutedEventArgs e) => ZoomToFit();

    /// <summary>Ajusta el zoom para encajar el documento completo en el viewport.</summary>
    private void ZoomToFit()
    {
        Size viewport = CanvasScroller.Bounds.Size;
        // Before the first layout the scroller has no size, and fitting would divide by zero.
        if (viewport.Width <= 0 || viewport.Height <= 0) return;
        _vm.ZoomToFit(viewport.Width, viewport.Height);
    }

    private void OnExitClick(object? sender, RoutedEventArgs e) => Close();

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Close() at the end of this method runs OnClosing again; the flag lets that second call
        // through.
        if (_closeConfirmed) return;
        // Cancel must be set before the await, because the window reads it as soon as the handler
        // yields.
        e.Cancel = true;
        if (await _vm.ConfirmDiscardAsync())
        {
            _closeConfirmed = true;
            Close();
        }
    }

    private async void OnCreateShortcutClick(object? sender, RoutedEventArgs e)
    {
        // Create returns null on success, or an error text that is shown to the user.
        string? error = DesktopShortcut.Create();
        await MessageDialog.ShowAsync(this, "Acceso directo", error is null
            ? "Listo: el acceso directo \"PrineRen\" está en el escritorio."
            : $"No se pudo crear el acceso directo.\n\n{error}", "Aceptar");
    }

    // ---------------------------------------------------------------
    // IDialogService
    // ---------------------------------------------------------------

    public async Task<string?> PickOpenFileAsync(string title, string filterName, params string[] patterns)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(filterName) { Patterns = patterns } },
        });
        // TryGetLocalPath can return null for an item that has no local file path, and then no
        // path is returned.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public async Task<string?> PickSaveFileAsync(string title, string suggestedName, string extension, string filterName)
    {
        // The extension is given with its dot: ".etq" gives the default extension "etq" and the
        // filter "*.etq".
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName + extension,
            DefaultExtension = extension.TrimStart('.'),
            ShowOverwritePrompt = true,
            FileTypeChoices = new[] { new FilePickerFileType(filterName) { Patterns = new[] { "*" + extension } } },
        });
        return file?.TryGetLocalPath();
    }

    public async Task<SaveChangesAnswer> AskSaveChangesAsync(string documentName)
    {
        int result = await MessageDialog.ShowAsync(this, "Cambios sin guardar",
            $"¿Querés guardar los cambios de \"{documentName}\"?",
            "Guardar", "No guardar", "Cancelar");
        // Button index 0 means Save, 1 means Discard, and any other result means Cancel.
        return result switch { 0 => SaveChangesAnswer.Save, 1 => SaveChangesAnswer.Discard, _ => SaveChangesAnswer.Cancel };
    }

    public Task ShowMessageAsync(string title, string message) => MessageDialog.ShowAsync(this, title, message, "Aceptar");

    public Task<bool> EditLabelSetupAsync(LabelDocument doc, bool initialSetup) => new LabelSetupDialog(doc, initialSetup).ShowDialog<bool>(this);

    public async Task ShowPrintDialogAsync(LabelDocument doc, string documentName)
    {
        var vm = new PrintViewModel(doc, documentName);
        await new PrintDialog(vm).ShowDialog(this);
    }

    public async Task<string?> GetClipboardTextAsync()
    {
        var clipboard = Clipboard;
        // With no clipboard available, the paste text is null.
        return clipboard is null ? null : await clipboard.TryGetTextAsync();
    }

    public async Task SetClipboardTextAsync(string text)
    {
        var clipboard = Clipboard;
        if (clipboard is not null) await clipboard.SetTextAsync(text);
    }
}
