/*
 * Builds, in code, the editing card that the variable list shows for each field, with every
 * control bound to the item's properties. A header holds the name and a remove button whose
 * command comes from the window. Below it, a kind selector picks which of several sections is
 * visible: counter settings, the spreadsheet column, or date format and offsets. The small helpers
 * build the kind-visibility binding, labels and integer-only boxes that those sections reuse.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Etiquetas.App.Services;
using Etiquetas.App.ViewModels;
using Etiquetas.Core.Model;

namespace Etiquetas.App.Views;

/// <summary>Ventana principal: la tarjeta de edición de cada campo.</summary>
public partial class MainWindow : Window, IDialogService
{
    /// <summary>Tarjeta de edición de cada variable: nombre, tipo y los ajustes propios de ese tipo.</summary>
    public static FuncDataTemplate<object> VariableTemplate { get; } = new((_, _) => BuildVariableEditor());

    /// <summary>
    /// Creates a fresh control tree on each call, so every list item gets its own card. Bindings
    /// use relative paths, so each control reads and writes the variable that is the card's
    /// DataContext.
    /// </summary>
    private static Control BuildVariableEditor()
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 6),
            Background = Brushes.White,
        };
        // Takes the brush from the "BorderSoft" resource through an observable, so the border gets
        // it once the card can resolve that resource.
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BorderSoft"));

        var content = new StackPanel { Spacing = 4 };
        card.Child = content;

        // Encabezado: nombre del campo y botón para quitarlo.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var nameBox = new TextBox { Watermark = "Nombre" };
        nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
        header.Children.Add(nameBox);

        var removeButton = new Button { Content = "✕", Margin = new Thickness(4, 0, 0, 0) };
        Grid.SetColumn(removeButton, 1);
        ToolTip.SetTip(removeButton, "Quitar campo");
        // The command is on the window's DataContext, not on the variable, so the binding climbs
        // to the nearest ancestor Window to find it.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveVariableCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        // An empty binding passes the whole variable as the parameter, which tells the command
        // which field to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        header.Children.Add(removeButton);
        content.Children.Add(header);

        var kindBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = Options.VariableKinds,
            SelectedValueBinding = new Binding("Value"),
            DisplayMemberBinding = new Binding("Label"),
        };
        // The selection is matched against Kind through each option's Value, and the option's
        // Label is what is displayed.
        kindBox.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("Kind"));
        content.Children.Add(kindBox);

        var sampleBox = new TextBox { Watermark = "Valor de ejemplo" };
        sampleBox.Bind(TextBox.TextProperty, new Binding("SampleValue"));
        // Whether the sample-value box shows depends on Kind, passed through this converter.
        sampleBox.Bind(Visual.IsVisibleProperty, new Binding("Kind") { Converter = Converters.ShowsSampleValue });
        content.Children.Add(sampleBox);

        // Contador: inicio, paso y relleno con ceros.
        var counterPanel = new WrapPanel();
        // Only one kind-specific section is visible at a time; for example, Kind = Date hides this
        // panel and the column box and shows the date panel.
        counterPanel.Bind(Visual.IsVisibleProperty, KindIs(VariableKind.Counter));
        counterPanel.Children.Add(FieldLabel("Inicio", new Thickness(0, 0, 4, 0)));
        counterPanel.Children.Add(NumberBox("CounterStart", 64, new Thickness(0, 0, 6, 4)));
        counterPanel.Children.Add(FieldLabel("Paso", new Thickness(0, 0, 4, 0)));
        counterPanel.Children.Add(NumberBox("CounterStep", 44, new Thickness(0, 0, 6, 4)));
        counterPanel.Children.Add(FieldLabel("Dígitos", new Thickness(0, 0, 4, 0)));
        // The Digits box is limited to 0–20 and shows whole numbers only, matching the
        // zero-padding example in its tooltip.
        var digitsBox = new NumericUpDown
        {
            Width = 40,
            Minimum = 0,
            Maximum = 20,
            FormatString = "0",
            ShowButtonSpinner = false,
        };
        digitsBox.Bind(NumericUpDown.ValueProperty, new Binding("Digits"));
        ToolTip.SetTip(digitsBox, "Completa con ceros a la izquierda: con 4 dígitos, 7 sale 0007");
        counterPanel.Children.Add(digitsBox);
        content.Children.Add(counterPanel);

        var columnBox = new TextBox { Watermark = "Columna de la planilla (vacío = mismo nombre)" };
        columnBox.Bind(TextBox.TextProperty, new Binding("ColumnName"));
        columnBox.Bind(Visual.IsVisibleProperty, KindIs(VariableKind.DataColumn));
        content.Children.Add(columnBox);

        // Fecha: formato y desplazamiento en días y meses.
        var datePanel = new StackPanel { Spacing = 4 };
        datePanel.Bind(Visual.IsVisibleProperty, KindIs(VariableKind.Date));

        var formatBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = Options.DateFormats,
            SelectedValueBinding = new Binding("Value"),
            DisplayMemberBinding = new Binding("Label"),
            PlaceholderText = "Formato personalizado",
        };
        // This combo box and the text box below share DateFormat. Picking a preset fills the text.
        // A typed format that matches no preset leaves the combo box with no selection, so its
        // placeholder shows.
        formatBox.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("DateFormat"));
        datePanel.Children.Add(formatBox);

        var formatText = new TextBox { Watermark = "Formato, ej. dd/MM/yyyy" };
        formatText.Bind(TextBox.TextProperty, new Binding("DateFormat"));
        ToolTip.SetTip(formatText, "dd = día, MM = mes, yyyy = año, HH:mm = hora");
        datePanel.Children.Add(formatText);

        var offsetPanel = new WrapPanel();
        offsetPanel.Children.Add(FieldLabel("Sumar", new Thickness(0, 0, 4, 0)));
        offsetPanel.Children.Add(NumberBox("DayOffset", 56, new Thickness(0, 0, 4, 4)));
        offsetPanel.Children.Add(FieldLabel("días y", new Thickness(0, 0, 4, 0)));
        offsetPanel.Children.Add(NumberBox("MonthOffset", 48, new Thickness(0, 0, 4, 4)));
        // The last label needs no trailing gap, so it gets a zero margin.
        offsetPanel.Children.Add(FieldLabel("meses", default));
        datePanel.Children.Add(offsetPanel);

        var dateHint = new TextBlock { Text = "Se usa la fecha del momento de imprimir. Para un vencimiento, sumá días o meses." };
        dateHint.Classes.Add("hint");
        datePanel.Children.Add(dateHint);
        content.Children.Add(datePanel);

        return card;
    }

    /// <summary>
    /// ObjectConverters.Equal yields true only when Kind equals the given kind, which makes the
    /// bound section visible.
    /// </summary>
    private static Binding KindIs(VariableKind kind)
        => new("Kind") { Converter = ObjectConverters.Equal, ConverterParameter = kind };

    /// <summary>
    /// The "field" class lets window styles format every inline label the same way.
    /// </summary>
    private static TextBlock FieldLabel(string text, Thickness margin)
    {
        var label = new TextBlock { Text = text, Margin = margin };
        label.Classes.Add("field");
        return label;
    }

    /// <summary>
    /// Builds a compact number box with no spinner that shows whole numbers and is bound to the
    /// given property path. Width and margin come from the caller, so each value can be sized to
    /// fit its row.
    /// </summary>
    private static NumericUpDown NumberBox(string path, double width, Thickness margin)
    {
        var box = new NumericUpDown
        {
            Width = width,
            FormatString = "0",
            ShowButtonSpinner = false,
            Margin = margin,
        };
        box.Bind(NumericUpDown.ValueProperty, new Binding(path));
        return box;
    }
}
