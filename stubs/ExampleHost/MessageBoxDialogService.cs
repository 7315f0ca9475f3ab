// Part of the example host stand-in: Prism's dialog service as message boxes ("Confirm" asks OK/Cancel, "Warning" warns,
// any other name informs).
using System.Windows;
using Prism.Dialogs;

namespace ExampleHost;

public sealed class MessageBoxDialogService : IDialogService
{
    public const string ConfirmDialogName = "Confirm";

    /// <summary>Shows the "message" parameter titled by the "title" parameter and calls back with the button pressed.</summary>
    public void ShowDialog(string name, DialogParameters parameters, Action<IDialogResult> callback)
    {
        var message = Text(parameters, "message") ?? string.Empty;
        var title = Text(parameters, "title") ?? name;
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);

        ButtonResult result;
        if (string.Equals(name, ConfirmDialogName, StringComparison.OrdinalIgnoreCase))
        {
            var answer = owner is null
                ? MessageBox.Show(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Question)
                : MessageBox.Show(owner, message, title, MessageBoxButton.OKCancel, MessageBoxImage.Question);
            result = answer == MessageBoxResult.OK ? ButtonResult.OK : ButtonResult.Cancel;
        }
        else
        {
            var image = string.Equals(name, "Warning", StringComparison.OrdinalIgnoreCase) ? MessageBoxImage.Warning : MessageBoxImage.Information;
            if (owner is null) MessageBox.Show(message, title, MessageBoxButton.OK, image);
            else MessageBox.Show(owner, message, title, MessageBoxButton.OK, image);
            result = ButtonResult.OK;
        }

        callback?.Invoke(new DialogResult(result));
    }

    private static string? Text(DialogParameters? parameters, string key) =>
        parameters is not null && parameters.TryGetValue(key, out var value) ? value?.ToString() : null;
}
