/*
 * Sets up Velopack's install, update and uninstall hooks, then starts the Avalonia desktop UI. On
 * Windows, install and update register the .etq association, uninstall removes it and the desktop
 * shortcut, and the first run sets IsFirstRun.
 */
using System;
using Avalonia;
using Velopack;

namespace Etiquetas.App;

internal static class Program
{
    /// <summary>
    /// Indica que este es el primer arranque tras la instalación con Velopack.
    /// </summary>
    public static bool IsFirstRun { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        var builder = VelopackApp.Build();
        if (OperatingSystem.IsWindows())
        {
            builder = builder
                .OnAfterInstallFastCallback(_ =>
                {
                    FileAssociation.Register();
                })
                .OnAfterUpdateFastCallback(_ =>
                {
                    // Registering again after an update rewrites the stored command with the
                    // current process path.
                    FileAssociation.Register();
                })
                .OnBeforeUninstallFastCallback(_ =>
                {
                    FileAssociation.Unregister();
                    DesktopShortcut.Remove();
                })
                .OnFirstRun(_ => IsFirstRun = true);
        }

        // Velopack's hooks run here, so this must come before the UI starts.
        builder.Run();

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
