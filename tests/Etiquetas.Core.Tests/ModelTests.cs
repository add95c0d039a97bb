/*
 * Tests for the label model: file round trips, undo snapshots, change notifications, barcode
 * encoding, field substitution, and counter and date variables. EveryKind builds a 60 by 40 mm
 * document with one object of each kind, an embedded PNG and a counter variable. The round-trip
 * and undo tests both start from it.
 */
using Etiquetas.Core.Editing;
using Etiquetas.Core.Model;
using Etiquetas.Core.Rendering;
using Etiquetas.Core.Storage;
using SkiaSharp;

namespace Etiquetas.Core.Tests;

public class ModelTests
{
    internal static LabelDocument EveryKind()
    {
        var doc = new LabelDocument { WidthMm = 60, HeightMm = 40 };
        // A 4×4 black bitmap encoded as PNG. AddImage returns the id that the ImageObject refers
        // to.
        using var bmp = new SKBitmap(4, 4);
        bmp.Erase(SKColors.Black);
        using var png = bmp.Encode(SKEncodedImageFormat.Png, 100);
        string imageId = doc.AddImage(png.ToArray(), "png");
        doc.Objects.Add(new TextObject { Text = "Hola {Lote}", Bold = true, Rotation = Rotation.Deg90, Align = TextAlign.Center });
        doc.Objects.Add(new BarcodeObject { Symbology = Symbology.QrCode, Data = "https://x", ErrorLevel = QrErrorLevel.H });
        doc.Objects.Add(new ImageObject { ImageId = imageId, Dither = true, X = 5 });
        doc.Objects.Add(new RectangleObject { CornerRadius = 2, Filled = true });
        doc.Objects.Add(new EllipseObject { StrokeThickness = 1 });
        doc.Objects.Add(new LineObject { Direction = LineDirection.DiagonalUp, Locked = true });
        doc.Variables.Add(new LabelVariable { Name = "Lote", Kind = VariableKind.Counter, Digits = 4 });
        return doc;
    }

    [Fact]
    public void EtqFileRoundTripsEveryKindAndTheEmbeddedImage()
    {
        var doc = EveryKind();
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + LabelFile.Extension);
        LabelFile.Save(doc, path);
        var loaded = LabelFile.Load(path);
        File.Delete(path);

