/*
 * Runs UpdateService's check, its download and the dialog's skip button against a small
 * HttpListener site on the loopback address. UpdateService finds the site through an environment
 * variable. Each test instance records that variable and XDG_CONFIG_HOME when it is constructed,
 * and Dispose puts them back.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Etiquetas.App.Services;
using Etiquetas.App.Views;

namespace PrineRen.Tests;

/// <summary>Las pruebas que cambian variables de entorno van acá: corren solas, sin otras en paralelo.</summary>
[CollectionDefinition("env", DisableParallelization = true)]
public class EnvCollection;

/// <summary>Buscar, descargar y omitir versiones, contra un sitio servido en 127.0.0.1.</summary>
[Collection("env")]
public class UpdateTests : IDisposable
{
    /// <summary>
    /// The repeating but non-constant pattern (i = 37 gives 259, stored as 3) lets a byte-for-byte
    /// comparison catch truncated or reordered downloads.
    /// </summary>
    private static readonly byte[] Installer = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
    private readonly string? _oldUrl = Environment.GetEnvironmentVariable(UpdateService.UrlVariable);
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(UpdateService.UrlVariable, _oldUrl);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
    }

    /// <summary>Hace del sitio del programa: publica el documento (instalador con dirección relativa) y el instalador.</summary>
    private sealed class Site : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// The port is chosen once, when the site is created, and HttpListener requires a prefix
        /// ending in a slash.
        /// </summary>
        public string Root { get; } = $"http://127.0.0.1:{FreePort()}/";

        public Site(string version)
        {
            // The document names the installer by a relative address, so the URL the service
            // offers must be resolved against the document's own address.
            var files = new Dictionary<string, byte[]>
            {
                ["/prineren/version.json"] = Encoding.UTF8.GetBytes($$"""{"version":"{{version}}","installer":"PrineRen-Setup.exe"}"""),
                ["/prineren/PrineRen-Setup.exe"] = Installer,
            };
            _listener.Prefixes.Add(Root);
            _listener.Start();
            // Points UpdateService at this site until Dispose restores the variable.
            Environment.SetEnvironmentVariable(UpdateService.UrlVariable, Root + "prineren/version.json");
            // Serves one request at a time until Close makes GetContextAsync throw.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }   // cerrado
                    if (files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    {
                        // Must be set before writing, because the headers go out with the first
                        // write.
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body);
                    }
                    else context.Response.StatusCode = 404;
                    // Closing ends every response, including 404s with an empty body.
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    private sealed class Recorder(List<double> reports) : IProgress<double>
    {
        public void Report(double value) => reports.Add(value);
    }

    /// <summary>
    /// Binding to port 0 lets the system pick an unused port. The port is then released and its
    /// number returned, so nothing is listening on it.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task NewerVersionIsOffered()
    {
        using var site = new Site("99.0");
        var published = await UpdateService.CheckAsync();
        Assert.NotNull(published);
        // new Version("99.0") would have Build −1 and compare unequal, so the expected value
        // spells out the zero.
        Assert.Equal(new Version(99, 0, 0), published.Version);
        Assert.Equal(site.Root + "prineren/PrineRen-Setup.exe", published.InstallerUrl.ToString());
    }

    [Fact]
    public async Task SameVersionIsNotOffered()
    {
        using var site = new Site(UpdateService.CurrentVersionText);
        Assert.Null(await UpdateService.CheckAsync());
    }

    [Fact]
    public async Task SiteDownThrows()
    {
        // Nothing listens on the freshly released port, so the connection fails.
        Environment.SetEnvironmentVariable(UpdateService.UrlVariable, $"http://127.0.0.1:{FreePort()}/prineren/version.json");
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateService.CheckAsync());
    }

    [Fact]
    public async Task DownloadSavesInstallerAndReportsProgress()
    {
        using var site = new Site("99.0.0");
        var published = (await UpdateService.CheckAsync())!;
        var reports = new List<double>();
        string path = await UpdateService.DownloadAsync(published, new Recorder(reports), CancellationToken.None);
        Assert.Equal(Installer, await File.ReadAllBytesAsync(path));
        // Order is stable, so equality means the reports never decreased.
        Assert.Equal(reports.Order(), reports);
        Assert.Equal(1.0, reports[^1]);
        File.Delete(path);
    }

    [AvaloniaFact]
    public async Task SkippingAVersionInTheDialogRemembersIt()
    {
        // A fresh directory, so Load reads only what the dialog saved.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("prineren-").FullName);
        using var site = new Site("99.0.0");
        var dialog = new UpdateDialog((await UpdateService.CheckAsync())!);
        dialog.Show();
        // Runs pending dispatcher work so the dialog is loaded before the click.
        Dispatcher.UIThread.RunJobs();
        dialog.FindControl<Button>("SkipButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));   // «Omitir esta versión»
        Assert.Equal("99.0.0", AppSettings.Load().SkippedVersion);
    }
}
