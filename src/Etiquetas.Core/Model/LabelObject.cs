using System.ComponentModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Etiquetas.Core.Model;

/// <summary>
/// Base de todo lo que se dibuja en la etiqueta. Posición y tamaño en milímetros.
/// En JSON lleva el tipo concreto en "$type" para poder leerlo de vuelta.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(TextObject), "texto")]
[JsonDerivedType(typeof(BarcodeObject), "codigo")]
[JsonDerivedType(typeof(ImageObject), "imagen")]
[JsonDerivedType(typeof(RectangleObject), "rectangulo")]
[JsonDerivedType(typeof(EllipseObject), "elipse")]
[JsonDerivedType(typeof(LineObject), "linea")]
public abstract partial class LabelObject : ObservableObject
{
    /// <summary>
    /// Each new object gets a unique 32-hex-digit id ("N" format, no dashes).
    /// </summary>
    [ObservableProperty] private string id = Guid.NewGuid().ToString("N");
    [ObservableProperty] private string name = "";
    [ObservableProperty] private double x;
    [ObservableProperty] private double y;
    [ObservableProperty] private double width = 20;
    [ObservableProperty] private double height = 10;
    [ObservableProperty] private Rotation rotation;
    [ObservableProperty] private bool locked;

    public virtual string KindName => "Objeto";

    /// <summary>Descripción corta para listas; se recalcula con cada cambio.</summary>
    public virtual string Summary => string.IsNullOrWhiteSpace(Name) ? KindName : Name;

    /// <summary>
    /// Default for all objects; subclasses override it to refuse rotation.
    /// </summary>
    public virtual bool SupportsRotation => true;

    /// <summary>
    /// Derived classes build Summary from any of their properties, so every change also raises
    /// Summary. The name check stops this from recursing forever.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName != nameof(Summary))
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Summary)));
    }
}
