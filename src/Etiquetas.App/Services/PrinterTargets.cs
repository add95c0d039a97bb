using Etiquetas.App.ViewModels;
using Etiquetas.Core.Model;
using Etiquetas.Core.Printing;

namespace Etiquetas.App.Services;

/// <summary>Lo que devolvió la calibración. Un <see cref="Message"/> vacío: no se hizo nada (se canceló el archivo).</summary>
public sealed record CalibrationResult(string Message, MediaMeasurement? Measurement, bool AskedForMeasure);

/// <summary>
/// Las impresoras que se ofrecen en la app (las colas de Windows, una de red y «guardar en
/// archivo»), cómo se abre cada una, la calibración y lo que recuerda cada impresora física.
/// </summary>
public static class PrinterTargets
{
    /// <summary>
    /// Used for the media query over the network connection and through the Windows queue.
    /// </summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Impresoras de Windows simuladas fuera de Windows: <c>null</c> en el programa; en pruebas,
    /// la impresora simulada. Lo que reciben queda en <see cref="SimulatedJobs"/>.
    /// </summary>
    public static IReadOnlyList<string>? SimulatedWindowsPrinters { get; set; }

    /// <summary>Los trabajos que recibió cada impresora simulada, en orden, por nombre.</summary>
    public static Dictionary<string, List<MemoryTransport>> SimulatedJobs { get; } = new();

    /// <summary>Las colas de Windows, la impresora de red y el archivo .prn, en ese orden.</summary>
    public static List<PrinterChoice> BuildList()
    {
        // Outside Windows only the simulated list is offered, and it is empty when unset.
        IEnumerable<string> queues = OperatingSystem.IsWindows()
            ? WindowsSpoolerTransport.InstalledPrinters()
            : SimulatedWindowsPrinters ?? [];
        // For Windows queues the key and the visible label are both the queue name.
        var list = queues.Select(n => new PrinterChoice(PrinterKind.Windows, n, n)).ToList();
        list.Add(new PrinterChoice(PrinterKind.Network, "red", "Impresora de red (IP)"));
        list.Add(new PrinterChoice(PrinterKind.File, "archivo", "Guardar en archivo (.prn)"));
        return list;
    }

    /// <summary>
    /// La impresora que anota la etiqueta (la de red, o la cola de Windows por su nombre); si no
    /// está, la predeterminada de Windows; si no, la primera.
    /// </summary>
    public static PrinterChoice Initial(IReadOnlyList<PrinterChoice> list, PrintSettings settings)
    {
        // Outside Windows there is no default printer, so the chain goes straight to the first
        // entry.
        string? fallback = OperatingSystem.IsWindows() ? WindowsSpoolerTransport.DefaultPrinter() : null;
        // With a network connection the saved PrinterName is not consulted. list[0] exists because
        // BuildList always adds the network and file entries.
        return (settings.Connection == PrinterConnection.Network
                   ? list.FirstOrDefault(p => p.Kind == PrinterKind.Network)
                   : list.FirstOrDefault(p => p.Kind == PrinterKind.Windows && p.Name == settings.PrinterName))
               ?? list.FirstOrDefault(p => p.Kind == PrinterKind.Windows && p.Name == fallback)
               ?? list[0];
    }

    /// <summary>La clave de la impresora física: la cola de Windows o «red:» + IP; el archivo no tiene.</summary>
    private static string? KeyFor(PrinterChoice choice, string host) => choice.Kind switch
    {
        PrinterKind.Windows => choice.Name,
        PrinterKind.Network when !string.IsNullOrWhiteSpace(host) => "red:" + host.Trim(),
        _ => null,
    };

    /// <summary>Lo que recuerda esa impresora, o <c>null</c> si todavía no guardó nada.</summary>
    public static PrinterPreference? GetPreference(PrinterChoice choice, string host)
        => KeyFor(choice, host) is { } key && AppSettings.Load().Printers.TryGetValue(key, out var pref) ? pref : null;

    /// <summary>El giro es físico de cada impresora: cada impresora recuerda el suyo.</summary>
    public static void SaveUpsideDown(PrinterChoice choice, string host, bool upsideDown)
    {
        // "Save to file", and a network printer with a blank host, have no key, so nothing is
        // stored.
        if (KeyFor(choice, host) is not { } key)
        {
            return;
        }
        // Settings are reloaded right before writing, so entries other printers saved in the
        // meantime are kept.
        var settings = AppSettings.Load();
        settings.Printers[key] = new PrinterPreference { UpsideDown = upsideDown };
        settings.Save();
    }

    /// <summary>Las preferencias del driver guardadas en la etiqueta, si son de esta impresora de Windows.</summary>
    public static byte[]? DriverSettingsFor(PrintSettings print, PrinterChoice choice)
    {
        // Driver bytes are only reused for the same Windows queue they were captured from.
        if (choice.Kind != PrinterKind.Windows || print.DriverSettingsPrinter != choice.Name
            || string.IsNullOrEmpty(print.DriverSettings))
        {
            return null;
        }
        try { return Convert.FromBase64String(print.DriverSettings); }
        catch (FormatException) { return null; }                // de una versión vieja: no son del driver
    }

