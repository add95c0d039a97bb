/*
 * Tests for turning a label document into printer output. Each test builds a small LabelDocument
 * in memory and runs it through PrintJob, MonoImage or a language encoder, then checks the bytes
 * or dots that come out. The counter test compares the encoded raster with MonoImage.Render for
 * the same label, so the encoder and the rasterizer must agree. Other tests check that print
 * settings move dots, that barcodes get whole modules of equal size, and that each printer's media
 * answer parses into a label length and a gap.
 */
using System.Text;
using Etiquetas.Core.Model;
using Etiquetas.Core.Printing;
using Etiquetas.Core.Rendering;

namespace Etiquetas.Core.Tests;

public class PrintingTests
{
    [Theory]
    [InlineData(PrinterLanguage.Zpl)]
    [InlineData(PrinterLanguage.Tspl)]
    [InlineData(PrinterLanguage.Dpl)]
    public void CounterJobHasOneDistinctBlockPerLabel(PrinterLanguage language)
    {
        var doc = new LabelDocument { WidthMm = 40, HeightMm = 20 };
        doc.Objects.Add(new TextObject { Text = "N {Contador}" });
        doc.Variables.Add(new LabelVariable { Name = "Contador", Kind = VariableKind.Counter });
        var settings = new PrintSettings { Language = language };

        // Encode yields a sequence of byte blocks, and ToList forces all of it, so any encoding
        // error surfaces here.
        var blocks = PrintJob.Encode(doc, new PrintRequest { Settings = settings, LabelCount = 3 }).ToList();

        // The slice drops the first and last block and leaves one block per label. With LabelCount
        // 3 there must be three, and the counter makes each block's hex string different.
        var labels = blocks[1..^1];
        Assert.Equal(3, labels.Count);
        Assert.Equal(3, labels.Select(Convert.ToHexString).Distinct().Count());
        if (language != PrinterLanguage.Zpl) return;
        string zpl = Encoding.ASCII.GetString(labels[0]);
        // Takes the fourth comma-separated field after "^GFA," up to "^FS". This is the hex
        // raster, compared below with a direct render of label index 0 with no data row.
        string hex = zpl.Split("^GFA,")[1].Split("^FS")[0].Split(',')[3];
        using var renderer = new LabelRenderer();
        var mono = MonoImage.Render(doc, settings, PrintJob.ValuesFor(doc, 0, null), renderer);
        Assert.Equal(mono.Data, Convert.FromHexString(hex));
    }

    [Fact]
    public void UpsideDownAndOffsetMoveTheDots()
    {
        var doc = new LabelDocument { WidthMm = 20, HeightMm = 10 };
        doc.Objects.Add(new RectangleObject { Width = 5, Height = 5, Filled = true });
        using var renderer = new LabelRenderer();
        var values = new Dictionary<string, string>();
        MonoImage Render(PrintSettings s) => MonoImage.Render(doc, s, values, renderer);

        var plain = Render(new PrintSettings());
        var flipped = Render(new PrintSettings { UpsideDown = true });
        var shifted = Render(new PrintSettings { OffsetX = 2 });

        Assert.True(plain.IsBlack(0, 0));
        Assert.False(plain.IsBlack(plain.Width - 1, plain.Height - 1));
        Assert.False(flipped.IsBlack(0, 0));
        Assert.True(flipped.IsBlack(flipped.Width - 1, flipped.Height - 1));
        int FirstBlack(MonoImage m) => Enumerable.Range(0, m.Width).First(x => m.IsBlack(x, 0));
        // OffsetX is in millimetres: 2 mm at 203 dpi is 15.98 dots, rounded to 16, so the shifted
        // image's first black column sits 16 dots right of the plain one.
        Assert.Equal((int)Math.Round(Units.MmToDots(2, 203)), FirstBlack(shifted) - FirstBlack(plain));
    }

