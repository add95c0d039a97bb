/*
 * Shows the supplies dialog on the headless platform, takes the bitmap from its QrImage control,
 * and checks that ZXing decodes it to the WhatsApp link. The pixels go through an unmanaged buffer
 * because CopyPixels writes to a pointer; the managed array then feeds the decoder.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Etiquetas.App;
using Etiquetas.App.Views;
using ZXing;

namespace PrineRen.Tests;

public class SuppliesTests
{
    [AvaloniaFact]
    public void WhatsAppQrOfTheSuppliesDialogDecodesToTheLink()
    {
        var qr = (Bitmap)new SuppliesDialog().FindControl<Image>("QrImage")!.Source!;
        var size = qr.PixelSize;
        var pixels = new byte[size.Width * size.Height * 4];
        nint buffer = Marshal.AllocHGlobal(pixels.Length);
        try
        {
            // The stride is four bytes per pixel with no padding, matching the BGRA32 layout given
            // to the luminance source below.
            qr.CopyPixels(new PixelRect(size), buffer, pixels.Length, size.Width * 4);
            Marshal.Copy(buffer, pixels, 0, pixels.Length);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        var source = new RGBLuminanceSource(pixels, size.Width, size.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
        var result = new BarcodeReaderGeneric { Options = { PossibleFormats = [BarcodeFormat.QR_CODE] } }.Decode(source);
        Assert.Equal(VellavoContact.WhatsAppLink, result?.Text);
    }
}
