/*
 * Ellipse shape with an outline thickness and a fill flag, declared as not supporting rotation.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Etiquetas.Core.Model;

public partial class EllipseObject : LabelObject {
    public override string KindName => "Elipse";
    public override bool SupportsRotation => false;

    [ObservableProperty] private double strokeThickness = 0.5;
    [ObservableProperty] private bool filled;
}
