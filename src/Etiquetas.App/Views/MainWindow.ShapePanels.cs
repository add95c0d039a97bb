/*
 * Builds the shape-specific property panels shown for a selected ellipse or line. Each builder
 * stacks a title, a grid of labelled inputs and a trailing FrameEditor into a StackPanel. No
 * binding names a source, so each resolves by property name against whatever DataContext the panel
 * inherits once it is placed in the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Etiquetas.App.Services;
using Etiquetas.App.ViewModels;
using Etiquetas.Core.Model;

namespace Etiquetas.App.Views {
    public partial class MainWindow : Window, IDialogService {
        private static Control BuildEllipsePanel() {
            var panel = new StackPanel();

            var title = new TextBlock();
            title.Classes.Add("section");
            title.Text = "Elipse";
            title.FontSize = 15;
            panel.Children.Add(title);

            // "Auto,*" sizes the label column to its text and gives the input all remaining width.
            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            panel.Children.Add(grid);

            // With no row or column set, the label defaults to row 0, column 0.
            var thicknessLabel = new TextBlock();
            thicknessLabel.Classes.Add("field");
            thicknessLabel.Text = "Grosor del borde (mm)";
            thicknessLabel.Margin = new Thickness(0, 0, 6, 0);
            grid.Children.Add(thicknessLabel);

            var thicknessInput = new NumericUpDown();
            Grid.SetColumn(thicknessInput, 1);
            thicknessInput.Bind(NumericUpDown.ValueProperty, new Binding(nameof(EllipseObject.StrokeThickness)));
            thicknessInput.Increment = 0.1m;
            // A zero minimum lets the ellipse have no border, for example when it is only filled.
            thicknessInput.Minimum = 0m;
            // "0.##" shows at most two decimals, so 2 displays as "2" and 1.25 as "1.25".
            thicknessInput.FormatString = "0.##";
            grid.Children.Add(thicknessInput);

            var fillCheck = new CheckBox();
            fillCheck.Content = "Relleno negro";
            fillCheck.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(EllipseObject.Filled)));
            fillCheck.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(fillCheck);

            // Added after the grid, so it sits below the shape fields and inherits the same data
            // context.
            panel.Children.Add(new FrameEditor());
            return panel;
        }

        private static Control BuildLinePanel() {
            var panel = new StackPanel();

            var title = new TextBlock();
            title.Classes.Add("section");
            title.Text = "Línea";
            title.FontSize = 15;
            panel.Children.Add(title);

            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                RowDefinitions = new RowDefinitions("Auto,4,Auto")
            };
            panel.Children.Add(grid);

            var thicknessLabel = new TextBlock();
            thicknessLabel.Classes.Add("field");
            thicknessLabel.Text = "Grosor (mm)";
            thicknessLabel.Margin = new Thickness(0, 0, 6, 0);
            grid.Children.Add(thicknessLabel);

            var thicknessInput = new NumericUpDown();
            Grid.SetColumn(thicknessInput, 1);
            thicknessInput.Bind(NumericUpDown.ValueProperty, new Binding(nameof(LineObject.StrokeThickness)));
            thicknessInput.Increment = 0.1m;
            // Unlike the ellipse border, a line cannot go below 0.05 mm through this spinner.
            thicknessInput.Minimum = 0.05m;
            thicknessInput.FormatString = "0.##";
            grid.Children.Add(thicknessInput);

            var directionLabel = new TextBlock();
            Grid.SetRow(directionLabel, 2);
            directionLabel.Classes.Add("field");
            directionLabel.Text = "Dirección";
            directionLabel.Margin = new Thickness(0, 0, 6, 0);
            grid.Children.Add(directionLabel);

            var directionCombo = new ComboBox();
            Grid.SetRow(directionCombo, 2);
            Grid.SetColumn(directionCombo, 1);
            directionCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
            directionCombo.ItemsSource = Options.LineDirections;
            // Each option's Value is what gets compared with and written to Direction, while its
            // Label is the text shown.
            directionCombo.SelectedValueBinding = new Binding("Value");
            directionCombo.DisplayMemberBinding = new Binding("Label");
            directionCombo.Bind(SelectingItemsControl.SelectedValueProperty, new Binding(nameof(LineObject.Direction)));
            grid.Children.Add(directionCombo);

            // As in the ellipse panel, the frame editor comes last and edits the same bound
            // object.
            panel.Children.Add(new FrameEditor());
            return panel;
        }
    }
}
