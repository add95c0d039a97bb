// STAND-IN: imita una impresora de etiquetas de red (puerto 9100) para probar PrineRen sin
// hardware. NO es parte del producto ni emula una impresora real: solo guarda cada trabajo
// y contesta las consultas de medida del rollo que manda PrinterQuery (ZPL, TSPL y DPL).
//
// Uso: dotnet run --project stubs/printer [puerto] [carpeta]
// Ajustes (variables de entorno): STUB_PRINTER_PORT (9100), STUB_PRINTER_DIR (./trabajos),
// STUB_LABEL_MM (50), STUB_GAP_MM (3), STUB_DPI (203).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

string? Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;
double Number(string name, double fallback)
    => double.TryParse(Env(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

int port = int.Parse(args.Length > 0 ? args[0] : Env("STUB_PRINTER_PORT") ?? "9100", CultureInfo.InvariantCulture);
string folder = Path.GetFullPath(Env("STUB_PRINTER_DIR") ?? (args.Length > 1 ? args[1] : "trabajos"));
double labelMm = Number("STUB_LABEL_MM", 50), gapMm = Number("STUB_GAP_MM", 3);
int dpi = (int)Number("STUB_DPI", 203);
Directory.CreateDirectory(folder);

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Impresora simulada en 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port} · trabajos en {folder} · "
                  + $"etiqueta {labelMm} mm, separación {gapMm} mm, {dpi} dpi");
int jobNumber = 0;
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => ServeAsync(client, Interlocked.Increment(ref jobNumber)));
}

async Task ServeAsync(TcpClient client, int number)
{
    using (client)
    {
        var job = new MemoryStream();
        var stream = client.GetStream();
        var buffer = new byte[8192];
        int answered = 0;                      // hasta dónde del trabajo ya se contestó
        try
        {
            int n;
            while ((n = await stream.ReadAsync(buffer)) > 0)
            {
                job.Write(buffer, 0, n);
                // Latin-1: un byte, un carácter, así los índices coinciden con los bytes del trabajo.
                string text = Encoding.Latin1.GetString(job.GetBuffer(), 0, (int)job.Length);
                while (NextQuery(text, answered) is { } q)
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(q.Answer));
                    answered = q.End;
                }
            }
        }
        catch (IOException) { }                // el cliente cortó: se guarda lo que llegó
        if (job.Length == 0) return;
        string path = Path.Combine(folder, $"job-{number:0000}.prn");
        await File.WriteAllBytesAsync(path, job.ToArray());
        Console.WriteLine($"{path}: {job.Length:N0} bytes");
    }
}

// La primera consulta completa después de «from»: dónde termina y qué se contesta.
(int End, string Answer)? NextQuery(string text, int from)
{
    var mm = (double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
    int dots = (int)Math.Round(labelMm / 25.4 * dpi);
    const string tsplGap = "OUT \"GAP=\";GETSETTING$(\"CONFIG\",\"TSPL\",\"GAP SIZE\")\r\n";
    (string Query, string Answer)[] queries =
    [
        // ZPL ~HS: tres registros STX…ETX; el cuarto campo del primero es el largo en puntos.
        ("~HS", $"\u0002030,0,0,{dots:0000},000,0,0,0,000,0,0,0\u0003\r\n"
              + "\u0002000,0,0,0,0,2,4,0,00000000,1,000\u0003\r\n\u00021234,0\u0003\r\n"),
        // TSPL: se contesta cuando llegó la segunda línea (la del GAP), las dos juntas.
        (tsplGap, $"PAPER={mm(labelMm)} mm\r\nGAP={mm(gapMm)} mm\r\n"),
        // DPL <STX>KC: la configuración, con el largo de etiqueta.
        ("\u0002KC", $"PRINTER CONFIGURATION\r\nLABEL LENGTH\r\n {labelMm.ToString("0.0", CultureInfo.InvariantCulture)} mm\r\n"
                   + $"GAP LENGTH\r\n {gapMm.ToString("0.0", CultureInfo.InvariantCulture)} mm\r\nEND\r\n"),
    ];
    return queries.Select(q => (At: text.IndexOf(q.Query, from, StringComparison.Ordinal), q))
                  .Where(x => x.At >= 0).OrderBy(x => x.At)
                  .Select(x => ((int End, string Answer)?)(x.At + x.q.Query.Length, x.q.Answer))
                  .FirstOrDefault();
}
