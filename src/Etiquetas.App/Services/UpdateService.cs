using System.Diagnostics;
using Etiquetas.Core.Updates;

namespace Etiquetas.App.Services;

/// <summary>Busca en el sitio del programa si hay una versión nueva, descarga su instalador y lo abre.</summary>
public static class UpdateService
{
    /// <summary>Dirección del documento con la última versión publicada.</summary>
    public const string VersionDocumentUrl = "https://www.anfrixetiqueta.com/prineren/version.json";

    /// <summary>Variable de entorno que, si tiene valor, reemplaza a <see cref="VersionDocumentUrl"/>.</summary>
    public const string UrlVariable = "PRINEREN_UPDATE_URL";

    /// <summary>
    /// One shared client. The 10 s timeout covers the version check and only the headers of the
    /// download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// An assembly without a version counts as 0.0.0, so any published version is newer.
    /// </summary>
    private static Version CurrentVersion => Normalize(typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0));

    /// <summary>Versión en ejecución, con tres números (p. ej. "1.0.0").</summary>
    public static string CurrentVersionText => CurrentVersion.ToString(3);

    /// <summary>Sólo en Windows se descarga y abre el instalador; en el resto se remite a la web.</summary>
    public static bool CanInstall => OperatingSystem.IsWindows();

    /// <summary>
    /// Consulta el documento publicado y lo devuelve si su versión es más nueva que la que corre; si no, null.
    /// Sin conexión o con el sitio caído lanza la excepción de la red.
    /// </summary>
    public static async Task<PublishedVersion?> CheckAsync()
    {
        string? configured = Environment.GetEnvironmentVariable(UrlVariable);
        // The variable is trimmed. A value that is not an absolute URI throws UriFormatException
        // before any request.
        var address = new Uri(string.IsNullOrWhiteSpace(configured) ? VersionDocumentUrl : configured.Trim());
        string json = await Http.GetStringAsync(address);
        var published = PublishedVersion.Parse(json, address);
        var version = Normalize(published.Version);
        // The returned record carries the normalized version, so it compares and prints like the
        // running one.
        return version > CurrentVersion ? published with { Version = version } : null;
    }

    /// <summary>
    /// Descarga el instalador a la carpeta temporal informando el avance de 0 a 1 y devuelve la ruta del archivo.
    /// </summary>
    public static async Task<string> DownloadAsync(PublishedVersion published, IProgress<double> progress, CancellationToken cancel)
    {
        // The file name comes from the URL path. A path ending in "/", "." or ".." gives no usable
        // name, so a fixed one is used.
        string name = Path.GetFileName(published.InstallerUrl.LocalPath);
        if (name is "" or "." or "..") name = "PrineRen-Setup.exe";
        string path = Path.Combine(Path.GetTempPath(), name);
        // Data goes to ".part" and is renamed only after a full download, so a half-written
        // installer never sits under the final name.
        string partial = path + ".part";

        // Con ResponseHeadersRead el tiempo límite corre sólo hasta recibir los encabezados, no toda la descarga.
        using var response = await Http.GetAsync(published.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        // Without Content-Length the total is 0. Then only 0 and 1 are reported, with no
        // intermediate progress.
        long total = response.Content.Headers.ContentLength ?? 0;
        progress.Report(0);
        try
        {
            // Both streams close when this block ends, before the Move. The partial file must not
            // be open when it is renamed.
            await using (var source = await response.Content.ReadAsStreamAsync(cancel))
            await using (var target = File.Create(partial))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancel)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    // Min caps progress at 1 if the server sends more bytes than it declared.
                    if (total > 0) progress.Report(Math.Min(1.0, (double)done / total));
                }
            }
            File.Move(partial, path, overwrite: true);
        }
        catch
        {
            // Runs on any failure, cancellation included, then rethrows. File.Delete does not
            // throw when the file is missing.
            File.Delete(partial);
            throw;
        }
        progress.Report(1);
        return path;
    }

    /// <summary>Abre el instalador descargado con el sistema.</summary>
    public static void LaunchInstaller(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
