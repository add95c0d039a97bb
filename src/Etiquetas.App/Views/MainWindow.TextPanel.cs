/*
 * Builds the side panel for editing a text element entirely in code, as one vertical stack of
 * sections: content, fields, font, size, style, alignment, wrapping and frame. Most controls bind
 * to plain property paths, which resolve against whatever DataContext the panel inherits where it
 * is placed. The field lists bind through a helper that climbs to the enclosing Window's
 * DataContext instead, so they show window-level state next to element properties. Item templates,
 * the insert-field click handler and the frame editor come from elsewhere in the class and its
 * resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Etiquetas.App.Services;
using Etiquetas.App.ViewModels;
using IconControl = Etiquetas.App.Controls.Icon;

#pragma warning disable AVLN5000, AVLN5001

namespace Etiquetas.App.Views;

public partial class MainWindow : Window, IDialogService
{
    /// <summary>
    /// Creates a new control tree on every call and holds no reference to it. Bindings only resolve
    /// once the returned panel is attached somewhere with a DataContext.
    /// </summary>
    private Control BuildTextPropertiesPanel()
    {
        // Prefixes the path with "DataContext." and resolves it on the nearest ancestor Window.
        // For example, WindowViewModel("MissingFields") reads the window's
        // DataContext.MissingFields, not the panel's own DataContext. It yields nothing until the
        // panel sits under a Window.
        static Binding WindowViewModel(string path) =>
            new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            };

        var panel = new StackPanel();

        panel.Children.Add(new TextBlock { Classes = { "section" }, Text = "Texto", FontSize = 15 });

        // AcceptsReturn lets Enter insert a line break instead of being passed on. The 60 to 160
        // height range keeps long content scrolling inside the box rather than stretching the
        // panel.
        var contentEditor = new TextBox
        {
            Name = "ContentEditor",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 60,
            MaxHeight = 160,
        };
        // TextBox.Text binds two-way by default in Avalonia, so typing writes straight back to the
        // bound Text property.
        contentEditor.Bind(TextBox.TextProperty, new Binding("Text"));
        panel.Children.Add(contentEditor);

        // "*,Auto" gives the hint all remaining width and sizes the button column to its content
        // on the right.
        var fieldRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        fieldRow.Children.Add(new TextBlock
        {
            Classes = { "hint" },
            Text = "Campos: {Nombre}. Se reemplazan al imprimir.",
            VerticalAlignment = VerticalAlignment.Center,
        });
        var insertFieldButton = new Button { Classes = { "tool" } };
        Grid.SetColumn(insertFieldButton, 1);
        // OnInsertFieldClick handles the insertion; per the tooltip it puts the field at the
        // editor's caret.
        insertFieldButton.Click += OnInsertFieldClick;
        ToolTip.SetTip(insertFieldButton, "Insertar fecha, contador u otro campo donde está el cursor");
        var insertFieldContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var fieldIcon = new IconControl();
        fieldIcon.SetValue(IconControl.DataProperty, this.FindResource("IconField"));
        fieldIcon.Width = 15;
        fieldIcon.Height = 15;
        insertFieldContent.Children.Add(fieldIcon);
        insertFieldContent.Children.Add(new TextBlock { Text = "Insertar campo", VerticalAlignment = VerticalAlignment.Center });
        insertFieldButton.Content = insertFieldContent;
        fieldRow.Children.Add(insertFieldButton);
        panel.Children.Add(fieldRow);

        // The whole "fields used" section is shown only while the window's HasFieldsInSelection is
        // true.
        var usedFields = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        usedFields.Bind(Visual.IsVisibleProperty, WindowViewModel("HasFieldsInSelection"));
        usedFields.Children.Add(new TextBlock { Classes = { "section" }, Text = "Campos que usa" });
        var usedVariables = new ItemsControl();
        usedVariables.Bind(ItemsControl.ItemsSourceProperty, WindowViewModel("FieldsInSelection"));
        // The "as" cast leaves ItemTemplate null if the resource is not an IDataTemplate.
        usedVariables.ItemTemplate = this.FindResource("VariableEditor") as IDataTemplate;
        usedFields.Children.Add(usedVariables);
        var unknownFields = new ItemsControl();
        unknownFields.Bind(ItemsControl.ItemsSourceProperty, WindowViewModel("MissingFields"));
        // Items here are strings. The template ignores both arguments, so the built control
        // receives its field name only through the DataContext of its item container.
        unknownFields.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildUnknownFieldItem());
        usedFields.Children.Add(unknownFields);
        panel.Children.Add(usedFields);

        panel.Children.Add(new TextBlock { Classes = { "section" }, Text = "Fuente" });

        // SelectedValueBinding on "Name" makes each FontChoice's Name the selected value. That
        // value is matched against, and written to, the bound FontFamily, which therefore holds a
        // name rather than a FontChoice.
        var fontPicker = new ComboBox
        {
            Classes = { "fontPicker" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = Options.FontFamilies,
            SelectedValueBinding = new Binding("Name"),
        };
        fontPicker.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("FontFamily"));
        fontPicker.MaxDropDownHeight = 420;
        // Each FontChoice row is built by BuildFontChoiceItem; the hint below refers to the yellow
        // dot shown in those rows.
        fontPicker.ItemTemplate = new FuncDataTemplate<FontChoice>((_, _) => BuildFontChoiceItem());
        panel.Children.Add(fontPicker);

        panel.Children.Add(new TextBlock
        {
            Classes = { "hint" },
            Text = "Las marcadas con punto amarillo vienen con el programa y se ven igual en cualquier PC.",
            Margin = new Thickness(0, 2, 0, 0),
        });

        var sizeRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 6, 0, 0),
        };
        sizeRow.Children.Add(new TextBlock { Classes = { "field" }, Text = "Tamaño (pt)", Margin = new Thickness(0, 0, 6, 0) });
        // Size is limited to 1 to 500 in steps of 1. "0.#" shows at most one decimal, so 12
        // displays as "12" and 10.5 as "10.5".
        var sizeInput = new NumericUpDown();
        Grid.SetColumn(sizeInput, 1);
        sizeInput.Bind(NumericUpDown.ValueProperty, new Binding("FontSize"));
        sizeInput.Increment = 1m;
        sizeInput.Minimum = 1m;
        sizeInput.Maximum = 500m;
        sizeInput.FormatString = "0.#";
        sizeRow.Children.Add(sizeInput);
        panel.Children.Add(sizeRow);

        var styleRow = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The letters on the toggles are short labels; the tooltips name the styles, and each
        // toggle binds to one boolean.
        var boldToggle = new ToggleButton { Content = "N", FontWeight = FontWeight.Bold, Width = 34 };
        boldToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("Bold"));
        ToolTip.SetTip(boldToggle, "Negrita");
        boldToggle.Margin = new Thickness(0, 0, 4, 0);
        styleRow.Children.Add(boldToggle);
        var italicToggle = new ToggleButton { Content = "K", FontStyle = FontStyle.Italic, Width = 34 };
        italicToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("Italic"));
        ToolTip.SetTip(italicToggle, "Cursiva");
        italicToggle.Margin = new Thickness(0, 0, 4, 0);
        styleRow.Children.Add(italicToggle);
        var underlineToggle = new ToggleButton { Width = 34 };
        underlineToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("Underline"));
        ToolTip.SetTip(underlineToggle, "Subrayado");
        underlineToggle.Margin = new Thickness(0, 0, 4, 0);
        // A TextBlock is used as content because a plain string content cannot carry
        // TextDecorations, so the "S" itself appears underlined.
        underlineToggle.Content = new TextBlock { Text = "S", TextDecorations = TextDecorations.Underline };
        styleRow.Children.Add(underlineToggle);
        var invertedToggle = new ToggleButton { Content = "Invertido" };
        invertedToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("Inverse"));
        ToolTip.SetTip(invertedToggle, "Texto blanco sobre fondo negro");
        styleRow.Children.Add(invertedToggle);
        panel.Children.Add(styleRow);

        // RowDefinitions "Auto,4,Auto" makes the middle row a 4-pixel spacer, so the vertical
        // controls go in row 2. Unset controls default to row 0, column 0.
        var alignRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,4,Auto"),
            Margin = new Thickness(0, 6, 0, 0),
        };
        alignRow.Children.Add(new TextBlock { Classes = { "field" }, Text = "Alineación", Margin = new Thickness(0, 0, 6, 0) });
        // DisplayMemberBinding shows each option's Label, while SelectedValueBinding stores its
        // Value in Align. The vertical picker below follows the same pattern for VerticalAlign.
        var alignPicker = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = Options.TextAligns,
            SelectedValueBinding = new Binding("Value"),
            DisplayMemberBinding = new Binding("Label"),
        };
        Grid.SetColumn(alignPicker, 1);
        alignPicker.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("Align"));
        alignRow.Children.Add(alignPicker);
        var verticalLabel = new TextBlock { Classes = { "field" }, Text = "Vertical", Margin = new Thickness(0, 0, 6, 0) };
        Grid.SetRow(verticalLabel, 2);
        alignRow.Children.Add(verticalLabel);
        var verticalAlignPicker = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = Options.VerticalAligns,
            SelectedValueBinding = new Binding("Value"),
            DisplayMemberBinding = new Binding("Label"),
        };
        Grid.SetRow(verticalAlignPicker, 2);
        Grid.SetColumn(verticalAlignPicker, 1);
        verticalAlignPicker.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("VerticalAlign"));
        alignRow.Children.Add(verticalAlignPicker);
        panel.Children.Add(alignRow);

        var wrapCheck = new CheckBox { Content = "Ajustar líneas al ancho" };
        // CheckBox derives from ToggleButton, so ToggleButton.IsCheckedProperty is the property to
        // bind.
        wrapCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("Wrap"));
        wrapCheck.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(wrapCheck);

        var shrinkCheck = new CheckBox { Content = "Achicar la letra si no entra" };
        shrinkCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("ShrinkToFit"));
        panel.Children.Add(shrinkCheck);

        // No binding or DataContext is set on the frame editor here, so it inherits the panel's
        // DataContext like the other controls.
        panel.Children.Add(new FrameEditor());

        return panel;
    }
}
