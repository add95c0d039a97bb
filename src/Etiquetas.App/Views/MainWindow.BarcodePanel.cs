/*
 * Builds the barcode section of the main window's side panel in code: a vertical stack of labelled
 * controls for symbology, data, printed text, QR error correction and quiet zone, ending with a
 * frame editor. Most controls bind to the inherited DataContext through paths such as Symbology,
 * Data, ShowText and ErrorLevel. The list of fields used by the selection binds instead to the
 * window's own DataContext through the local FromWindow helper. Visibility bindings hide the
 * options that do not apply to the chosen symbology. Children are added in display order, so the
 * order of the Add calls is the top-to-bottom layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Etiquetas.App.ViewModels;
using Etiquetas.Core.Model;
using IconControl = Etiquetas.App.Controls.Icon;

namespace Etiquetas.App.Views;

public partial class MainWindow : Window, Services.IDialogService
{
    /// <summary>
    /// Returns a new, unparented StackPanel on each call, so every call builds its own copy of the
    /// controls and event hookups.
    /// </summary>
    private Control BuildBarcodePanel()
    {
        // Reaches past the panel's own DataContext to the DataContext of the nearest ancestor
        // Window by prefixing the path. For example, FromWindow("MissingFields") becomes the path
        // "DataContext.MissingFields", resolved on that Window. The binding only resolves once the
        // panel sits inside a Window.
        static Binding FromWindow(string path) => new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        };

        var panel = new StackPanel();

        var title = new TextBlock { Text = "Código de barras", FontSize = 15 };
        title.Classes.Add("section");
        panel.Children.Add(title);

        var symbologyLabel = new TextBlock { Text = "Simbología", Margin = new Thickness(0, 0, 0, 2) };
        symbologyLabel.Classes.Add("field");
        panel.Children.Add(symbologyLabel);

        // Each item in Options.Symbologies is shown by its Label, while its Value is what
        // SelectedValue reads and writes. The Symbology property is therefore matched against
        // Value, not against the item itself.
        var symbology = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = Options.Symbologies,
            SelectedValueBinding = new Binding("Value"),
            DisplayMemberBinding = new Binding("Label"),
        };
        symbology.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("Symbology"));
        symbology.MaxDropDownHeight = 400;
        panel.Children.Add(symbology);

        var dataLabel = new TextBlock { Text = "Dato", Margin = new Thickness(0, 8, 0, 2) };
        dataLabel.Classes.Add("field");
        panel.Children.Add(dataLabel);

        // AcceptsReturn is false, so Enter does not add a line break and the data stays on one
        // line.
        var editor = new TextBox { Name = "ContentEditor" };
        editor.Bind(TextBox.TextProperty, new Binding("Data"));
        editor.AcceptsReturn = false;
        panel.Children.Add(editor);

        var fieldRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        var fieldHint = new TextBlock
        {
            Text = "Campos: {Nombre}. Se reemplazan al imprimir.",
            VerticalAlignment = VerticalAlignment.Center,
        };
        fieldHint.Classes.Add("hint");
        fieldRow.Children.Add(fieldHint);

        // The button's content is a horizontal icon-plus-text stack. The icon geometry comes from
        // the "IconField" resource, looked up from this window.
        var insertField = new Button();
        Grid.SetColumn(insertField, 1);
        insertField.Classes.Add("tool");
        insertField.Click += OnInsertFieldClick;
        ToolTip.SetTip(insertField, "Insertar fecha, contador u otro campo donde está el cursor");
        var insertContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var fieldIcon = new IconControl();
        fieldIcon.SetValue(IconControl.DataProperty, this.FindResource("IconField"));
        fieldIcon.Width = 15;
        fieldIcon.Height = 15;
        insertContent.Children.Add(fieldIcon);
        insertContent.Children.Add(new TextBlock { Text = "Insertar campo", VerticalAlignment = VerticalAlignment.Center });
        insertField.Content = insertContent;
        fieldRow.Children.Add(insertField);
        panel.Children.Add(fieldRow);

        var gs1Hint = new TextBlock
        {
            Text = "En GS1-128 escribí los identificadores entre paréntesis: (01)…(10)…",
            Margin = new Thickness(0, 2, 0, 0),
        };
        gs1Hint.Classes.Add("hint");
        panel.Children.Add(gs1Hint);

        // The whole "fields used" block shows only while the window's HasFieldsInSelection is
        // true. Its two lists also read from the window's DataContext rather than the panel's.
        var usedFields = new StackPanel();
        usedFields.Bind(Visual.IsVisibleProperty, FromWindow("HasFieldsInSelection"));
        usedFields.Margin = new Thickness(0, 4, 0, 0);
        var usedTitle = new TextBlock { Text = "Campos que usa" };
        usedTitle.Classes.Add("section");
        usedFields.Children.Add(usedTitle);

        var variables = new ItemsControl();
        variables.Bind(ItemsControl.ItemsSourceProperty, FromWindow("FieldsInSelection"));
        variables.ItemTemplate = this.FindResource("VariableEditor") as IDataTemplate;
        usedFields.Children.Add(variables);

        var unknownFields = new ItemsControl();
        unknownFields.Bind(ItemsControl.ItemsSourceProperty, FromWindow("MissingFields"));
        // Each missing field is a plain string. The template ignores its arguments and builds a
        // fresh control per item, and that control receives the string as its DataContext.
        unknownFields.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildUnknownFieldItem());
        usedFields.Children.Add(unknownFields);
        panel.Children.Add(usedFields);

        var textOptions = new StackPanel();
        // The "!" in the path negates Is2D, so the printed-text options appear only for non-2D
        // symbologies.
        textOptions.Bind(Visual.IsVisibleProperty, new Binding("!Is2D"));
        var showText = new CheckBox { Content = "Mostrar el texto debajo" };
        showText.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowText"));
        showText.Margin = new Thickness(0, 6, 0, 0);
        textOptions.Children.Add(showText);

        var textSizeRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        // This row sits inside textOptions, so it shows only when the symbology is not 2D and
        // ShowText is also true.
        textSizeRow.Bind(Visual.IsVisibleProperty, new Binding("ShowText"));
        var textSizeLabel = new TextBlock { Text = "Tamaño del texto (pt)", Margin = new Thickness(0, 0, 6, 0) };
        textSizeLabel.Classes.Add("field");
        textSizeRow.Children.Add(textSizeLabel);
        var textSize = new NumericUpDown();
        Grid.SetColumn(textSize, 1);
        textSize.Bind(NumericUpDown.ValueProperty, new Binding("TextFontSize"));
        textSize.Increment = 1;
        textSize.Minimum = 3;
        textSize.Maximum = 72;
        // The "0.#" format shows at most one decimal: 8 displays as "8" and 8.5 as "8.5". Values
        // are limited to 3–72 and step by 1.
        textSize.FormatString = "0.#";
        textSizeRow.Children.Add(textSize);
        textOptions.Children.Add(textSizeRow);
        panel.Children.Add(textOptions);

        var errorRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 6, 0, 0),
        };
        // ObjectConverters.Equal compares Symbology with the parameter, so the error-correction
        // row shows only when Symbology equals Symbology.QrCode.
        errorRow.Bind(Visual.IsVisibleProperty, new Binding("Symbology")
        {
            Converter = ObjectConverters.Equal,
            ConverterParameter = Symbology.QrCode,
        });
        var errorLabel = new TextBlock { Text = "Corrección de errores", Margin = new Thickness(0, 0, 6, 0) };
        errorLabel.Classes.Add("field");
        errorRow.Children.Add(errorLabel);
        var errorLevel = new ComboBox();
        Grid.SetColumn(errorLevel, 1);
        errorLevel.HorizontalAlignment = HorizontalAlignment.Stretch;
        // This uses the same Value/Label pairing as the symbology box, with ErrorLevel matched
        // against each option's Value.
        errorLevel.ItemsSource = Options.QrErrorLevels;
        errorLevel.SelectedValueBinding = new Binding("Value");
        errorLevel.DisplayMemberBinding = new Binding("Label");
        errorLevel.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("ErrorLevel"));
        errorRow.Children.Add(errorLevel);
        panel.Children.Add(errorRow);

        var quietRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 6, 0, 0),
        };
        var quietLabel = new TextBlock { Text = "Margen blanco (módulos)", Margin = new Thickness(0, 0, 6, 0) };
        quietLabel.Classes.Add("field");
        quietRow.Children.Add(quietLabel);
        var quietZone = new NumericUpDown();
        Grid.SetColumn(quietZone, 1);
        // The quiet zone is counted in modules and limited to 0–20. The "0" format displays it
        // without decimals.
        quietZone.Bind(NumericUpDown.ValueProperty, new Binding("QuietZoneModules"));
        quietZone.Minimum = 0;
        quietZone.Maximum = 20;
        quietZone.FormatString = "0";
        quietRow.Children.Add(quietZone);
        panel.Children.Add(quietRow);

        panel.Children.Add(new TextBlock
        {
            Text = "El código ocupa el ancho del marco. Al imprimir, cada barra se ajusta a puntos enteros del cabezal para que se lea bien.",
            Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x8F, 0xA8)),
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });

        // Added last, the frame editor appears below the notes and inherits the same DataContext
        // as the other controls.
        panel.Children.Add(new FrameEditor());

        return panel;
    }
}
