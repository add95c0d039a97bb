/*
 * Fills the window's three text areas with legal texts: two come from bundled Avalonia assets
 * through ReadResource, and one from a file beside the program. Any missing source is replaced by
 * a note pointing to the program folder.
 */
using System;
using System.IO;
using Avalonia.Controls;

namespace Etiquetas.App.Views;

public partial class LicenseDialog : Window
{
    public LicenseDialog()
    {
        // Must run first so that LicenseText, ThirdPartyText and FontsText are created before they
        // are assigned.
        InitializeComponent();
        LicenseText.Text = ReadResource("LICENCIA.txt");
        ThirdPartyText.Text = ReadResource("TERCEROS.txt");
        var fontsPath = Path.Combine(AppContext.BaseDirectory, "LICENCIAS-TIPOGRAFIAS.txt");
        // The existence check keeps a missing fonts file from throwing.
        FontsText.Text = File.Exists(fontsPath)
            ? File.ReadAllText(fontsPath)
            : "Ver LICENCIAS-TIPOGRAFIAS.txt en la carpeta del programa.";
    }

    public static string ReadResource(string name)
    {
        try
        {
            var uri = new Uri("avares://PrineRen/Legal/" + name);
            using var stream = Avalonia.Platform.AssetLoader.Open(uri);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception)
        {
            // Any failure to open or read the asset returns this note instead of an exception.
            return "Ver " + name + " en la carpeta del programa.";
        }
    }

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
