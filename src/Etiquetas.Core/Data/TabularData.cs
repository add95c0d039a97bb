using System.Globalization;
using System.Text;
using ExcelDataReader;

namespace Etiquetas.Core.Data;

/// <summary>
/// Planilla de datos para imprimir: la primera fila da los nombres de las columnas y
/// cada fila siguiente es una etiqueta. Se lee de .csv/.txt o de .xlsx/.xls (primera hoja).
/// </summary>
public sealed class TabularData
{
    /// <summary>
    /// A 0/1 flag. Interlocked makes the code-page provider registration happen once, shared by the
    /// Excel and CSV paths.
    /// </summary>
    private static int _codePagesRegistered;

    private TabularData(IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        Columns = columns;
        Rows = rows;
    }

    /// <summary>Nombres de las columnas, en orden.</summary>
    public IReadOnlyList<string> Columns { get; }

    /// <summary>Filas de datos (sin la de títulos), cada una con una celda por columna.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; }

    /// <summary>Los valores de la fila <paramref name="index"/> (desde 0) por nombre de columna,
    /// sin distinguir mayúsculas.</summary>
    public IReadOnlyDictionary<string, string> RowValues(int index)
    {
        // Load gives every row exactly Columns.Count cells. With duplicate names, ignoring case,
        // TryAdd keeps the first column.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var row = Rows[index];
        for (int c = 0; c < Columns.Count; c++) values.TryAdd(Columns[c], row[c]);
        return values;
    }

    /// <summary>Lee una planilla; si no se puede, lanza una excepción con el motivo en castellano.</summary>
    public static TabularData Load(string path)
    {
        // The extension is checked before anything is opened.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is not (".csv" or ".txt" or ".xlsx" or ".xls"))
            throw new NotSupportedException($"Formato no admitido \"{ext}\": use .csv, .txt, .xlsx o .xls.");
        List<string[]> table;
        try
        {
            table = ext is ".csv" or ".txt" ? ReadCsv(ReadShared(path)) : ReadExcel(path);
        }
        catch (Exception ex) when (ex is not InvalidDataException)
        {
            throw new InvalidDataException($"\"{Path.GetFileName(path)}\" no se puede abrir o no es una planilla válida.", ex);
        }
        // Blank rows are dropped everywhere, so the first non-blank row is always the header.
        table.RemoveAll(r => r.All(string.IsNullOrWhiteSpace));
        if (table.Count == 0)
            throw new InvalidDataException("La planilla está vacía: falta la fila con los nombres de las columnas.");

        var header = table[0];
        // Trailing blank headers are dropped and blank headers inside get their 1-based position:
        // "A","","C","" gives A, Columna2, C.
        int count = header.Length;
        while (count > 0 && string.IsNullOrWhiteSpace(header[count - 1])) count--;
        var columns = Enumerable.Range(0, count)
            .Select(c => string.IsNullOrWhiteSpace(header[c]) ? $"Columna{c + 1}" : header[c].Trim())
            .ToArray();
        // Short rows are padded with "" and cells beyond the last column are discarded.
        var rows = table.Skip(1)
            .Select(r => (IReadOnlyList<string>)Enumerable.Range(0, count).Select(c => c < r.Length ? r[c] : "").ToArray())
            .ToArray();
        return new TabularData(columns, rows);
    }

    private static List<string[]> ReadExcel(string path)
    {
        // ExcelDataReader usa la página 1252 por omisión, también con .xlsx.
        if (Interlocked.Exchange(ref _codePagesRegistered, 1) == 0)
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // FileShare.ReadWrite lets the file be read while Excel has it open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        var table = new List<string[]>();
        while (reader.Read())
        {
            var row = new string[reader.FieldCount];
            for (int c = 0; c < row.Length; c++)
            {
                object? value = reader.GetValue(c);
                // Dates use a fixed dd/MM/yyyy. Other values use the invariant culture, so 1.5
                // stays "1.5"; null cells become "".
                row[c] = value is DateTime date
                    ? date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                    : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            }
            table.Add(row);
        }
        return table;
    }

    /// <summary>Lee el archivo aunque otro programa (Excel) lo tenga abierto para escribir.</summary>
    private static byte[] ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>Texto separado por ; , o tabulación (el que más aparece en la primera línea),
    /// con campos entre comillas donde "" es una comilla.</summary>
    private static List<string[]> ReadCsv(byte[] bytes)
    {
        string text;
        try
        {
            // BOM-less strict UTF-8 throws on invalid bytes, which sends non-UTF-8 files to the
            // 1252 fallback.
            text = bytes is [0xFF, 0xFE, ..] ? Encoding.Unicode.GetString(bytes) // "Texto Unicode" de Excel
                : new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            if (Interlocked.Exchange(ref _codePagesRegistered, 1) == 0)
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            text = Encoding.GetEncoding(1252).GetString(bytes); // planillas guardadas como "ANSI"
        }
        // Removes the UTF-8 BOM, which GetString keeps as a character.
        text = text.TrimStart('\uFEFF');

        string first = text.Split('\n')[0];
        // The stable sort breaks ties in list order (; then , then tab). A first line with no
        // separator gives ';'.
        char separator = new[] { ';', ',', '\t' }.OrderByDescending(s => first.Count(ch => ch == s)).First();

        var table = new List<string[]>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                // Inside quotes, separators and newlines are kept as text.
                if (ch != '"') cell.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (ch == '"' && cell.Length == 0) quoted = true;
            else if (ch == separator) { row.Add(cell.ToString()); cell.Clear(); }
            else if (ch == '\n')
            {
                // For CRLF files this strips only the \r before the line break, which sits at the
                // end of the row's last cell.
                row.Add(cell.ToString().TrimEnd('\r'));
                cell.Clear();
                table.Add(row.ToArray());
                row.Clear();
            }
            else cell.Append(ch);
        }
        // Adds a last line with no final newline. A trailing newline adds no empty row.
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString().TrimEnd('\r'));
            table.Add(row.ToArray());
        }
        return table;
    }
}
