/*
 * Headless UI tests of the label editor. Some tests open a real MainWindow and drive it through
 * its named controls, the mouse and the keyboard; others build a MainViewModel directly and run
 * its commands. ScriptedDialogs replaces every dialog with fixed answers taken from its public
 * fields, so file paths, save prompts and the clipboard stay under the test's control and nothing
 * waits on a user. After changing bound properties or running commands, tests call
 * Dispatcher.UIThread.RunJobs so queued UI work finishes before the visual tree is searched.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Etiquetas.App.Controls;
using Etiquetas.App.Services;
using Etiquetas.App.ViewModels;
using Etiquetas.App.Views;
using Etiquetas.Core.Model;

namespace PrineRen.Tests;

/// <summary>Diálogos de prueba: devuelven las rutas y respuestas que el test elige.</summary>
internal sealed class ScriptedDialogs : IDialogService
{
    /// <summary>
    /// Both the open and the save file picker return this, so a test sets it once before the
    /// command that asks for a path.
    /// </summary>
    public string? NextPath;
    public SaveChangesAnswer Answer = SaveChangesAnswer.Discard;
    /// <summary>
    /// Counts calls to AskSaveChangesAsync, so a test can check how often it was asked to save.
    /// </summary>
    public int SavePrompts;
    public string Clipboard = "";
    public Task<string?> PickOpenFileAsync(string title, string filterName, params string[] patterns) => Task.FromResult(NextPath);
    public Task<string?> PickSaveFileAsync(string title, string suggestedName, string extension, string filterName) => Task.FromResult(NextPath);
    public Task<SaveChangesAnswer> AskSaveChangesAsync(string documentName) { SavePrompts++; return Task.FromResult(Answer); }
    /// <summary>
    /// Any message box fails the test by throwing, with its title and text in the exception
    /// message.
    /// </summary>
    public Task ShowMessageAsync(string title, string message) => throw new InvalidOperationException(title + ": " + message);
    /// <summary>
    /// Accepts label setup every time without touching the document.
    /// </summary>
    public Task<bool> EditLabelSetupAsync(LabelDocument doc, bool initialSetup) => Task.FromResult(true);
    public Task ShowPrintDialogAsync(LabelDocument doc, string documentName) => Task.CompletedTask;
    /// <summary>
    /// The clipboard is this in-memory string, which the service's copy and paste read and write.
    /// </summary>
    public Task<string?> GetClipboardTextAsync() => Task.FromResult<string?>(Clipboard);
    public Task SetClipboardTextAsync(string text) { Clipboard = text; return Task.CompletedTask; }
}

public class EditorTests
{
    /// <summary>
    /// Showing the window and running pending jobs lets bindings and layout settle before the data
    /// context is read and controls are searched.
    /// </summary>
    private static (MainWindow, MainViewModel) Open()
    {
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, (MainViewModel)window.DataContext!);
    }

    /// <summary>
    /// First throws when no visual descendant of that type has the name, so a missing or unrealised
    /// control fails the test.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control
        => root.GetVisualDescendants().OfType<T>().First(c => c.Name == name);

    [AvaloniaFact]
    public void StartsWithA100By50LabelAndShowsThePanelOfEachKind()
    {
        var (window, vm) = Open();
        Assert.Equal("PrineRen — Sin título", window.Title);
        Assert.Equal((100, 50), (vm.Document.WidthMm, vm.Document.HeightMm));
        Assert.Same(vm.Document, Find<LabelCanvas>(window, "Canvas").Document);

        vm.InsertTextCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var editor = Find<TextBox>(window, "ContentEditor");
        // The text goes through the editor's binding into the selected TextObject. Because {Lote}
        // has no variable yet, it is listed as a missing field.
        editor.Text = "Lote {Lote}";
        Assert.Equal("Lote {Lote}", ((TextObject)vm.SelectedObject).Text);
        Assert.Equal(["Lote"], vm.MissingFields);

        vm.InsertRectangleCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(Find<StackPanel>(window, "RectanglePanel").IsVisible);
        // With the text and the rectangle already inserted, these five inserts bring the count to
        // seven, and the last barcode must be the QR one.
        foreach (var insert in new[] { vm.InsertBarcodeCommand, vm.InsertQrCommand, vm.InsertEllipseCommand, vm.InsertHorizontalLineCommand, vm.InsertVerticalLineCommand })
            insert.Execute(null);
        Assert.Equal(7, vm.Document.Objects.Count);
        Assert.Equal(Symbology.QrCode, vm.Document.Objects.OfType<BarcodeObject>().Last().Symbology);
        // The bullet in the title marks unsaved changes.
        Assert.Contains("•", window.Title);
    }

    [AvaloniaFact]
    public void DrawingWithAToolPlacesTheObjectWhereItWasDrawn()
    {
        var (window, vm) = Open();
        var canvas = Find<LabelCanvas>(window, "Canvas");
        vm.SelectToolCommand.Execute("rectangulo");
        // Converts label millimetres to window pixels: the canvas origin plus the millimetres
        // times PixelsPerMm, then translated from canvas coordinates to window coordinates.
        Point At(double xMm, double yMm) => canvas.TranslatePoint(canvas.LabelOrigin + new Point(xMm, yMm) * canvas.PixelsPerMm, window)!.Value;
        window.CaptureRenderedFrame();
        // Reads the canvas's private _picture after the first rendered frame. This lets the test
        // check later that the picture is released once a new one replaces it.
        var emptyLabel = (SkiaSharp.SKPicture)typeof(LabelCanvas).GetField("_picture", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(canvas)!;

        // Dragging from (10,10) to (40,30) mm must create a rectangle at 10,10 that is 30 wide and
        // 20 high.
        window.MouseDown(At(10, 10), MouseButton.Left);
        window.MouseMove(At(20, 15));
        window.MouseMove(At(40, 30));
        window.MouseUp(At(40, 30), MouseButton.Left);

        var rect = Assert.IsType<RectangleObject>(Assert.Single(vm.Document.Objects));
        Assert.Equal((10, 10, 30, 20), (rect.X, rect.Y, rect.Width, rect.Height));
        // After one shape is drawn, the active tool resets to empty.
        Assert.Equal("", vm.ActiveTool);
        window.CaptureRenderedFrame();
        // Two frames with an invalidate between them make the canvas build a new picture and drop
        // the empty-label one.
        canvas.InvalidateVisual();
        window.CaptureRenderedFrame();
        Assert.Equal(IntPtr.Zero, emptyLabel.Handle); // el dibujo reemplazado se libera

        vm.SelectToolCommand.Execute("linea"); // con el imán, la caja de una línea recta no tiene alto
        window.MouseDown(At(10, 40), MouseButton.Left);
        // The 0.2 mm drift downward is snapped away, so the line keeps Y 40 and a width of 30.
        window.MouseMove(At(40, 40.2));
        window.MouseUp(At(40, 40.2), MouseButton.Left);
        var line = Assert.IsType<LineObject>(vm.Document.Objects[^1]);
        Assert.Equal((10, 40, 30), (line.X, line.Y, line.Width));
    }

    [AvaloniaFact]
    public void ArrangeCommandsMoveAlignRotateAndOrder()
    {
        var vm = new MainViewModel(new ScriptedDialogs());
        var a = new RectangleObject { X = 0, Width = 10, Height = 10 };
        var b = new RectangleObject { X = 30, Width = 10, Height = 10 };
        var c = new RectangleObject { X = 80, Width = 10, Height = 10 };
        var locked = new RectangleObject { X = 20, Width = 10, Height = 10, Locked = true };
        foreach (var o in new[] { a, b, c, locked }) vm.Document.Objects.Add(o);
        // The selection is taken before b moves to 60, so distribution works on X 0, 60 and 80
        // with width 10 each. The span from 0 to 90, minus 30 of widths, leaves two gaps of 30,
        // which puts b at 40. The locked rectangle stays at 20.
        vm.SelectAllCommand.Execute(null);
        b.X = 60;
        vm.DistributeCommand.Execute("horizontal");
        Assert.Equal((40, 20), (b.X, locked.X));
        // The rightmost edge is 80 + 10 = 90, so aligning right puts every unlocked object at X
        // 80.
        vm.AlignCommand.Execute("derecha");
        Assert.All(new[] { a, b, c }, o => Assert.Equal(80, o.X));

        var line = new LineObject { Direction = LineDirection.DiagonalDown, Width = 20, Height = 5 };
        vm.Document.Objects.Add(line);
        vm.SelectedObject = line;
        // Rotating right swaps width and height and turns a down diagonal into an up diagonal.
        vm.RotateRightCommand.Execute(null);
        Assert.Equal((LineDirection.DiagonalUp, 5d, 20d), (line.Direction, line.Width, line.Height));
        var text = new TextObject();
        vm.Document.Objects.Add(text);
        vm.SelectedObject = text;
        // One left turn from a new text's rotation gives 270 degrees.
        vm.RotateLeftCommand.Execute(null);
        Assert.Equal(Rotation.Deg270, text.Rotation);
        vm.SendToBackCommand.Execute(null);
        Assert.Same(text, vm.Document.Objects[0]);
    }

    [AvaloniaFact]
    public async Task ClipboardDuplicateDeleteAndUndoRedo()
    {
        var dialogs = new ScriptedDialogs();
        var vm = new MainViewModel(dialogs);
        vm.InsertTextCommand.Execute(null);
        var original = (TextObject)vm.SelectedObject;
        // Paste gives the copy a new Id and places it 2 to the right of the original.
        await vm.CopyCommand.ExecuteAsync(null);
        await vm.PasteCommand.ExecuteAsync(null);
        var pasted = (TextObject)vm.SelectedObject;
        Assert.NotEqual(original.Id, pasted.Id);
        Assert.Equal(original.X + 2, pasted.X);
        // Duplicate brings the count to three, and cutting the selection leaves two.
        vm.DuplicateCommand.Execute(null);
        await vm.CutCommand.ExecuteAsync(null);
        Assert.Equal(2, vm.Document.Objects.Count);
        vm.DeleteCommand.Execute(null);
        vm.SelectAllCommand.Execute(null);
        // Select All followed by Delete removes everything in one step, which a single Undo brings
        // back.
        vm.DeleteCommand.Execute(null);
        Assert.Empty(vm.Document.Objects);

        vm.UndoCommand.Execute(null);
        Assert.Equal(2, vm.Document.Objects.Count);
        // After the undo, the title shows the unsaved marker before the name.
        Assert.StartsWith("PrineRen — • ", vm.WindowTitle);
        vm.RedoCommand.Execute(null);
        Assert.Empty(vm.Document.Objects);
        Assert.False(vm.IsDirty); // igual que al abrir: nada que guardar
    }

    [AvaloniaFact]
    public async Task ACopiedImageIsPastedWithItsPictureIntoANewLabel()
    {
        var vm = new MainViewModel(new ScriptedDialogs());
        // AddImage stores the bytes in the document and returns the key that an ImageObject refers
        // to.
        string id = vm.Document.AddImage([1, 2, 3], "png");
        vm.Document.Objects.Add(new ImageObject { ImageId = id });
        vm.SelectAllCommand.Execute(null);
        await vm.CopyCommand.ExecuteAsync(null);
        // The default Discard answer lets New go ahead without saving. The new document has no
        // stored images, so the paste must carry the picture bytes and put them back under the
        // same key.
        await vm.NewCommand.ExecuteAsync(null);
        await vm.PasteCommand.ExecuteAsync(null);
        Assert.IsType<ImageObject>(Assert.Single(vm.Document.Objects));
        Assert.Equal([1, 2, 3], vm.Document.Images[id]);
    }

    [AvaloniaFact]
    public void ArrowKeysInAPropertyListDoNotMoveTheObject()
    {
        var (window, vm) = Open();
        vm.InsertTextCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        double y = vm.SelectedObject.Y;
        // Focuses the text-align combo box, found by its items source, then presses Down. The key
        // must go to the list and must not nudge the selected object.
        window.GetVisualDescendants().OfType<ComboBox>().First(c => c.ItemsSource == Options.TextAligns).Focus();
        window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
        Assert.Equal(y, vm.SelectedObject.Y);
    }

    [AvaloniaFact]
    public void InsertedFieldsCreateTheirVariables()
    {
        var vm = new MainViewModel(new ScriptedDialogs());
        // The field name comes back capitalised, and asking twice reuses the same variable. As a
        // result, exactly one Date and one Counter variable exist, in creation order.
        Assert.Equal("Fecha", vm.EnsureField("fecha"));
        Assert.Equal("Fecha", vm.EnsureField("fecha"));
        Assert.Equal("Contador", vm.EnsureField("contador"));
        Assert.Equal([VariableKind.Date, VariableKind.Counter], vm.Document.Variables.Select(v => v.Kind));

        vm.Document.Objects.Add(new TextObject { Text = "{Fecha} {Precio}" });
        vm.SelectedObject = vm.Document.Objects[0];
        // Creating Precio leaves nothing missing, and the fields in the selection follow their
        // order in the text.
        vm.CreateFieldCommand.Execute("Precio");
        Assert.Empty(vm.MissingFields);
        Assert.Equal(["Fecha", "Precio"], vm.FieldsInSelection.Select(v => v.Name));
    }

    [AvaloniaFact]
    public void TypingInAFieldCardOfTheSelectionKeepsTheCard()
    {
        var (window, vm) = Open();
        vm.InsertTextCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Find<TextBox>(window, "ContentEditor").Text = "Lote {Lote}";
        vm.CreateFieldCommand.Execute("Lote");
        Dispatcher.UIThread.RunJobs();
        // Finds a card's TextBox in the properties panel by its watermark, or returns null when no
        // card shows it.
        TextBox? Card(string watermark) => Find<ContentControl>(window, "PropertiesHost").GetVisualDescendants()
            .OfType<TextBox>().FirstOrDefault(t => (string?)t.Watermark == watermark);

        var sample = Card("Valor de ejemplo")!;
        // After typing and running jobs, the same TextBox instance must still be there, so editing
        // never rebuilds the panel under the cursor.
        sample.Text = "L";
        Dispatcher.UIThread.RunJobs();
        Assert.Same(sample, Card("Valor de ejemplo"));     // la tarjeta no se rearmó
        sample.Text = "Lote-A";
        // No jobs run before this check, so each keystroke must reach the variable's SampleValue
        // directly through the binding.
        Assert.Equal("Lote-A", vm.Document.Variables.Single().SampleValue);

        // Renaming the variable leaves the text still using {Lote}, so the card for the renamed
        // field disappears.
        Card("Nombre")!.Text = "Otro";                     // ya no es el campo que usa el texto
        Dispatcher.UIThread.RunJobs();
        Assert.Null(Card("Valor de ejemplo"));
    }

    [AvaloniaFact]
    public async Task SavePromptSaveAndReopenAtStartup()
    {
        // A fresh temp .etq path and a Save answer make the prompt save into a file that the test
        // can reopen.
        var dialogs = new ScriptedDialogs { NextPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".etq"), Answer = SaveChangesAnswer.Save };
        var vm = new MainViewModel(dialogs);
        vm.InsertBarcodeCommand.Execute(null);
        await vm.NewCommand.ExecuteAsync(null); // pregunta, guarda y empieza otra
        Assert.Equal(1, dialogs.SavePrompts);
        Assert.Empty(vm.Document.Objects);

        var window = new MainWindow();
        // OpenAtStartup is called before Show, so the saved file is the document when the window
        // first appears.
        window.OpenAtStartup(dialogs.NextPath!);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var reopened = (MainViewModel)window.DataContext!;
        Assert.IsType<BarcodeObject>(Assert.Single(reopened.Document.Objects));
        // The document name is the file name without its extension.
        Assert.Equal(Path.GetFileNameWithoutExtension(dialogs.NextPath), reopened.DocumentName);
    }

    [AvaloniaFact]
    public async Task ExportsPngAtPrinterDpiAndPdf()
    {
        var dialogs = new ScriptedDialogs { NextPath = Path.GetTempFileName() };
        var vm = new MainViewModel(dialogs);
        // 100 by 50 mm at 300 dpi is 1181.1 by 590.6 dots, which the export rounds to a 1181 by
        // 591 pixel PNG.
        vm.Document.Print.Dpi = 300;
        vm.InsertTextCommand.Execute(null);
        await vm.ExportPngCommand.ExecuteAsync(null);
        using (var png = SkiaSharp.SKBitmap.Decode(dialogs.NextPath))
            Assert.Equal((1181, 591), (png.Width, png.Height));

        // The PDF overwrites the same temp path, and the check reads only its header.
        await vm.ExportPdfCommand.ExecuteAsync(null);
        Assert.StartsWith("%PDF", File.ReadAllText(dialogs.NextPath));
    }
}
