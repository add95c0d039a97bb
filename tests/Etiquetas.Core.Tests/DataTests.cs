/*
 * Tests reading CSV, UTF-16 text and XLSX files through TabularData.Load, and feeding their rows
 * into variable values and PDF export. The Csv helpers write the bytes to a temporary file with a
 * unique name and load it. They delete the file even when loading throws.
 */
using System.Text;
using System.Text.RegularExpressions;
using Etiquetas.Core.Data;
using Etiquetas.Core.Model;
using Etiquetas.Core.Printing;
using Xunit;

namespace Etiquetas.Core.Tests;

public class DataTests
{
    /// <summary>
    /// A UTF-8 byte-order mark is placed in front, so these tests read the text as UTF-8.
    /// </summary>
    private static TabularData Csv(string text) => Csv(new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray());

    private static TabularData Csv(byte[] bytes, string ext = ".csv")
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ext);
        File.WriteAllBytes(path, bytes);
        try { return TabularData.Load(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void CsvRowsFeedDataColumnVariables()
    {
        // Row one is quoted, with a semicolon inside and doubled quotes. Row two has a quote
        // inside an unquoted field, and the assertions expect it to be kept as written.
        var data = Csv("Producto;Precio\n\"Pan; \"\"casero\"\"\";100\nCaño 1/2\";90\nLeche;80\n");
        var doc = new LabelDocument();
        doc.Variables.Add(new LabelVariable { Name = "Nombre", Kind = VariableKind.DataColumn, ColumnName = "Producto" });

        Assert.Equal(3, data.Rows.Count);
        // The upper-case key still finds the column, so row lookups ignore case.
        Assert.Equal("Pan; \"casero\"", data.RowValues(0)["PRODUCTO"]);
        Assert.Equal("Caño 1/2\"", data.RowValues(1)["Producto"]);
        // The DataColumn variable takes its value from the Producto column of the row passed in.
        Assert.Equal("Leche", PrintJob.ValuesFor(doc, 2, data.RowValues(2))["Nombre"]);
    }

    [Fact]
    public void CsvSavedByExcelAsAnsiOrUnicodeTextKeepsItsLetters()
    {
        // No byte-order mark, and bytes above 127; the assertions give the text these bytes are
        // expected to read as.
        byte[] ansi = [.. "Precio;Nota\n"u8, 0x80, .. " 5;Ca"u8, 0xF1, 0x6F, 0x96, .. "A\n"u8];
        Assert.Equal("€ 5", Csv(ansi).RowValues(0)["Precio"]);
        Assert.Equal("Caño–A", Csv(ansi).RowValues(0)["Nota"]);

        // UTF-16 little-endian with its mark, tab-separated, CRLF line ends and a .txt extension.
        var unicode = Csv([.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes("Producto\tPrecio\r\nPan\t100\r\n")], ".txt");
        Assert.Equal(["Producto", "Precio"], unicode.Columns);
        Assert.Equal("100", unicode.RowValues(0)["Precio"]);
    }

    [Fact]
    public void XlsxRowsAreRead()
    {
        var data = TabularData.Load(Path.Combine(AppContext.BaseDirectory, "Data", "planilla.xlsx"));

        Assert.Equal(["Producto", "Codigo"], data.Columns);
        Assert.Equal(3, data.Rows.Count);
        Assert.Equal("7790001", data.RowValues(1)["codigo"]);
    }

    [Fact]
    public void UnreadableFileThrows()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        File.WriteAllText(path, "esto no es una planilla");
        // Any exception type passes; only the failure itself is checked.
        try { Assert.ThrowsAny<Exception>(() => TabularData.Load(path)); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PdfHasOnePagePerRow()
    {
        var data = Csv("Producto\nA\nB\nC\n");
        var doc = new LabelDocument();
        doc.Objects.Add(new TextObject { Text = "{Producto}", Width = 40, Height = 10 });
        using var stream = new MemoryStream();

        int pages = PdfExporter.Export(doc, stream, new PrintRequest { Settings = new PrintSettings(), Data = data }, "Prueba");

        Assert.Equal(3, pages);
        string pdf = Encoding.Latin1.GetString(stream.ToArray());
        // \b keeps /Pages from counting, so there must be exactly one page object per data row.
        Assert.Equal(3, Regex.Matches(pdf, @"/Type\s*/Page\b").Count);
    }
}
