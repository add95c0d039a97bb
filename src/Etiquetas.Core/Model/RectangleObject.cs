/*
 * Rectangle shape with a stroke thickness, a fill flag and a corner radius; rotation is
 * unsupported.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Etiquetas.Core.Model;

public partial class RectangleObject : LabelObject {
    public override string KindName => "Rectángulo";
    public override bool SupportsRotation => false;

    [ObservableProperty] private double strokeThickness = 0.5;
    [ObservableProperty] private bool filled;
    [ObservableProperty] private double cornerRadius;
}
