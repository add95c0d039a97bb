using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Etiquetas.Core.Model;

/// <summary>
/// Documento de etiqueta: tamaño, objetos, variables, impresión e imágenes embebidas asociadas
/// al diseño.
/// </summary>
public partial class LabelDocument : ObservableObject
{
    public const int CurrentFormatVersion = 1;

    /// <summary>Versión del formato, para evolucionar sin perder compatibilidad.</summary>
    public int FormatVersion { get; set; } = CurrentFormatVersion;

    [ObservableProperty] private double widthMm = 100;
    [ObservableProperty] private double heightMm = 50;
    /// <summary>Separación estimada entre etiquetas para el control de papel.</summary>
    [ObservableProperty] private double gapMm = 3;
    [ObservableProperty] private string dataFilePath = "";

    /// <summary>Ajustes de impresión asociados al diseño (impresora, calibración, etc.).</summary>
    public PrintSettings Print { get; set; } = new();

    public ObservableCollection<LabelObject> Objects { get; set; } = new();
    public ObservableCollection<LabelVariable> Variables { get; set; } = new();

    /// <summary>Imágenes embebidas en el documento (nunca referencias a rutas externas): clave → bytes PNG.</summary>
    [JsonIgnore]
    public Dictionary<string, byte[]> Images { get; set; } = new();

    /// <summary>Vista previa/impresión de prueba: cada variable usa su primer valor.</summary>
    public IReadOnlyDictionary<string, string> SampleValues()
    {
        // Names match ignoring case, so a later variable whose name differs only in case
        // overwrites the earlier value.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var variable in Variables)
        {
            if (!string.IsNullOrWhiteSpace(variable.Name))
                result[variable.Name] = variable.ValueFor(0);
        }
        return result;
    }

    /// <summary>
    /// Returns null when no object matches; with duplicate ids, the first one wins.
    /// </summary>
    public LabelObject? FindObject(string id) => Objects.FirstOrDefault(o => o.Id == id);

    /// <summary>Añade bytes de imagen al documento y devuelve su clave (hash corto + extensión).</summary>
    public string AddImage(byte[] data, string extension)
    {
        // Key is the first 16 hex digits of the SHA-256 plus the normalized extension, so
        // identical bytes with the same extension share one entry. TryAdd keeps the bytes already
        // stored under that key.
        var key = Convert.ToHexString(SHA256.HashData(data)).Substring(0, 16).ToLowerInvariant()
                  + NormalizeExtension(extension);
        Images.TryAdd(key, data);
        return key;
    }

    /// <summary>Elimina del diccionario de imágenes las que ya no referencia ningún objeto.</summary>
    public void RemoveUnusedImages()
    {
        var used = Objects.OfType<ImageObject>().Select(i => i.ImageId).ToHashSet();
        // ToList snapshots the keys first, because removing from the dictionary while enumerating
        // Keys would throw.
        foreach (var key in Images.Keys.Where(k => !used.Contains(k)).ToList())
            Images.Remove(key);
    }

    private static string NormalizeExtension(string extension)
    {
        extension = extension.Trim().ToLowerInvariant();
        if (extension.Length == 0) return ".png";
        // For example, " JPG " becomes ".jpg", "png" becomes ".png", and blank input becomes
        // ".png".
        return extension.StartsWith('.') ? extension : "." + extension;
    }
}
