/*
 * Builds context-menu items that each insert a brace-wrapped field token into a text box when
 * clicked. A FieldMenuContext holds the window, editor and caret that its items share. Each item
 * gets its own handler carrying its kind, and a click asks the window's view model for a field
 * name via EnsureField.
 */
namespace Etiquetas.App.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Input;
    using Avalonia.Markup.Xaml;
    using Avalonia.Markup.Xaml.Styling;
    using Avalonia.Interactivity;
    using Avalonia.Media;
    using Avalonia.Controls.Primitives;
    using Etiquetas.App.Services;
    using Etiquetas.App.Controls;
    using Etiquetas.Core.Model;
    
    
    public partial class MainWindow : Window, IDialogService
    {

        private sealed class FieldMenuContext
        {
            public MainWindow owner;
            public TextBox editor;
            public int caret;

            internal MenuItem CreateMenuItem(string header, string kind, string icon = null, string tip = null)
            {
                var handler = new FieldMenuItemHandler();
                handler.context = this;
                handler.kind = kind;
                var item = new MenuItem { Header = header };

                // The icon is set only when the resource exists and is a Geometry; otherwise the
                // item has no icon.
                if (icon != null && owner.TryFindResource(icon, out var geo))
                    if (geo is Avalonia.Media.Geometry g)
                        item.Icon = new Etiquetas.App.Controls.Icon { Data = g, Width = 16, Height = 16 };
                if (tip != null) ToolTip.SetTip(item, tip);

                item.Click += handler.OnClick;
                return item;
            }

            internal void InsertToken(string name)
            {
                var token = "{" + name + "}";
                var text = editor.Text ?? "";
                // Clamping keeps Insert in range: a caret of 8 on 5 characters inserts at 5.
                var c = Math.Clamp(caret, 0, text.Length);
                editor.Text = text.Insert(c, token);
                editor.Focus();
                // Moves the caret past the token, e.g. c=3 with "{Name}" gives 9.
                editor.CaretIndex = c + token.Length;
            }
        }

        private sealed class FieldMenuItemHandler
        {
            public string kind;
            public MainWindow.FieldMenuContext context;

            /// <summary>
            /// The name returned by EnsureField, not kind itself, is what gets inserted.
            /// </summary>
            internal void OnClick(object? sender, RoutedEventArgs e) => context.InsertToken(context.owner._vm.EnsureField(kind));
        }
    }
}
