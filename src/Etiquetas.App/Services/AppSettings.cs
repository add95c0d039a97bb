using System.Text.Json;

namespace Etiquetas.App.Services;

/// <summary>
/// Preferencias de la app que no son de ninguna etiqueta: la última búsqueda de
/// actualizaciones, la versión que se decidió saltear y lo que recuerda cada impresora.
/// Se guardan en un JSON chico en la carpeta de datos del usuario.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Indented output so the file can be read and edited by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public DateTime? LastUpdateCheckUtc { get; set; }
    public string? SkippedVersion { get; set; }

    /// <summary>Lo que recuerda cada impresora, por su clave (cola de Windows o «red:» + IP).</summary>
    public Dictionary<string, PrinterPreference> Printers { get; set; } = new();

    /// <summary>La ruta se calcula en cada uso: así una prueba puede apuntar la carpeta a otro lado.</summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PrineRen", "settings.json");

    /// <summary>Lee las preferencias; si el archivo no está o está dañado, devuelve las de fábrica.</summary>
    public static AppSettings Load()
    {
        try
        {
            // A file holding just "null" deserializes to null and becomes the defaults.
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new();
            // JSON with "Printers": null would leave the dictionary null. Restoring it lets
            // callers index it without checks.
            settings.Printers ??= new();
            return settings;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <summary>
    /// Guarda las preferencias. Son una comodidad: si no se pueden escribir (disco lleno,
    /// carpeta sin permisos) no se interrumpe lo que se estaba haciendo.
    /// </summary>
    public void Save()
    {
        var path = FilePath;
        try
        {
            // The path always comes from Path.Combine with a folder, so GetDirectoryName is never
            // null here.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";                   // se escribe aparte y se reemplaza: nunca queda a medias
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            // Overwrite replaces the previous file in one step, so readers see either the old
            // content or the new.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>Lo que una impresora física recuerda, sea cual sea la etiqueta.</summary>
public sealed class PrinterPreference
{
    /// <summary>Imprimir girado 180° (si las etiquetas le salen al revés).</summary>
    public bool UpsideDown { get; set; }
}
