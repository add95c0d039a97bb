using Etiquetas.Core.Data;
using Etiquetas.Core.Model;
using Etiquetas.Core.Rendering;

namespace Etiquetas.Core.Printing;

/// <summary>
/// What to do with a template's data source.
/// </summary>
public sealed class PrintRequest
{
    public required PrintSettings Settings { get; init; }

    /// <summary>Null prints <see cref="LabelCount"/> labels without a source.</summary>
    public TabularData? Data { get; init; }

    /// <summary>First source row, and the last one (null = to the end).</summary>
    public int FirstRow { get; init; }
    public int? LastRow { get; init; }

    public int Copies { get; init; } = 1;

    /// <summary>How many labels to print when there is no <see cref="Data"/> source.</summary>
    public int LabelCount { get; init; } = 1;

    /// <summary>
    /// With 10 rows, FirstRow 2 and no LastRow: min(9, 9) − 2 + 1 = 8. A LastRow past the end is
    /// cut to the last row, FirstRow past LastRow gives 0, and without Data it is at least 1.
    /// </summary>
    public int TotalLabels => Data is null
        ? Math.Max(1, LabelCount)
        : Math.Max(0, (Math.Min(LastRow ?? Data.Rows.Count - 1, Data.Rows.Count - 1))
                        - FirstRow + 1);
}

/// <summary>
/// Renders a template into a printer family's language: the job's header,
/// one block per label of the source, and the family's footer.
/// </summary>
public static class PrintJob
{
    /// <summary>Every variable's value for one source record: the row's own
    /// column when the variable is bound to one (falling back to its sample),
    /// the variable's own value for that index otherwise.</summary>
    public static IReadOnlyDictionary<string, string> ValuesFor(
        LabelDocument doc, long index, IReadOnlyDictionary<string, string>? row)
    {
        // Variable names match regardless of case.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (LabelVariable v in doc.Variables)
        {
            // Variables with a blank name get no value.
            if (string.IsNullOrWhiteSpace(v.Name)) continue;
            if (v.Kind == VariableKind.DataColumn && row is not null)
            {
                // A blank ColumnName means the column carries the variable's own name; the column
                // name is trimmed before lookup.
                string column = string.IsNullOrWhiteSpace(v.ColumnName) ? v.Name : v.ColumnName;
                // A column missing from the row falls back to the sample value.
                values[v.Name] = row.TryGetValue(column.Trim(), out string? cell)
                    ? cell : v.SampleValue;
            }
            else
            {
                // Non-column variables, and column variables when there is no row, take the value
                // for this index.
                values[v.Name] = v.ValueFor(index);
            }
        }
        // Columns of the source that no variable claimed, so a field can
        // still reference them by name.
        if (row is not null)
            foreach (var (key, value) in row) values.TryAdd(key, value);
        return values;
    }

    /// <summary>True when the same label comes out at every position, so one
    /// label can be sent with the whole run as its copy count.</summary>
    private static bool AllLabelsEqual(LabelDocument doc, PrintRequest req)
        => req.Data is null && doc.Variables.All(v => v.Kind != VariableKind.Counter);

    /// <summary>Every block of the job, in order: header, optional calibration,
    /// one block per label (or a single block for the whole run when every label
    /// is the same), and footer. Labels are rendered one at a time as the caller
    /// asks for them, so no more than one is held in memory.</summary>
    public static IEnumerable<byte[]> Encode(LabelDocument doc, PrintRequest req,
        IProgress<int>? progress = null)
    {
        var encoder = LanguageEncoders.For(req.Settings.Language);
        // The renderer lives as long as the enumeration and is disposed when the caller finishes
        // or abandons the foreach.
        using var renderer = new LabelRenderer();
        yield return encoder.JobHeader(doc, req.Settings);
        if (req.Settings.CalibrateBeforePrint) yield return encoder.Calibrate(doc, req.Settings);
        if (AllLabelsEqual(doc, req))
        {
            var mono = MonoImage.Render(doc, req.Settings, ValuesFor(doc, 0, null), renderer);
            yield return encoder.Label(mono, doc, req.Settings,
                Math.Max(1, req.Copies) * Math.Max(1, req.LabelCount));
            // Progress reports 1 here even when the single block prints several labels.
            progress?.Report(1);
        }
        else
        {
            // When total is 0, only the header, the optional calibration and the footer are sent.
            int total = req.TotalLabels;
            for (int i = 0; i < total; i++)
            {
                var row = req.Data?.RowValues(req.FirstRow + i);
                var mono = MonoImage.Render(doc, req.Settings, ValuesFor(doc, i, row), renderer);
                // Copies is passed as set; each encoder decides what a value below 1 means.
                yield return encoder.Label(mono, doc, req.Settings, req.Copies);
                progress?.Report(i + 1);
            }
        }
        yield return encoder.JobFooter(req.Settings);
    }

    public static void Send(LabelDocument doc, PrintRequest req,
        IPrintTransport transport, IProgress<int>? progress = null,
        CancellationToken cancel = default)
    {
        foreach (var block in Encode(doc, req, progress))
        {
            // Checked before each write, so a cancel stops between blocks; blocks already written
            // stay sent, and the footer is not sent.
            cancel.ThrowIfCancellationRequested();
            transport.Write(block);
        }
    }

    /// <summary>
    /// The barcode contents that would stop the job, checked against what the
    /// data source supplies for every label from FirstRow to LastRow. At most
    /// <paramref name="max"/> problems are reported.
    /// </summary>
    /// <returns>Empty if the job will run.</returns>
    public static List<string> ValidateJob(LabelDocument doc, PrintRequest req, int max = 5)
    {
        var problems = new List<string>();
        // Without barcodes there is nothing to check, so no rows are read.
        if (!doc.Objects.OfType<BarcodeObject>().Any()) return problems;
        int total = req.TotalLabels;
        // Stops reading rows once max problems have been collected.
        for (int n = 0; n < total && problems.Count < max; n++)
        {
            var row = req.Data?.RowValues(req.FirstRow + n);
            foreach (string problem in Validate(doc, ValuesFor(doc, n, row)))
            {
                // Labels are numbered from 1 relative to FirstRow, not by source row.
                problems.Add(total == 1 ? problem : $"Etiqueta {n + 1}: {problem}");
                if (problems.Count >= max) break;
            }
        }
        return problems;
    }

    public static List<string> Validate(LabelDocument doc, IReadOnlyDictionary<string, string> values)
    {
        var problems = new List<string>();
        foreach (var barcode in doc.Objects.OfType<BarcodeObject>())
        {
            string data = FieldResolver.Resolve(barcode.Data, values);
            // A null encoding means the content can't be encoded; the error text says why.
            if (BarcodeEncoder.Encode(barcode.Symbology, data, barcode.ErrorLevel, out string? error) is null)
                problems.Add($"{BarcodeEncoder.DisplayName(barcode.Symbology)} \"{data}\": {error}");
        }
        return problems;
    }
}
