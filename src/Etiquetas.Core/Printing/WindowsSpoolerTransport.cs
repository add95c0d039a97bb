/*
 * Sends raw bytes to a Windows printer queue through the winspool API, with static helpers to edit
 * a driver's DEVMODE, send a status query and read its answer, list installed printers and find
 * the default one. The constructor opens the printer, with a supplied DEVMODE when given, and
 * starts a RAW document and a page; Write streams bytes into that page, and Dispose ends page and
 * document and closes the handle. An instance owns the printer handle and its unmanaged DEVMODE
 * copy until Dispose releases them.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Etiquetas.Core.Printing;

/// <summary>
/// Raw bytes through the Windows print spooler, straight to the printer driver.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSpoolerTransport : IPrintTransport
{
    /// <summary>
    /// Sequential layout with Unicode strings matches the level-1 document info that
    /// StartDocPrinterW reads; a null pOutputFile is marshalled as a null pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOC_INFO_1
    {
        public string pDocName;
        public string? pOutputFile;   // null pointer
        public string pDataType;
    }

    private struct PRINTER_DEFAULTS
    {
        public nint pDatatype;            // LPTSTR datatype, left null
        public nint pDevMode;             // LPDEVMODE
        public int DesiredAccess;
    }

    /// <summary>
    /// A second import of OpenPrinterW that takes the defaults by reference so a DEVMODE can be
    /// passed; the other import passes a null pointer there.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterWithDefaults(
        string name, out nint handle, ref PRINTER_DEFAULTS defaults);

    // pDevModeOutput null with mode 0 returns the size of the driver's DEVMODE;
    // DM_IN_PROMPT shows the driver's own modal settings dialog.
    [DllImport("winspool.drv", EntryPoint = "DocumentPropertiesW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DocumentProperties(
        nint hwnd, nint printer, string deviceName, nint devModeOutput, nint devModeInput, int mode);

    /// <summary>
    /// The DM_ values are bit flags combined into the mode argument of DocumentProperties; IDOK is
    /// the result that means the dialog was confirmed.
    /// </summary>
    private const int DM_OUT_BUFFER = 2;
    private const int DM_IN_PROMPT = 4;
    private const int DM_IN_BUFFER = 8;   // pDevModeInput is a valid in-buffer
    private const int IDOK = 1;
    private const int PRINTER_ACCESS_USE = 8;

    /// <summary>
    /// Only the name is read; EnumPrinters lays entries out back to back, so the managed size of
    /// this struct serves as the stride between them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_4   // level-4 entry: names and attributes only
    {
        public string pPrinterName;
        public string? pServerName;
        public int Attributes;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out nint handle, nint defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(nint handle, int level, ref DOC_INFO_1 info);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(nint handle, nint data, int count, out int written);

    [DllImport("winspool.drv", EntryPoint = "ReadPrinter", SetLastError = true)]
    private static extern bool ReadPrinter(nint handle, nint buffer, int count, out int read);

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string? name, int level, nint buffer,
                                            int size, out int needed, out int returned);

    [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinter(StringBuilder? buffer, ref int size);

    /// <summary>
    /// Both pointers are zero whenever nothing is held, which lets Dispose run more than once
    /// without closing or freeing twice.
    /// </summary>
    private nint _printer;
    private bool _docStarted, _pageStarted;
    private nint _devMode;

    /// <param name="printerName">a local queue, or a UNC path</param>
    /// <param name="devMode">a driver's own DEVMODE from <see cref="EditDriverSettings"/>,
    /// or null to keep whatever the printer's stored defaults are.</param>
    /// <param name="documentName">the spool queue's document name</param>
    public WindowsSpoolerTransport(string printerName, string documentName,
                                   byte[]? devMode = null)
    {
        // A null or empty devMode skips this first open entirely.
        if (devMode is { Length: > 0 })
        {
            _devMode = Marshal.AllocHGlobal(devMode.Length);
            Marshal.Copy(devMode, 0, _devMode, devMode.Length);
            var defaults = new PRINTER_DEFAULTS { pDatatype = nint.Zero, pDevMode = _devMode, DesiredAccess = PRINTER_ACCESS_USE };
            // Failing to open with the supplied DEVMODE is not fatal: the handle is reset to zero
            // so the plain open below is tried, and _devMode stays allocated until Dispose.
            if (!OpenPrinterWithDefaults(printerName, out _printer, ref defaults))
                _printer = nint.Zero;
        }
        if (_printer == nint.Zero && !OpenPrinter(printerName, out _printer, nint.Zero))
        {
            string why = LastError();
            // FreeHGlobal on a zero pointer does nothing, so this line also covers the case with
            // no DEVMODE.
            Marshal.FreeHGlobal(_devMode);
            throw new IOException($"No se pudo abrir la impresora \"{printerName}\". {why}");
        }
        var info = new DOC_INFO_1 { pDocName = documentName, pOutputFile = null, pDataType = "RAW" };
        // StartDocPrinter returns a job id with zero meaning failure; Dispose then closes the
        // handle and frees the DEVMODE before the exception leaves the constructor.
        if (StartDocPrinter(_printer, 1, ref info) == 0)
        {
            string why = LastError();
            Dispose();
            throw new IOException($"La impresora no aceptó el trabajo. {why}");
        }
        _docStarted = true;
        // A failed StartPagePrinter does not stop the job; the flag only records whether
        // EndPagePrinter must be called later.
        _pageStarted = StartPagePrinter(_printer);
    }

    public unsafe void Write(byte[] data)
    {
        // Returning early matters because taking &chunk[0] of an empty span would throw.
        if (data.Length == 0) return;
        int done = 0;
        // WritePrinter may accept fewer bytes than offered, so the rest is resent from done
        // onward: 10000 bytes with 4096 accepted means the next call offers 5904; a call that
        // writes nothing throws instead of looping forever.
        while (done < data.Length)
        {
            var chunk = data.AsSpan(done);
            fixed (byte* p = &chunk[0])
            {
                if (!WritePrinter(_printer, (nint)p, chunk.Length, out int written) || written <= 0)
                    throw new IOException($"Falló el envío a la impresora. {LastError()}");
                done += written;
            }
        }
    }

    public void Dispose()
    {
        if (_printer != nint.Zero)
        {
            // The page is ended before the document, the reverse of their start, and the handle is
            // closed last.
            if (_pageStarted) EndPagePrinter(_printer);
            if (_docStarted) EndDocPrinter(_printer);
            ClosePrinter(_printer);
            _printer = nint.Zero;
        }
        if (_devMode != nint.Zero)
        {
            Marshal.FreeHGlobal(_devMode);
            _devMode = nint.Zero;
        }
    }

    /// <summary>
    /// The driver's own modal settings dialog, returning the DEVMODE the driver
    /// wrote back, or null if the dialog was cancelled.
    /// <paramref name="ownerWindow"/> parents the dialog.
    /// </summary>
    public static byte[]? EditDriverSettings(nint ownerWindow, string printerName, byte[]? current)
    {
        if (!OpenPrinter(printerName, out nint handle, nint.Zero))
            throw new IOException($"No se pudo abrir la impresora \"{printerName}\". {LastError()}");
        nint input = nint.Zero, output = nint.Zero;
        try
        {
            // Size first, then a buffer of exactly that size, preloaded with the
            // current settings when they fit.
            int size = DocumentProperties(nint.Zero, handle, printerName, nint.Zero, nint.Zero, 0);
            // The first call, with null buffers and mode 0, only returns the size of the driver's
            // DEVMODE; zero or negative means the driver offers none.
            if (size <= 0) throw new IOException($"El driver no permite cambiar sus preferencias. {LastError()}");
            output = Marshal.AllocHGlobal(size);
            int mode = DM_OUT_BUFFER | DM_IN_PROMPT;
            // Saved settings are fed in only when their length equals the driver's size; any other
            // length is ignored and the dialog starts without them.
            if (current is { Length: > 0 } && current.Length == size)
            {
                input = Marshal.AllocHGlobal(size);
                Marshal.Copy(current, 0, input, size);
                mode |= DM_IN_BUFFER;
            }
            // Any result other than IDOK, including cancel, gives null.
            if (DocumentProperties(ownerWindow, handle, printerName, output, input, mode) != IDOK)
                return null;
            var result = new byte[size];
            Marshal.Copy(output, result, 0, size);
            return result;
        }
        finally
        {
            // Both buffers and the handle are released on every path, including a thrown exception
            // or a cancelled dialog.
            if (output != nint.Zero) Marshal.FreeHGlobal(output);
            if (input != nint.Zero) Marshal.FreeHGlobal(input);
            ClosePrinter(handle);
        }
    }

    private static string LastError()
        => new Win32Exception(Marshal.GetLastWin32Error()).Message;

    /// <summary>
    /// Status request through the spooler: the command goes out as its own RAW
    /// document, then <c>ReadPrinter</c> is polled until the answer is complete
    /// or the timeout passes.
    /// </summary>
    public static unsafe string Query(string printerName, byte[] command,
                                      TimeSpan timeout, Func<string, bool> complete)
    {
        if (!OpenPrinter(printerName, out nint handle, nint.Zero))
            throw new IOException($"No se pudo abrir la impresora \"{printerName}\". {LastError()}");
        var answer = new StringBuilder();
        try
        {
            var info = new DOC_INFO_1 { pDocName = "Consulta", pOutputFile = null, pDataType = "RAW" };
            // A query document that cannot be started yields an empty answer rather than an
            // exception.
            if (StartDocPrinter(handle, 1, ref info) == 0) return "";
            StartPagePrinter(handle);
            fixed (byte* p = command)
                WritePrinter(handle, (nint)p, command.Length, out _);
            EndPagePrinter(handle);
            // The command document is closed before any reading starts; ReadPrinter is then polled
            // on the same handle.
            EndDocPrinter(handle);

            byte[] buffer = new byte[4096];
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline && !complete(answer.ToString()))
            {
                bool got = false;
                fixed (byte* p = buffer)
                    if (ReadPrinter(handle, (nint)p, buffer.Length, out int read) && read > 0)
                    {
                        answer.Append(Encoding.ASCII.GetString(buffer, 0, read));
                        got = true;
                    }
                // When nothing arrived the loop pauses 200 ms before asking again, so a silent
                // printer costs roughly the timeout plus one pause.
                if (!got) Thread.Sleep(200);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
        return answer.ToString();
    }

    /// <summary>Names of the local and connected printers.</summary>
    public static IReadOnlyList<string> InstalledPrinters()
    {
        int flags = 6;   // PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS
        // A first call with no buffer only reports the byte count needed; zero means no printers,
        // and the second call fills a buffer of that size.
        EnumPrinters(flags, null, 4, nint.Zero, 0, out int needed, out _);
        if (needed <= 0) return Array.Empty<string>();
        nint buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrinters(flags, null, 4, buffer, needed, out _, out int count))
                return Array.Empty<string>();
            var names = new List<string>(count);
            int entrySize = Marshal.SizeOf<PRINTER_INFO_4>();
            for (int i = 0; i < count; i++)
            {
                // Each entry starts i * entrySize bytes into the buffer; null or empty names are
                // skipped.
                var entry = Marshal.PtrToStructure<PRINTER_INFO_4>(buffer + i * entrySize);
                if (!string.IsNullOrEmpty(entry.pPrinterName)) names.Add(entry.pPrinterName);
            }
            return names;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>The user's default printer, or null if there is none.</summary>
    public static string? DefaultPrinter()
    {
        int size = 0;
        // With no buffer, GetDefaultPrinter stores the needed length in characters into size; zero
        // means no default printer is set.
        GetDefaultPrinter(null, ref size);
        if (size <= 0) return null;
        var name = new StringBuilder(size);
        if (!GetDefaultPrinter(name, ref size)) return null;
        return name.ToString();
    }
}
