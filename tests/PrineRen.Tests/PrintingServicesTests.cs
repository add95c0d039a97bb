/*
 * Tests of the print services as the application wires them together. PrintViewModel and
 * PrinterTargets send jobs to a fake network printer, to a .prn file or to simulated system
 * queues, and each test reads back what arrived. FakePrinter listens on a loopback port, records
 * everything one client sends, and can answer a single query over the same connection, which is
 * how calibration is checked. Numbered builds the shared 50 by 30 mm ZPL label with a three-digit
 * counter aimed at the network. Tests that change environment variables or static PrinterTargets
 * state belong to the "env" collection, so xUnit never runs them in parallel with other tests of
 * that collection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless.XUnit;
using Etiquetas.App.Services;
using Etiquetas.App.ViewModels;
using Etiquetas.Core.Model;
using Etiquetas.Core.Printing;

namespace PrineRen.Tests;

/// <summary>Imprimir, calibrar y lo que recuerda cada impresora, como lo une el programa.</summary>
[Collection("env")]
public class PrintingServicesTests
{
    /// <summary>Hace de impresora de red en 127.0.0.1: guarda lo que llega y contesta una consulta.</summary>
    private sealed class FakePrinter : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public Task<string> Received { get; }

        public FakePrinter(string? query = null, string answer = "")
        {
            _listener.Start();
            // Accepts one client and reads until that client closes the connection, so Received
            // completes only after the sender is done.
            Received = Task.Run(async () =>
            {
                using var client = await _listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var text = new StringBuilder();
                var buffer = new byte[65536];
                int n;
                while ((n = await stream.ReadAsync(buffer)) > 0)
                {
                    // Latin1 maps each byte to one char, so binary raster bytes survive unchanged
                    // in the recorded text.
                    text.Append(Encoding.Latin1.GetString(buffer, 0, n));
                    // Once the accumulated text ends with the query, the answer is sent; clearing
                    // query keeps it from being sent a second time.
                    if (query != null && text.ToString().EndsWith(query))
                    {
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(answer));   // por la misma conexión
                        query = null;
                    }
                }
                return text.ToString();
            });
        }

        /// <summary>
        /// Stops listening; a connection that was already accepted is left to the reading task.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// The port defaults to 9100 for tests that print somewhere else or fail before connecting.
    /// </summary>
    private static LabelDocument Numbered(int port = 9100)
    {
        var doc = new LabelDocument { WidthMm = 50, HeightMm = 30 };
        doc.Objects.Add(new TextObject { Text = "N.º {Nro}", Width = 40, Height = 10 });
        doc.Variables.Add(new LabelVariable { Name = "Nro", Kind = VariableKind.Counter, Digits = 3 });
        doc.Print.Language = PrinterLanguage.Zpl;
        doc.Print.Connection = PrinterConnection.Network;
        doc.Print.NetworkHost = "127.0.0.1";
        doc.Print.NetworkPort = port;
        return doc;
    }

    [AvaloniaFact]
    public async Task PrintsThreeNumberedLabelsTwiceEachToTheNetworkPrinter()
    {
        using var printer = new FakePrinter();
        // Three labels with two copies each must arrive as three label blocks.
        var vm = new PrintViewModel(Numbered(printer.Port), "Numeradas") { LabelCount = 3, Copies = 2 };
        Assert.True(vm.IsNetwork);

        await vm.PrintCommand.ExecuteAsync(null);

        Assert.Equal("Listo.", vm.Status);
        var job = await printer.Received.WaitAsync(TimeSpan.FromSeconds(10));
        // Each label starts with this header, so splitting the text and skipping what comes before
        // the first header leaves one string per label.
        var labels = job.Split("^XA^FO0,0^GFA").Skip(1).ToList();
        Assert.Equal(3, labels.Count);
        // ^PQ2 carries the two copies inside each label block, so the count of blocks stays at
        // three.
        Assert.All(labels, l => Assert.Contains("^PQ2^XZ", l));
        Assert.Equal(3, labels.Distinct().Count());                 // cada una con su número
    }

    [Fact]
    public async Task CalibratingTheNetworkPrinterReturnsWhatItMeasured()
    {
        // The fake printer answers only after it has received the exact TSPL media query.
        var query = Encoding.ASCII.GetString(PrinterQuery.MediaQueryCommand(PrinterLanguage.Tspl));
        using var printer = new FakePrinter(query, "PAPER=50.00 mm\r\nGAP=3.00 mm\r\n");
        var doc = Numbered(printer.Port);
        doc.Print.Language = PrinterLanguage.Tspl;
        var network = PrinterTargets.BuildList().Single(p => p.Kind == PrinterKind.Network);

        // CalibrateAsync gets doc.Print, which holds the fake printer's host and port.
        var result = await PrinterTargets.CalibrateAsync(doc, network, doc.Print, null, new Progress<string>());

        Assert.Equal((50.0, 3.0), (result.Measurement?.LabelMm, result.Measurement?.GapMm));
        Assert.True(result.AskedForMeasure);
        Assert.StartsWith("La impresora midió etiquetas de 50 mm", result.Message);
        var job = await printer.Received.WaitAsync(TimeSpan.FromSeconds(10));
        // Besides the query, the job must contain this encoder's calibration bytes for the
        // document.
        Assert.Contains(Encoding.ASCII.GetString(LanguageEncoders.For(PrinterLanguage.Tspl).Calibrate(doc, doc.Print)), job);
    }

    [AvaloniaFact]
    public async Task CalibratingWithoutAnIpShowsTheError()
    {
        var doc = Numbered();
        // An empty host must produce the error status and leave the view model idle again.
        doc.Print.NetworkHost = "";
        var vm = new PrintViewModel(doc, "Numeradas");
        await vm.CalibrateCommand.ExecuteAsync(null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(("Error: Escribí la dirección IP de la impresora de red.", true), (vm.Status, vm.IsIdle));
    }

    [AvaloniaFact]
    public async Task WithoutACounterTheLastLabelCountDoesNotMultiplyTheCopies()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("prineren-").FullName, "sin-contador.prn");
        var doc = Numbered();
        doc.Print.LastLabelCount = 3;                  // de cuando la etiqueta tenía contador
        // LastLabelCount stays at 3 but the counter variable is removed, so the view model must
        // count one label and print it with ^PQ1.
        doc.Variables.Clear();
        var vm = new PrintViewModel(doc, "Sin contador");
        vm.SelectedPrinter = vm.Printers.Single(p => p.Kind == PrinterKind.File);
        // PickPrintFile replaces the save dialog and returns the path directly.
        vm.PickPrintFile = _ => Task.FromResult<string?>(path);
        Assert.Equal("Se imprime 1 etiqueta", vm.TotalText);

        await vm.PrintCommand.ExecuteAsync(null);

        var labels = File.ReadAllText(path, Encoding.Latin1).Split("^XA^FO0,0^GFA").Skip(1).ToList();
        Assert.Contains("^PQ1^XZ", Assert.Single(labels));
    }

    [Theory]
    [InlineData("ZDesigner GK420t", PrinterLanguage.Zpl, null)]
    [InlineData("Zebra ZT410 (300 dpi)", PrinterLanguage.Zpl, 300)]
    [InlineData("TSC TTP-244 Pro", PrinterLanguage.Tspl, null)]
    [InlineData("3nStar LTT204 200 dpi", PrinterLanguage.Tspl, 203)]
    [InlineData("Datamax-O'Neil E-4205A", PrinterLanguage.Dpl, null)]
    [InlineData("Microsoft Print to PDF", null, null)]
    public void GuessesLanguageAndResolutionFromTheQueueName(string name, PrinterLanguage? language, int? dpi)
        => Assert.Equal((language, dpi), PrinterDetection.Guess(name));

    [AvaloniaFact]
    public void EachPrinterRemembersItsOwnUpsideDown()
    {
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var dir = Directory.CreateTempSubdirectory("prineren-").FullName;
        // Points the settings file at a temp folder; the finally block restores the old value so
        // later tests read their usual settings.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try
        {
            var list = PrinterTargets.BuildList();
            var zebra = new PrinterChoice(PrinterKind.Windows, "ZDesigner GK420t", "ZDesigner GK420t");
            var network = list.Single(p => p.Kind == PrinterKind.Network);
            var file = list.Single(p => p.Kind == PrinterKind.File);

            // Preferences are kept per printer, and network ones also per host, so a different
            // host has none. The file target keeps no preference at all.
            PrinterTargets.SaveUpsideDown(zebra, "", true);
            PrinterTargets.SaveUpsideDown(network, "192.168.1.50", false);
            PrinterTargets.SaveUpsideDown(file, "", true);

            Assert.True(PrinterTargets.GetPreference(zebra, "")?.UpsideDown);
            Assert.False(PrinterTargets.GetPreference(network, "192.168.1.50")?.UpsideDown);
            Assert.Null(PrinterTargets.GetPreference(network, "192.168.1.51"));     // otra impresora de red
            Assert.Null(PrinterTargets.GetPreference(file, ""));
            // Saving writes settings.json inside a PrineRen folder under the config home.
            Assert.True(File.Exists(Path.Combine(dir, "PrineRen", "settings.json")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
        }
    }

    [AvaloniaFact]
    public async Task PrintsToAPrnFile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("prineren-").FullName, "numeradas.prn");
        var doc = Numbered();
        var vm = new PrintViewModel(doc, "Numeradas") { LabelCount = 2 };
        vm.SelectedPrinter = vm.Printers.Single(p => p.Kind == PrinterKind.File);
        string? asked = null;
        // The picker records the extension it was asked for and returns the path only for ".prn",
        // returning null for any other extension.
        vm.PickPrintFile = ext => Task.FromResult<string?>((asked = ext) == ".prn" ? path : null);

        await vm.PrintCommand.ExecuteAsync(null);

        Assert.Equal(("Listo.", ".prn"), (vm.Status, asked));
        var job = File.ReadAllText(path, Encoding.Latin1);
        Assert.Equal(2, job.Split("^XA^FO0,0^GFA").Length - 1);
        // Choosing the file target for one print leaves the document's saved connection unchanged.
        Assert.Equal(PrinterConnection.Network, doc.Print.Connection); // la etiqueta sigue con su impresora
    }

    [AvaloniaFact]
    public async Task PrintsTheChosenRowsOfASpreadsheetAndStopsOnAnInvalidCode()
    {
        var dir = Directory.CreateTempSubdirectory("prineren-").FullName;
        var csv = Path.Combine(dir, "productos.csv");
        // Semicolon-separated data with a header and five rows. The last code contains a letter,
        // so it is not a valid EAN-13.
        File.WriteAllText(csv, "Producto;Codigo\nYerba;779000123456\nAzucar;779000123457\nCafe;779000123458\nTe;779000123459\nSal;77900012346X\n");
        var doc = Numbered();
        doc.Objects.Add(new BarcodeObject { Symbology = Symbology.Ean13, Data = "{Codigo}", Y = 10, Width = 40, Height = 15 });
        doc.DataFilePath = csv;
        // Rows 2 to 4 give three labels.
        var vm = new PrintViewModel(doc, "Productos") { FirstRow = 2, LastRow = 4 };
        vm.SelectedPrinter = vm.Printers.Single(p => p.Kind == PrinterKind.File);
        vm.PickPrintFile = _ => Task.FromResult<string?>(Path.Combine(dir, "productos.prn"));

        await vm.PrintCommand.ExecuteAsync(null);

        var blocks = File.ReadAllText(Path.Combine(dir, "productos.prn")).Split("^GFA,").Skip(1).ToList();
        using var renderer = new Etiquetas.Core.Rendering.LabelRenderer();
        for (int i = 0; i < 3; i++)
        {
            // Label i reads data row index 1 + i, so with FirstRow 2 the first label uses
            // RowValues(1), while label index i drives the counter.
            var mono = MonoImage.Render(doc, doc.Print, PrintJob.ValuesFor(doc, i, vm.Data!.RowValues(1 + i)), renderer);
            // Each block must contain the hex raster rendered directly for the same label and row.
            Assert.Contains(Convert.ToHexString(mono.Data), blocks[i]);
        }
        Assert.Equal(3, blocks.Count);

        // Extending the range to row 5 adds the invalid code as the fourth label. The job is
        // refused, and the problem report names that label and its value.
        vm.LastRow = 5;
        await vm.PrintCommand.ExecuteAsync(null);
        Assert.StartsWith("No se imprimió", vm.Status);
        Assert.Contains("Etiqueta 4: EAN-13 \"77900012346X\"", vm.Problems);
    }

    [AvaloniaFact]
    public async Task PreviewStepsThroughTheNumberedLabels()
    {
        var vm = new PrintViewModel(Numbered(), "Numeradas") { LabelCount = 3 };
        var first = vm.Preview;
        for (int i = 0; i < 3; i++) vm.NextPreviewCommand.Execute(null);
        // The preview renders asynchronously, so the delay and RunJobs let it finish and publish
        // before the checks run.
        await Task.Delay(400);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.StartsWith("Etiqueta 3 de 3", vm.PreviewText);
        Assert.NotSame(first, vm.Preview);

        // Lowering the count to 2 pulls the shown label back within range.
        vm.LabelCount = 2;
        await Task.Delay(400);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.StartsWith("Etiqueta 2 de 2", vm.PreviewText);
    }

    [AvaloniaFact]
    public async Task PrintConfigurationSendsTheLanguagesCommand()
    {
        using var printer = new FakePrinter();
        var doc = Numbered(printer.Port);
        doc.Print.Language = PrinterLanguage.Dpl;
        var network = PrinterTargets.BuildList().Single(p => p.Kind == PrinterKind.Network);
        await PrinterTargets.PrintConfigurationAsync(network, doc.Print, null);
        // The DPL configuration command must be the only thing sent over the connection.
        Assert.Equal("\x02Z\r", await printer.Received.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [AvaloniaFact]
    public async Task AWindowsPrinterSetsLanguageAndDpiFromItsNameAndGetsTheJob()
    {
        const string tsc = "TSC TTP-244 Pro 300 dpi";
        // Setting SimulatedWindowsPrinters makes these names the Windows printers, and
        // SimulatedJobs records what each one receives. The finally block clears the list for
        // later tests.
        PrinterTargets.SimulatedWindowsPrinters = [tsc];
        try
        {
            var doc = Numbered();
            doc.Print.Connection = PrinterConnection.Windows;
            var vm = new PrintViewModel(doc, "Numeradas");
            // The queue name alone sets TSPL and 300 dpi when the printer is selected.
            Assert.Equal((tsc, PrinterLanguage.Tspl, 300), (vm.SelectedPrinter.Name, (PrinterLanguage)vm.Language.Value, vm.Dpi));

            await vm.PrintCommand.ExecuteAsync(null);

            var job = Encoding.Latin1.GetString(PrinterTargets.SimulatedJobs[tsc].Last().Stream.ToArray());
            // The TSPL job opens with the 50 by 30 mm label size, and printing stores the queue
            // name in the document.
            Assert.StartsWith("SIZE 50 mm,30 mm", job);
            Assert.Equal(tsc, doc.Print.PrinterName);
        }
        finally
        {
            PrinterTargets.SimulatedWindowsPrinters = null;
        }
    }
}