        // Matching serialized JSON shows that every saved property came back. The next line also
        // checks the concrete object types.
        Assert.Equal(LabelFile.ToJson(doc), LabelFile.ToJson(loaded));
        Assert.Equal(doc.Objects.Select(o => o.GetType()), loaded.Objects.Select(o => o.GetType()));
        // Objects[2] is the ImageObject. Its id must find the same bytes in the loaded document's
        // images.
        Assert.Equal(doc.Images.Single().Value, loaded.Images[((ImageObject)loaded.Objects[2]).ImageId]);
        // Summary, a derived property, must not be written to the file.
        Assert.DoesNotContain("summary", LabelFile.ToJson(doc), StringComparison.OrdinalIgnoreCase);
        // The loaded four-digit counter gives "0007" for index 6, zero-padded to Digits.
        Assert.Equal("0007", loaded.Variables[0].ValueFor(6));
    }

    [Fact]
    public void UndoAndRedoRestoreSnapshots()
    {
        var doc = EveryKind();
        var history = new UndoHistory();
        // Reset sets the baseline. Checkpoint returns true because X changed, and that makes the
        // history dirty.
        history.Reset(doc);
        doc.Objects[0].X = 12;
        Assert.True(history.Checkpoint(doc));
        Assert.True(history.IsDirty);

        // Undo returns a JSON snapshot. FromJson rebuilds it, sharing the current image
        // dictionary.
        var undone = LabelFile.FromJson(history.Undo()!, doc.Images);
        Assert.Equal(0, undone.Objects[0].X);
        // Undoing back to the baseline clears IsDirty.
        Assert.False(history.IsDirty);
        var redone = LabelFile.FromJson(history.Redo()!, doc.Images);
        Assert.Equal(12, redone.Objects[0].X);
        // Only one step was recorded, so redoing it leaves nothing more to redo.
        Assert.False(history.CanRedo);
    }

    [Fact]
    public void SummaryFollowsEveryOtherChange()
    {
        var text = new TextObject();
        var changed = new List<string?>();
        text.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        text.Text = "Precio";
        // Changing Text must also raise PropertyChanged for Summary.
        Assert.Contains(nameof(LabelObject.Summary), changed);
        Assert.Equal("Precio", text.Summary);

        var code = new BarcodeObject { Symbology = Symbology.QrCode };
        code.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        code.Symbology = Symbology.Code128;
        // Changing Symbology must also notify Is2D.
        Assert.Contains(nameof(BarcodeObject.Is2D), changed);
    }

    [Fact]
    public void BarcodesAreValidatedAndEncoded()
    {
        // Thirteen digits with a wrong check digit are rejected, and the message says so.
        Assert.Null(BarcodeEncoder.Encode(Symbology.Ean13, "7790001234567", QrErrorLevel.M, out string? error));
        Assert.Contains("dígito verificador", error);

        // With 12 digits the check digit 8 is appended. With no margin, an EAN-13 is 95 modules
        // wide on one row.
        var ean = BarcodeEncoder.Encode(Symbology.Ean13, "779000123456", QrErrorLevel.M, out error);
        Assert.Null(error);
        Assert.Equal("7790001234568", ean!.HumanText);
        Assert.Equal(1, ean.Rows);
        Assert.Equal(95, ean.Columns);

        var qr = BarcodeEncoder.Encode(Symbology.QrCode, "https://example.org", QrErrorLevel.H, out error);
        Assert.True(qr!.Is2D);
        // A QR code has as many rows as columns.
        Assert.Equal(qr.Rows, qr.Columns);

        Assert.NotNull(BarcodeEncoder.Encode(Symbology.Gs1_128, "(01)07790001234565(10)AB1", QrErrorLevel.M, out _));
        // The same digits without parentheses are refused, and the message asks for them.
        Assert.Null(BarcodeEncoder.Encode(Symbology.Gs1_128, "0107790001234565", QrErrorLevel.M, out error));
        Assert.Contains("paréntesis", error);
        Assert.Null(BarcodeEncoder.Encode(Symbology.Itf, "123", QrErrorLevel.M, out _));
    }

    [Fact]
    public void FieldsResolveCaseInsensitivelyAndKeepUnknownOnes()
    {
        var values = new Dictionary<string, string> { ["Lote"] = "A1" };
        // "{lote}" matches the key "Lote" regardless of case. "{Otro}" has no value and stays in
        // the text with its braces.
        Assert.Equal("A1-{Otro}", FieldResolver.Resolve("{lote}-{Otro}", values));
        // FieldNames gives the names in order of appearance, spelled as written.
        Assert.Equal(["lote", "Otro"], FieldResolver.FieldNames("{lote}-{Otro}"));
    }

    [Fact]
    public void CounterCountingDownPastZeroKeepsTheSignFirst()
    {
        // Start 1 and step -1 give 1, 0 and -1 for indexes 0, 1 and 2. The -1 prints as "-001":
        // the sign comes before the three padded digits.
        var v = new LabelVariable { Kind = VariableKind.Counter, CounterStart = 1, CounterStep = -1, Digits = 3 };
        Assert.Equal("001", v.ValueFor(0));
        Assert.Equal("-001", v.ValueFor(2));
    }

    [Fact]
    public void DateVariableUsesSpanishMonthsAndOffsets()
    {
        // The expected text uses the current date plus one month and Spanish month abbreviations.
        var v = new LabelVariable { Kind = VariableKind.Date, DateFormat = "MMM yyyy", MonthOffset = 1 };
        string[] months = ["ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic"];
        var expected = DateTime.Now.AddMonths(1);
        Assert.Equal($"{months[expected.Month - 1]} {expected.Year}", v.ValueFor(0));
    }
}
