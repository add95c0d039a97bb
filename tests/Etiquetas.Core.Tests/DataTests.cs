using System.Text;
using System.Text.RegularExpressions;
using Etiquetas.Core.Data;
using Etiquetas.Core.Model;
using Etiquetas.Core.Printing;
using Xunit;

namespace Etiquetas.Core.Tests;

public class DataTests
{
    private static TabularData Csv(string text)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        File.WriteAllText(path, text, new UTF8Encoding(true));
        try { return TabularData.Load(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void CsvRowsFeedDataColumnVariables()
    {
        var data = Csv("Producto;Precio\n\"Pan; \"\"casero\"\"\";100\nLeche;80\n");
        var doc = new LabelDocument();
        doc.Variables.Add(new LabelVariable { Name = "Nombre", Kind = VariableKind.DataColumn, ColumnName = "Producto" });

        Assert.Equal(2, data.Rows.Count);
        Assert.Equal("Pan; \"casero\"", data.RowValues(0)["PRODUCTO"]);
        Assert.Equal("Leche", PrintJob.ValuesFor(doc, 1, data.RowValues(1))["Nombre"]);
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
        Assert.Equal(3, Regex.Matches(pdf, @"/Type\s*/Page\b").Count);
    }
}
