/*
 * Line shape with a stroke thickness and a direction value; it reports rotation as unsupported.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Etiquetas.Core.Model;

public partial class LineObject : LabelObject {
    public override string KindName => "Línea";
    public override bool SupportsRotation => false;

    [ObservableProperty] private double strokeThickness = 0.5;
    [ObservableProperty] private LineDirection direction;
}
