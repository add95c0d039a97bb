using System.Text.Json;

namespace Etiquetas.Core.Updates;

/// <summary>Última versión publicada en el sitio del programa y la dirección de su instalador.</summary>
public sealed record PublishedVersion(Version Version, Uri InstallerUrl)
{
    /// <summary>
    /// Lee el documento publicado, p. ej. <c>{"version":"1.3.0","installer":"https://…/PrineRen-Setup.exe"}</c>.
    /// Una dirección de instalador relativa se resuelve contra <paramref name="documentAddress"/>.
    /// </summary>
    /// <exception cref="FormatException">El documento no tiene el formato esperado.</exception>
    public static PublishedVersion Parse(string json, Uri documentAddress)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A null value becomes an empty string, which Version.Parse rejects.
            var version = Version.Parse(root.GetProperty("version").GetString() ?? "");
            // A relative address resolves against the document address. An absolute one is used as
            // is.
            var installer = new Uri(documentAddress, root.GetProperty("installer").GetString() ?? "");
            return new PublishedVersion(version, installer);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException
                                   or ArgumentException or OverflowException or UriFormatException)
        {
            throw new FormatException("El documento de la versión publicada no es válido: " + ex.Message, ex);
        }
    }
}
