// Part of the example host stand-in: the single-line text prompt, a small modal window with a label and a text box.
using System.Windows;
using System.Windows.Controls;
using SDM.Plugin.SDK;

namespace ExampleHost;

public sealed class InputDialogService : IInputDialogService
{
    /// <summary>Returns the text entered, or null when cancelled.</summary>
    public string? Prompt(string title, string label, string initialValue)
    {
        var textBox = new TextBox { Text = initialValue ?? string.Empty, MinWidth = 320, Margin = new Thickness(0, 6, 0, 12) };
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = label ?? string.Empty });
        panel.Children.Add(textBox);
        panel.Children.Add(buttons);

        var window = DialogOwner.Attach(new Window
        {
            Title = title ?? string.Empty,
            Content = panel,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
        });
        ok.Click += (_, _) => window.DialogResult = true;
        window.Loaded += (_, _) =>
        {
            textBox.Focus();
            textBox.SelectAll();
        };

        return window.ShowDialog() == true ? textBox.Text : null;
    }
}
