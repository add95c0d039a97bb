/*
 * Shows a modal message window with wrapped text and a right-aligned row of buttons, and returns
 * the index of the button that closed it. ShowAsync builds it through the private constructor,
 * opens it over the owner and awaits that index; closing it without a button gives -1.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Etiquetas.App.Views
{
    public sealed class MessageDialog : Window
    {
        private MessageDialog(string title, string message, IReadOnlyList<string> buttons)
        {
            Title = title;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            for (var index = 0; index < buttons.Count; index++)
            {
                // Each handler needs its own copy, because all iterations share the loop variable
                // and capturing it would report buttons.Count for every button.
                var captured = index;
                var btn = new Button { Content = buttons[index], MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
                btn.IsDefault = index == 0;
                // The last button doubles as cancel only when there are two or more, so a lone
                // button is default but not cancel; with ["Sí","No"], Enter returns 0 and Escape
                // returns 1.
                if (index == buttons.Count - 1 && buttons.Count > 1)
                {
                    btn.IsCancel = true;
                }
                btn.Click += (_, _) => Close(captured);
                buttonPanel.Children.Add(btn);
            }

            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 20,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    buttonPanel
                }
            };
        }

        public static async Task<int> ShowAsync(Window owner, string title, string message, params IReadOnlyList<string> buttons)
        {
            var dialog = new MessageDialog(title, message, buttons);
            return await dialog.ShowDialog<int?>(owner) ?? -1;
        }
    }
}
