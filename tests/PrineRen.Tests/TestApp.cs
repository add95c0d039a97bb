using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(PrineRen.Tests.TestApp))]

namespace PrineRen.Tests;

/// <summary>La aplicación real (App.axaml: tema y recursos), sobre la plataforma sin pantalla.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Ni el sitio real ni la configuración del usuario: la búsqueda de versiones al abrir
        // la ventana va a un puerto cerrado de esta máquina.
        Environment.SetEnvironmentVariable("PRINEREN_UPDATE_URL", "http://127.0.0.1:1/prineren/version.json");
        // A fresh temporary config directory keeps the user's own settings out of the tests.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("prineren-").FullName);
        return AppBuilder.Configure<Etiquetas.App.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
