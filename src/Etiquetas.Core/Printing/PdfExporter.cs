using Etiquetas.Core.Model;
using Etiquetas.Core.Rendering;
using SkiaSharp;

namespace Etiquetas.Core.Printing;

/// <summary>
/// Exporta las etiquetas de un pedido de impresión a un PDF vectorial: una página por
/// etiqueta, del tamaño de la etiqueta.
/// </summary>
public static class PdfExporter
{
    /// <summary>Escribe el PDF en <paramref name="stream"/> y devuelve la cantidad de páginas.</summary>
    public static int Export(LabelDocument doc, Stream stream, PrintRequest request, string title)
    {
        int total = request.TotalLabels;
        // Zero happens only with a data source whose selected range is empty, for example a
        // FirstRow past the last row.
        if (total == 0)
            throw new InvalidOperationException("No hay filas de datos para exportar.");

        var metadata = SKDocumentPdfMetadata.Default;
        metadata.Title = title;
        // 72 points per inch: a 100 mm label is about 283.5 points wide.
        float scale = (float)(72 / 25.4);
        float width = (float)doc.WidthMm * scale;
        float height = (float)doc.HeightMm * scale;

        using var renderer = new LabelRenderer();
        using (var pdf = SKDocument.CreatePdf(stream, metadata))
        {
            for (int i = 0; i < total; i++)
            {
                // The source row is offset by FirstRow, but ValuesFor receives the zero-based
                // position i, so counters start at the first exported label.
                var row = request.Data?.RowValues(request.FirstRow + i);
                var canvas = pdf.BeginPage(width, height);
                canvas.Scale(scale);
                renderer.Render(canvas, doc, new RenderOptions { Values = PrintJob.ValuesFor(doc, i, row), ClipToLabel = true });
                pdf.EndPage();
            }
            // Close finishes the PDF inside the using block; the stream is the caller's and stays
            // open.
            pdf.Close();
        }
        return total;
    }
}
