// STAND-IN del sitio web del programa (anfrixetiqueta.com): NO es parte del producto.
// Sirve en 127.0.0.1 lo mínimo que consulta UpdateService, para probar la búsqueda y la descarga
// de actualizaciones sin el sitio real. El programa se apunta acá con la variable de entorno
//   PRINEREN_UPDATE_URL=http://127.0.0.1:8085/prineren/version.json
// Uso: dotnet run -- [puerto] [versión]   (o STUB_SITE_PORT / STUB_VERSION; por omisión 8085 y 9.9.0)
using System.Net;
using System.Text;

string Setting(int index, string variable, string fallback) =>
    args.Length > index && args[index] != "" ? args[index]
    : Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value ? value
    : fallback;

int port = int.Parse(Setting(0, "STUB_SITE_PORT", "8085"));
string version = Version.Parse(Setting(1, "STUB_VERSION", "9.9.0")).ToString();
string root = $"http://127.0.0.1:{port}/";

byte[] document = Encoding.UTF8.GetBytes(
    $$"""{"version":"{{version}}","installer":"{{root}}prineren/PrineRen-Setup.exe"}""");

// Instalador de mentira: texto (unos 64 KB, para que se vea avanzar la barra), no un ejecutable.
var installer = new StringBuilder();
installer.AppendLine($"STAND-IN del instalador de PrineRen {version}: no instala nada.");
while (installer.Length < 64 * 1024)
    installer.AppendLine("Archivo generado por stubs/update-site para probar la descarga de actualizaciones.");
byte[] installerBytes = Encoding.UTF8.GetBytes(installer.ToString());

using var listener = new HttpListener();
listener.Prefixes.Add(root);
listener.Start();
Console.WriteLine($"Sitio de reemplazo en {root} — versión publicada {version}.");
Console.WriteLine($"  PRINEREN_UPDATE_URL={root}prineren/version.json");
Console.WriteLine("Ctrl+C para terminar.");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, type, body) = (context.Request.HttpMethod, context.Request.Url?.AbsolutePath) switch
    {
        ("GET", "/prineren/version.json") => (200, "application/json", document),
        ("GET", "/prineren/PrineRen-Setup.exe") => (200, "application/octet-stream", installerBytes),
        _ => (404, "text/plain", Encoding.UTF8.GetBytes("No encontrado")),
    };
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> {status}");
    context.Response.StatusCode = status;
    context.Response.ContentType = type;
    context.Response.ContentLength64 = body.Length;
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
