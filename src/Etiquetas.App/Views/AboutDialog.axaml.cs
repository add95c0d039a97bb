/*
 * Shows the app's version, opens the license dialog modally over itself, and closes with either no
 * result or the string "actualizar".
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Etiquetas.App.Views;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        var version = typeof(AboutDialog).Assembly.GetName().Version?.ToString(3) ?? "";
        VersionText.Text = $"Versión {version}";
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
    private async void OnLicense(object? sender, RoutedEventArgs e) =>
        await new LicenseDialog().ShowDialog(this);
    /// <summary>
    /// This string becomes the result that ShowDialog returns to the caller.
    /// </summary>
    private void OnUpdates(object? sender, RoutedEventArgs e) => Close("actualizar");

}
