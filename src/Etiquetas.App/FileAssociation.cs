using System;
using Microsoft.Win32;

namespace Etiquetas.App;

/// <summary>
/// Hace que Windows abra los archivos .etq con PrineRen (doble clic sobre un archivo),
/// registrándolo del lado del usuario bajo HKEY_CURRENT_USER\Software\Classes. Como opera solo
/// sobre HKCU, no requiere elevación y se retira al desinstalar.
/// </summary>
internal static class FileAssociation
{
    private const string ProgId = "Etiquetas.Etiqueta";

    public static void Register()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe)
        {
            return;
        }

        try
        {
            // CreateSubKey opens existing keys or creates them, so calling Register again
            // overwrites every value and never fails on duplicates.
            using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes")!;

            using (var ext = classes.CreateSubKey(".etq")!)
            {
                ext.SetValue(string.Empty, ProgId);
            }

            using (var progId = classes.CreateSubKey(ProgId)!)
            {
                progId.SetValue(string.Empty, "Etiqueta");

                using (var icon = progId.CreateSubKey("DefaultIcon")!)
                {
                    // The path is quoted so install folders containing spaces still resolve.
                    icon.SetValue(string.Empty, $"\"{exe}\",0");
                }

                using var command = progId.CreateSubKey(@"shell\open\command")!;
                // The shell replaces "%1" with the double-clicked file's path, and the quotes keep
                // paths with spaces as one argument.
                command.SetValue(string.Empty, $"\"{exe}\" \"%1\"");
            }
        }
        catch (Exception)
        {
            // Sin asociación no pasa nada grave: la app se sigue usando abriendo el archivo desde el panel.
        }
    }

    /// <summary>
    /// Solo se retira si sigue siendo nuestra: si otro programa tomó la extensión después, la
    /// desinstalación de la app no se lleva por delante esa asociación.
    /// </summary>
    public static void Unregister()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", writable: true);
            // The ProgId key belongs only to this app, so it is always deleted, even when the
            // extension now points elsewhere.
            classes?.DeleteSubKeyTree(ProgId, throwOnMissingSubKey: false);

            using var ext = classes?.OpenSubKey(".etq", writable: true);
            // The default value names the ProgId that owns .etq, so it is compared against ours
            // before removal.
            if (ext?.GetValue(string.Empty) as string == ProgId)
            {
                classes!.DeleteSubKeyTree(".etq", throwOnMissingSubKey: false);
            }
        }
        catch (Exception)
        {
            // Una asociación sobrante no vale abortar la desinstalación por ella.
        }
    }
}
