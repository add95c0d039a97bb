using System;
using System.IO;

namespace Etiquetas.App;

/// <summary>
/// Atajo en el escritorio de Windows. Se crea vía el motor de WScript del sistema
/// (COM ProgID) y se retira al desinstalar la app.
/// </summary>
internal static class DesktopShortcut
{
    private const string FileName = "PrineRen.lnk";

    public static bool IsSupported => OperatingSystem.IsWindows();

    private static string ShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), FileName);

    public static bool Exists() => IsSupported && File.Exists(ShortcutPath);

    // El `dynamic` habla con el objeto COM de WScript.Shell: crear el .lnk es trivial con él.
    public static string? Create()
    {
        // The shortcut needs the running executable's path, and ProcessPath can be null, so a
        // missing path is reported the same way as a non-Windows system.
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe)
        {
            return "Solo disponible en Windows.";
        }

        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell")
                            ?? throw new InvalidOperationException("Windows no tiene disponible WScript.Shell.");
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(ShortcutPath);
            shortcut.TargetPath = exe;
            shortcut.WorkingDirectory = Path.GetDirectoryName(exe);
            // The "path,index" form takes the icon at index 0 inside the executable itself.
            shortcut.IconLocation = $"{exe},0";
            shortcut.Description = "Diseño e impresión de etiquetas";
            shortcut.Save();
            return null;
        }
        catch (Exception ex)
        {
            // Returns null on success and the error text on any failure, so the caller shows a
            // message instead of handling an exception.
            return ex.Message;
        }
    }

    public static void Remove()
    {
        try
        {
            // Exists() is false off Windows, so this never touches the file system there.
            if (Exists())
            {
                File.Delete(ShortcutPath);
            }
        }
        catch (Exception)
        {
            // Un atajo sobrante en el escritorio no vale un mensaje de error al retirar la app.
        }
    }
}
