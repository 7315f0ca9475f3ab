// Stand-in for Prism's dialog service: shows a named dialog and calls back with the button pressed.
namespace Prism.Dialogs;

public enum ButtonResult
{
    None,
    OK,
    Cancel,
}

public sealed class DialogParameters : Dictionary<string, object?>
{
}

public interface IDialogResult
{
    ButtonResult Result { get; }
}

public sealed class DialogResult(ButtonResult result) : IDialogResult
{
    public ButtonResult Result { get; } = result;
}

public interface IDialogService
{
    void ShowDialog(string name, DialogParameters parameters, Action<IDialogResult> callback);
}
