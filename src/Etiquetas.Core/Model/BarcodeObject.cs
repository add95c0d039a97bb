using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Etiquetas.Core.Rendering;

namespace Etiquetas.Core.Model;

/// <summary>
/// Objeto que codifica un valor en un código de barras renderizado localmente.
/// </summary>
public partial class BarcodeObject : LabelObject
{
    public override string KindName => "Código de barras";
    public override string Summary => $"{BarcodeEncoder.DisplayName(Symbology)}: {Data}";

    /// <summary>Indica si la simbología seleccionada es 2D.</summary>
    [JsonIgnore]
    public bool Is2D => Symbology is Symbology.QrCode or Symbology.DataMatrix or Symbology.Pdf417;

    /// <summary>
    /// Is2D is derived from Symbology, so changing it must also notify Is2D.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Is2D))] private Symbology symbology;
    [ObservableProperty] private string data = "123456789012";
    [ObservableProperty] private bool showText = true;
    [ObservableProperty] private string textFontFamily = "Arial";
    [ObservableProperty] private double textFontSize = 8;
    [ObservableProperty] private QrErrorLevel errorLevel = QrErrorLevel.M;
    /// <summary>
    /// Is2D must list every 2D value of Symbology; adding one means updating it.
    /// </summary>
    [ObservableProperty] private int quietZoneModules;
}
