using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Etiquetas.App.Views;

namespace Etiquetas.App;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // La tarjeta de cada campo, que los paneles buscan por clave.
        Resources["VariableEditor"] = MainWindow.VariableTemplate;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            // Doble clic en un .etq: Windows abre "exe" "%1".
            if (desktop.Args is [var path, ..])
                window.OpenAtStartup(path);
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