    /// <summary>
    /// Abre la impresora elegida. <c>null</c> si era «guardar en archivo» y no se eligió archivo.
    /// </summary>
    /// <param name="pickFile">pregunta dónde guardar; recibe la extensión («.prn»)</param>
    public static async Task<IPrintTransport?> OpenAsync(PrinterChoice choice, PrintSettings settings,
        string documentName, Func<string, Task<string?>>? pickFile, byte[]? devMode)
    {
        // Windows queues are not handled in the switch; they continue below.
        switch (choice.Kind)
        {
            case PrinterKind.Network:
                // Checked before any connection attempt. The task faults at once, so the caller
                // sees the error without a "connecting" notice.
                if (string.IsNullOrWhiteSpace(settings.NetworkHost))
                {
                    throw new InvalidOperationException("Escribí la dirección IP de la impresora de red.");
                }
                // Conectar puede tardar unos segundos: fuera del hilo de la ventana.
                return await Task.Run<IPrintTransport?>(() => new NetworkTransport(settings.NetworkHost.Trim(), settings.NetworkPort));
            case PrinterKind.File:
                // A null pickFile is treated like a cancelled picker: null transport.
                var path = pickFile == null ? null : await pickFile(".prn");
                return string.IsNullOrEmpty(path) ? null : new FileTransport(path);
        }
        if (OperatingSystem.IsWindows())
        {
            return new WindowsSpoolerTransport(choice.Name, documentName, devMode);
        }
        // Simulated queues record every job in memory, per printer name, in the order they were
        // opened.
        if (SimulatedWindowsPrinters?.Contains(choice.Name) == true)
        {
            var job = new MemoryTransport();
            // SimulatedJobs is shared static state, so list creation and appends happen under the
            // lock.
            lock (SimulatedJobs)
            {
                if (!SimulatedJobs.TryGetValue(choice.Name, out var jobs))
                {
                    SimulatedJobs[choice.Name] = jobs = [];
                }
                jobs.Add(job);
            }
            return job;
        }
        throw new PlatformNotSupportedException($"La impresora «{choice.Name}» solo se puede usar en Windows.");
    }

    /// <summary>
    /// Manda a calibrar el rollo y le pregunta a la impresora cuánto midió (por la misma
    /// conexión si es de red; por la cola si es de Windows). Al archivo solo se escriben los comandos.
    /// </summary>
    public static async Task<CalibrationResult> CalibrateAsync(LabelDocument doc, PrinterChoice choice,
        PrintSettings settings, Func<string, Task<string?>>? pickFile, IProgress<string> progress)
    {
        var lang = settings.Language;
        var encoder = LanguageEncoders.For(lang);
        // Header and calibration commands are joined so they go out in a single write.
        byte[] commands = [.. encoder.JobHeader(doc, settings), .. encoder.Calibrate(doc, settings)];

        var opening = OpenAsync(choice, settings, "Calibración", pickFile, DriverSettingsFor(doc.Print, choice));
        if (choice.Kind != PrinterKind.File && !opening.IsCompleted)  // sin IP falla en el acto: el aviso no tapa el error
        {
            progress.Report("Conectando con la impresora…");
        }
        var transport = await opening;
        // Only "save to file" with no chosen file gets here. An empty message tells the caller
        // nothing was done.
        if (transport == null)
        {
            return new CalibrationResult("", null, false);
        }
        var query = PrinterQuery.MediaQueryCommand(lang);
        Func<string, bool> complete = r => PrinterQuery.IsComplete(lang, r);
        string answer = "";
        try
        {
            progress.Report("Enviando la orden de calibrar…");
            await Task.Run(() => transport.Write(commands));
            // Returning inside try still runs finally, so the file is closed before the result
            // reaches the caller.
            if (choice.Kind == PrinterKind.File)
            {
                return new CalibrationResult(
                    "Se guardó la orden de calibrar en el archivo: mandalo a la impresora para que mida el rollo.", null, false);
            }
            progress.Report("La impresora está midiendo el rollo…");
            // A network printer is queried on the same connection, before it is closed. Reading
            // stops when the answer is complete or after AnswerTimeout.
            if (transport is NetworkTransport net)
            {
                answer = await Task.Run(() => { net.Write(query); return net.Read(AnswerTimeout, complete); });
            }
        }
        finally
        {
            transport.Dispose();                                    // en Windows, el trabajo sale al cerrarlo
        }
        // The Windows query runs after Dispose, because the calibration job only reaches the
        // printer when the transport is closed.
        if (choice.Kind == PrinterKind.Windows)
        {
            try
            {
                answer = await Task.Run(() => OperatingSystem.IsWindows()
                    ? WindowsSpoolerTransport.Query(choice.Name, query, AnswerTimeout, complete)
                    : "");                                          // la impresora simulada no contesta
            }
            catch (IOException)
            {
                answer = "";                                        // la calibración ya salió: solo falta la medida
            }
        }

        // From here on AskedForMeasure is true, even when no measurement could be read.
        var m = PrinterQuery.Parse(lang, answer, settings.Dpi);
        if (m == null)
        {
            return new CalibrationResult("Se mandó a calibrar, pero la impresora no informó el largo de la etiqueta. " +
                                         "Podés imprimir su hoja de configuración para verlo.", null, true);
        }
        // "0.#" keeps at most one decimal: 3.0 shows as "3", 2.5 as "2.5".
        var gap = m.GapMm is { } g ? $" (separación {g:0.#} mm)" : "";
        return new CalibrationResult($"La impresora midió etiquetas de {m.LabelMm:0.#} mm{gap}.", m, true);
    }

    /// <summary>Imprime la hoja de configuración de la impresora (donde figura el largo de etiqueta).</summary>
    public static async Task PrintConfigurationAsync(PrinterChoice choice, PrintSettings settings,
        Func<string, Task<string?>>? pickFile)
    {
        // No driver settings are passed for this job. A null transport from a cancelled file
        // picker is fine with using.
        using var transport = await OpenAsync(choice, settings, "Configuración de la impresora", pickFile, null);
        if (transport != null)
        {
            var command = PrinterQuery.PrintConfigurationCommand(settings.Language);
            await Task.Run(() => transport.Write(command));
        }
    }
}