    [Fact]
    public void PrintedBarcodesUseWholeEqualModules()
    {
        var doc = new LabelDocument { WidthMm = 100, HeightMm = 30 };
        var code = new BarcodeObject { Symbology = Symbology.Code128, Data = "ABC12345", ShowText = false, X = 2, Y = 2, Width = 30.37, Height = 10 };
        var qr = new BarcodeObject { Symbology = Symbology.QrCode, Data = "hola", X = 50, Y = 2, Width = 10.51, Height = 10.51 };
        doc.Objects.Add(code);
        doc.Objects.Add(qr);
        using var renderer = new LabelRenderer();
        var mono = MonoImage.Render(doc, new PrintSettings { Dpi = 203 }, new Dictionary<string, string>(), renderer);
        string Row(int y, int from, int to) => string.Concat(Enumerable.Range(from, to - from).Select(x => mono.IsBlack(x, y) ? '1' : '0'));

        // 5 mm at 203 dpi is 39.96 dots, truncated to row 39, which crosses the Code128 bars. The
        // left half of the image holds only that barcode and the right half only the QR.
        int y = (int)Units.MmToDots(5, 203), mid = mono.Width / 2;
        string bars = Row(y, 0, mid).Trim('0');
        var matrix = BarcodeEncoder.Encode(Symbology.Code128, "ABC12345", QrErrorLevel.M, out _)!;
        // Trimming the white margins leaves just the bars, and dividing by the module count gives
        // dots per module. The rebuilt string matches only if every module is that same whole
        // number of dots.
        int dots = bars.Length / matrix.Columns;
        Assert.Equal(string.Concat(Enumerable.Range(0, matrix.Columns).Select(x => new string(matrix.Modules[0, x] ? '1' : '0', dots))), bars);

        int top = Enumerable.Range(0, mono.Height).First(r => Row(r, mid, mono.Width).Contains('1'));
        Assert.Equal(21 * 4, Row(top, mid, mono.Width).Trim('0').Length); // 10,51 mm = 84 puntos: 4 por módulo
    }

    [Fact]
    public void DplResetsTheContinuousLengthForSensorsAndRefusesRowsItCannotCarry()
    {
        var doc = new LabelDocument { WidthMm = 100, HeightMm = 5 };
        var settings = new PrintSettings { Language = PrinterLanguage.Dpl, MediaType = MediaType.Gap, Dpi = 600 };
        Assert.Contains("\u0002c0000\r\u0002e\r", Encoding.ASCII.GetString(new DplEncoder().JobHeader(doc, settings)));

        var error = Assert.Throws<NotSupportedException>(() => PrintJob.Encode(doc, new PrintRequest { Settings = settings }).ToList());
        // The Replace lets the check pass whether the message uses a dot or a comma as the decimal
        // separator.
        Assert.Contains("86,4 mm", error.Message.Replace('.', ','));
    }

    [Theory]
    [InlineData(PrinterLanguage.Zpl, "\x02030,0,0,0406,000,0,0,0,000,0,0,0\x03\r\n\x02000,0,0,0,0,2,4,0,00000000,1,000\x03\r\n\x021234,0\x03\r\n", 50.8, null)]
    [InlineData(PrinterLanguage.Tspl, "PAPER=50.00 mm\r\nGAP=3.00 mm\r\n", 50.0, 3.0)]
    [InlineData(PrinterLanguage.Dpl, "SENSOR TYPE\r\n GAP\r\nLABEL LENGTH\r\n 50.0 mm\r\n", 50.0, null)]
    public void ParsesEachLanguagesMediaAnswer(PrinterLanguage language, string answer, double labelMm, double? gapMm)
    {
        // Every language's answer is parsed at 203 dpi. The expected values show that only the
        // TSPL answer yields a gap, while the others leave GapMm null.
        var media = PrinterQuery.Parse(language, answer, 203);
        Assert.NotNull(media);
        Assert.Equal(labelMm, media.LabelMm);
        Assert.Equal(gapMm, media.GapMm);
    }
}
