/*
 * Takes text dropped anywhere on the window and, if it starts with "var_dict:", hands the rest to
 * the main view model's mapping method.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Etiquetas.App.Services;
using Etiquetas.App.ViewModels;

namespace Etiquetas.App.Views;

public partial class MainWindow : Window, IDialogService
{
    public MainWindow()
    {
        InitializeComponent();
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (e.Data is DataObject data && data.Contains(DataFormats.Text))
        {
            var text = data.GetText();
            // "var_dict:" is nine characters, so text[9..] passes only what follows it, e.g.
            // "var_dict:x" becomes "x".
            if (!string.IsNullOrEmpty(text) && text.StartsWith("var_dict:"))
            {
                if (DataContext is MainViewModel vm)
                    await vm.MapVarDropeadaAsync(text[9..]);
            }
        }
    }
}
