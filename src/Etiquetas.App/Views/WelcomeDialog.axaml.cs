/*
 * Welcome window that can create a desktop shortcut before closing; if creating the shortcut
 * fails, the window stays open and shows the error.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Etiquetas.App.Views;

public partial class WelcomeDialog : Window
{
    public WelcomeDialog()
    {
        InitializeComponent();
    }

    private async void OnLicense(object sender, RoutedEventArgs e)
    {
        await new LicenseDialog().ShowDialog(this);
    }

    private void OnStart(object sender, RoutedEventArgs e)
    {
        if (DesktopCheck.IsChecked == true)
        {
            var err = DesktopShortcut.Create();
            // A non-null result is the error message to show.
            if (err != null)
            {
                ErrorText.Text = $"No se pudo crear el acceso directo: {err}";
                ErrorText.IsVisible = true;
                // Unchecking the box lets a second Start click close the window without retrying
                // the shortcut.
                DesktopCheck.IsChecked = false;
                return;
            }
        }
        Close();
    }
}
