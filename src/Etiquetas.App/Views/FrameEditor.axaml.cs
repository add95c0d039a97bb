/*
 * Avalonia user control whose constructor builds its content through InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Etiquetas.App.Views;

public partial class FrameEditor : UserControl
{
    public FrameEditor() => InitializeComponent();
}
