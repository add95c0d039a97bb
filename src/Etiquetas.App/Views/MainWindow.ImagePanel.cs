/*
 * Builds the image settings section as a vertical stack of labels, checkboxes and a number box,
 * each bound by property path to whatever data context the panel inherits, since nothing here sets
 * one. The dithering checkbox and the threshold row hang on the same Dither property: the row is
 * visible only while Dither is false. A FrameEditor closes the stack, below the hint text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Etiquetas.Core;

namespace Etiquetas.App.Views
{
    public partial class MainWindow : Avalonia.Controls.Window, Etiquetas.App.Services.IDialogService
    {
        /// <summary>
        /// Static and stateless, so each call returns a new control tree with no link back to the
        /// window; the caller places it in the layout.
        /// </summary>
        private static StackPanel BuildImageSection()
        {
            var panel = new StackPanel();

            var header = new TextBlock { Text = "Imagen", FontSize = 15 };
            header.Classes.Add("section");
            panel.Children.Add(header);

            var fileName = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF666666),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            fileName.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(fileName);

            var keepAspect = new CheckBox
            {
                Content = "Mantener proporción",
                Margin = new Thickness(0, 4, 0, 0)
            };
            keepAspect.Bind(CheckBox.IsCheckedProperty, new Binding("KeepAspectRatio"));
            panel.Children.Add(keepAspect);

            var monoHeader = new TextBlock { Text = "Impresión en blanco y negro" };
            monoHeader.Classes.Add("section");
            panel.Children.Add(monoHeader);

            var dithering = new CheckBox { Content = "Tramado (para fotos y degradados)" };
            dithering.Bind(CheckBox.IsCheckedProperty, new Binding("Dither"));
            panel.Children.Add(dithering);

            var thresholdGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Margin = new Thickness(0, 4, 0, 0)
            };
            // The leading "!" negates the bound value, so the threshold row shows while Dither is
            // false and hides once it becomes true.
            thresholdGrid.Bind(Visual.IsVisibleProperty, new Binding("!Dither"));

            var thresholdLabel = new TextBlock
            {
                Text = "Umbral (0-255)",
                Margin = new Thickness(0, 0, 6, 0)
            };
            thresholdLabel.Classes.Add("field");
            thresholdGrid.Children.Add(thresholdLabel);

            // The box accepts whole numbers from 1 to 254 and steps by 8, so from 128 one step up
            // gives 136 and from 250 it stops at 254.
            var threshold = new NumericUpDown
            {
                Increment = 8m,
                Minimum = 1m,
                Maximum = 254m,
                FormatString = "0"
            };
            Grid.SetColumn(threshold, 1);
            threshold.Bind(NumericUpDown.ValueProperty, new Binding("Threshold"));
            thresholdGrid.Children.Add(threshold);
            panel.Children.Add(thresholdGrid);

            panel.Children.Add(new TextBlock
            {
                Text = "Mirá el resultado real en la vista previa de Imprimir.",
                Foreground = new ImmutableSolidColorBrush(0xFF8A8FA8),
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

            panel.Children.Add(new FrameEditor());

            return panel;
        }
    }
}
