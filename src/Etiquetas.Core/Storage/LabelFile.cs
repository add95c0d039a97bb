/*
 * Reads and writes label documents as zip archives that hold the document JSON plus one entry for
 * each referenced image. Saving to a path goes through a temporary file. Loading rejects archives
 * that lack the document entry or come from a newer format version, then restores the images from
 * their entries. Clone and the clipboard helpers use the same serializer options, so objects keep
 * the same JSON shape as in files.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Etiquetas.Core.Model;

namespace Etiquetas.Core.Storage;

public static class LabelFile
{
    public const string Extension = ".etq";
    private const string DocumentEntry = "etiqueta.json";
    private const string ImagesFolder = "imagenes/";

    /// <summary>
    /// Enums are stored as names, and out-of-order metadata lets a type discriminator appear
    /// anywhere in an object.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowOutOfOrderMetadataProperties = true,
        IgnoreReadOnlyProperties = true, // lo derivado (KindName, Summary…) no se guarda
        Converters = { new JsonStringEnumConverter() },
    };

    public static void Save(LabelDocument document, string path)
    {
        // The archive is written to path + ".tmp" and only then moved over the target, so a
        // failure while writing leaves any existing file as it was.
        var tmp = path + ".tmp";
        using (var fs = File.Create(tmp))
        {
            Save(document, fs);
        }

        File.Move(tmp, path, overwrite: true);
    }

    public static void Save(LabelDocument document, Stream stream)
    {
        // leaveOpen keeps the caller's stream open, and disposing the archive at the end of the
        // method writes the zip directory.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);

        var entry = archive.CreateEntry(DocumentEntry, CompressionLevel.Optimal);
        using (var es = entry.Open())
            JsonSerializer.Serialize(es, document, JsonOptions);

        // Sólo se guardan las imágenes que los objetos referencian.
        var used = document.Objects.OfType<ImageObject>().Select(i => i.ImageId).ToHashSet();
        foreach (var (id, bytes) in document.Images.Where(kv => used.Contains(kv.Key)))
        {
            // Images are stored uncompressed, with their id as the entry name.
            var e = archive.CreateEntry(ImagesFolder + id, CompressionLevel.NoCompression);
            using var es = e.Open();
            es.Write(bytes);
        }
    }

    public static LabelDocument Load(string path)
    {
        using var fs = File.OpenRead(path);
        return Load(fs);
    }

    public static LabelDocument Load(Stream stream)
    {
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);

        var entry = archive.GetEntry(DocumentEntry)
            ?? throw new InvalidDataException("El archivo no es una etiqueta válida (falta etiqueta.json).");

        LabelDocument document;
        using (var es = entry.Open())
            document = JsonSerializer.Deserialize<LabelDocument>(es, JsonOptions)
                ?? throw new InvalidDataException("El archivo de etiqueta está vacío.");

        if (document.FormatVersion > LabelDocument.CurrentFormatVersion)
            throw new InvalidDataException(
                "La etiqueta se guardó con una versión más nueva del programa. Actualizá el programa para abrirla.");

        // Zero-length entries, including folder entries, are skipped. The rest are keyed by the
        // name that follows the folder prefix.
        foreach (var e in archive.Entries.Where(e => e.FullName.StartsWith(ImagesFolder) && e.Length > 0))
        {
            using var es = e.Open();
            using var ms = new MemoryStream();
            es.CopyTo(ms);
            document.Images[e.FullName[ImagesFolder.Length..]] = ms.ToArray();
        }

        return document;
    }

    /// <summary>
    /// Serialización a texto del documento entero.
    /// </summary>
    public static string ToJson(LabelDocument document) =>
        JsonSerializer.Serialize(document, JsonOptions);

    public static LabelDocument FromJson(string json, IReadOnlyDictionary<string, byte[]> images)
    {
        var doc = JsonSerializer.Deserialize<LabelDocument>(json, JsonOptions)!;
        // The caller's entries are copied into a new dictionary, but the byte arrays themselves
        // are shared.
        doc.Images = new Dictionary<string, byte[]>(images);
        return doc;
    }

    public static LabelObject Clone(LabelObject obj)
    {
        // The round trip through JSON gives a deep copy that keeps ImageId. Only Id is replaced,
        // with 32 hex digits and no hyphens.
        var copy = JsonSerializer.Deserialize<LabelObject>(
            JsonSerializer.Serialize(obj, JsonOptions), JsonOptions)!;
        copy.Id = Guid.NewGuid().ToString("N");
        return copy;
    }

    /// <summary>Serializa objetos sueltos (portapapeles entre documentos).</summary>
    public static string SerializeObjects(IEnumerable<LabelObject> objects) =>
        JsonSerializer.Serialize(objects.ToList(), JsonOptions);

    public static List<LabelObject>? DeserializeObjects(string json)
    {
        try
        {
            // Malformed JSON yields null instead of throwing, and so does JSON null.
            return JsonSerializer.Deserialize<List<LabelObject>>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
