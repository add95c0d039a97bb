using CommunityToolkit.Mvvm.ComponentModel;

namespace Etiquetas.Core.Model;

/// <summary>
/// Imagen (logo). Aquí solo se guarda el id del bitmap.
/// </summary>
public partial class ImageObject : LabelObject {
    public override string KindName => "Imagen";

    [ObservableProperty] private string imageId = "";
    /// <summary>
    /// Aspect ratio is kept by default, and dithering starts off.
    /// </summary>
    [ObservableProperty] private bool keepAspectRatio = true;
    [ObservableProperty] private int threshold = 128;
    [ObservableProperty] private bool dither;
}
