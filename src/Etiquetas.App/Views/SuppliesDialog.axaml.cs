/*
 * Shows a dialog with a QR code for a WhatsApp link, plus buttons that open contact links through
 * the window's launcher or copy a phone number to the clipboard. The constructor builds the QR
 * image once. It runs after InitializeComponent, which creates the QrImage control it assigns to.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Etiquetas.Core.Rendering;
using SkiaSharp;

namespace Etiquetas.App.Views;

public partial class SuppliesDialog : Window
{
    public SuppliesDialog()
    {
        InitializeComponent();
        QrImage.Source = CreateQr();
    }

    private static Bitmap? CreateQr()
    {
        // Any exception while reading the asset leaves this null, and the null is passed to the QR
        // builder.
        byte[]? logoBytes = null;
        try
        {
            using var s = AssetLoader.Open(new Uri("avares://PrineRen/Assets/Brand/vellavo-marca.png"));
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            logoBytes = ms.ToArray();
        }
        catch (Exception)
        {
            // Sin logo: el QR sale igual, sólo sin la insignia al centro.
        }

        // The type is written out in full because, inside this class, the bare name QrImage refers
        // to the dialog's image control.
        using var qrBitmap = Etiquetas.Core.Rendering.QrImage.Create(VellavoContact.WhatsAppLink, 8, new SKColor(5, 12, 69), logoBytes);
        // The Skia bitmap is encoded as PNG so the Avalonia Bitmap can be built from a stream.
        using var data = qrBitmap.Encode(SKEncodedImageFormat.Png, 100);
        return new Bitmap(data.AsStream());
    }

    /// <summary>
    /// Returns without doing anything when there is no TopLevel. A malformed url makes the Uri
    /// constructor throw.
    /// </summary>
    public static async Task OpenAsync(TopLevel? top, string url)
    {
        if (top is null) return;
        await top.Launcher.LaunchUriAsync(new Uri(url));
    }

    private async void OnOpenWhatsApp(object? sender, RoutedEventArgs e)
    {
        await OpenAsync(this, VellavoContact.WhatsAppLink);
    }

        private async void OnOpenWebsite(object? sender, RoutedEventArgs e)
    {
        await OpenAsync(this, VellavoContact.Website);
    }

    private async void OnOpenInstagram(object? sender, RoutedEventArgs e)
    {
        await OpenAsync(this, VellavoContact.Instagram);
    }

    private async void OnCopyNumber(object? sender, RoutedEventArgs e)
    {
        // With no clipboard, nothing is copied and the label keeps its text.
        if (Clipboard is null) return;
        await Clipboard.SetTextAsync(VellavoContact.PhoneDisplay);
        CopyText.Text = "¡Copiado!";
        // Each click schedules its own one-shot reset two seconds later, so repeated clicks each
        // restore the label once.
        DispatcherTimer.RunOnce(() => CopyText.Text = "Copiar número", TimeSpan.FromSeconds(2));
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
