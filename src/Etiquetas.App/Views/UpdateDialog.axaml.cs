/*
 * Dialog that tells the user about a newer published version and can download it. ForManualCheck
 * queries the update service once the window opens and records the check time, while the other
 * constructor shows a version that is already known. ShowAvailable stores that version in
 * _published, which the install and skip handlers read later. A download closes the window with
 * the installer path as its result. Skip, Later and a user cancel close it with null. During a
 * download the Later button cancels it through the shared _cancel source.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Etiquetas.App.Services;
using Etiquetas.Core.Updates;

namespace Etiquetas.App.Views;

public partial class UpdateDialog : Window
{
    /// <summary>
    /// Set only by ShowAvailable; while it is null, installing does nothing and skipping just
    /// closes the window.
    /// </summary>
    private PublishedVersion? _published;
    /// <summary>
    /// A new source is created for each install attempt, and OnLater cancels it.
    /// </summary>
    private CancellationTokenSource? _cancel;

    public UpdateDialog() => InitializeComponent();

    /// <summary>Diálogo que muestra directamente una versión ya encontrada.</summary>
    public UpdateDialog(PublishedVersion published) : this() =>
        Opened += (_, _) => ShowAvailable(published);

    /// <summary>Diálogo de la búsqueda manual: arranca consultando el servidor.</summary>
    public static UpdateDialog ForManualCheck()
    {
        var dialog = new UpdateDialog();
        // The query starts on Opened, so the window is already visible while the server is
        // consulted.
        dialog.Opened += async (_, _) => await dialog.CheckAsync();
        return dialog;
    }

    private async System.Threading.Tasks.Task CheckAsync()
    {
        SubtitleText.Text = "Versión instalada: " + UpdateService.CurrentVersionText;
        BodyText.Text = "Consultando anfrixetiqueta.com…";
        try
        {
            var published = await UpdateService.CheckAsync();
            // The check time is saved even when nothing newer exists; an exception skips this
            // step.
            var settings = AppSettings.Load();
            settings.LastUpdateCheckUtc = DateTime.UtcNow;
            settings.Save();
            if (published is null)
            {
                TitleText.Text = "Tenés la última versión";
                // FindResource returns object, so the geometry needs a cast.
                HeaderIcon.Data = (Avalonia.Media.Geometry?)this.FindResource("IconCheck");
                BodyText.Text = "PrineRen " + UpdateService.CurrentVersionText + " es la versión más reciente.";
                return;
            }
            ShowAvailable(published);
        }
        catch (Exception ex)
        {
            TitleText.Text = "No se pudo buscar";
            BodyText.Text = "No se pudo consultar anfrixetiqueta.com. Revisá la conexión a internet e intentá de nuevo.\n\n" + ex.Message;
            WebButton.IsVisible = true;
        }
    }

    private void ShowAvailable(PublishedVersion published)
    {
        _published = published;
        TitleText.Text = "Hay una versión nueva";
        SubtitleText.Text = "Versión " + published.Version.ToString(3) + " · tenés la " + UpdateService.CurrentVersionText;
        BodyText.Text = UpdateService.CanInstall
            ? "Se descarga desde anfrixetiqueta.com y se instala encima de la actual. Tus etiquetas no se tocan."
            : "Descargala desde anfrixetiqueta.com, sección Soporte.";
        // When the service cannot install, the only action offered is the web link.
        InstallButton.IsVisible = UpdateService.CanInstall;
        WebButton.IsVisible = true;
        SkipButton.IsVisible = true;
        LaterButton.Content = "Ahora no";
    }

    private async void OnInstall(object? sender, RoutedEventArgs e)
    {
        var published = _published;
        if (published is null) return;
        // Later stays enabled so that it can act as the cancel button during the download.
        WebButton.IsEnabled = SkipButton.IsEnabled = InstallButton.IsEnabled = false;
        ProgressPanel.IsVisible = true;
        ProgressText.Text = "Descargando…";
        LaterButton.Content = "Cancelar";
        // The local copy lets the filter below test this attempt's source even if a retry replaces
        // the field.
        var cancel = _cancel = new CancellationTokenSource();
        try
        {
            // Progress<T> reports back on the context that created it, so the controls are updated
            // there; p is a fraction, and 0.42 is shown as 42%.
            var progress = new Progress<double>(p =>
            {
                Progress.Value = p;
                ProgressText.Text = $"Descargando… {p:P0}";
            });
            string path = await UpdateService.DownloadAsync(published, progress, _cancel.Token);
            ProgressText.Text = "Listo. Se va a cerrar el programa para instalar la versión nueva.";
            Close(path);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) // no el plazo de la descarga
        {
            // A cancel that the user requested closes the window like Later does.
            Close(null);
        }
        catch (Exception ex)
        {
            ProgressPanel.IsVisible = false;
            BodyText.Text = "No se pudo descargar: " + ex.Message;
            // Re-enabling Install lets the user retry, which creates a fresh token source.
            WebButton.IsEnabled = SkipButton.IsEnabled = InstallButton.IsEnabled = true;
            InstallText.Text = "Reintentar";
            LaterButton.Content = "Cerrar";
        }
    }

    private void OnSkip(object? sender, RoutedEventArgs e)
    {
        if (_published is not null)
        {
            var settings = AppSettings.Load();
            // The version is stored in the same three-part form that the subtitle shows.
            settings.SkippedVersion = _published.Version.ToString(3);
            settings.Save();
        }
        Close(null);
    }

    private async void OnWeb(object? sender, RoutedEventArgs e) =>
        await SuppliesDialog.OpenAsync(this, "https://www.anfrixetiqueta.com/#soporte");

    private void OnLater(object? sender, RoutedEventArgs e)
    {
        var cancel = _cancel;
        // After a failed download the progress panel is hidden, so Later closes the window instead
        // of cancelling a finished source.
        if (cancel is not null && !cancel.IsCancellationRequested && ProgressPanel.IsVisible)
        {
            cancel.Cancel();
            // The dialog is then closed by OnInstall's cancellation handler.
            return;
        }
        Close(null);
    }
}
