// Stand-in for SDM.UI.Foundation: themed base controls, MVVM helpers, localization and dialog helpers.
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using Prism.Dialogs;

namespace SDM.UI.Foundation
{
    /// <summary>User control that takes the platform theme (plain here).</summary>
    public class ThemedUserControl : UserControl
    {
    }

    /// <summary>Window that takes the platform theme (plain here).</summary>
    public class ThemedWindow : System.Windows.Window
    {
    }

    public static class AsyncUi
    {
        /// <summary>Runs an async UI operation without awaiting it; a failure is traced, not thrown.</summary>
        public static async void FireAndForget(Func<Task> operation, string operationName)
        {
            try
            {
                await operation();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"{operationName} failed: {ex}");
            }
        }
    }
}

namespace SDM.UI.Foundation.Mvvm
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    /// <summary>Command over a delegate; WPF re-queries CanExecute through <see cref="CommandManager"/>.</summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
            : this(_ => execute(), canExecute is null ? null : _ => canExecute())
        {
        }

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => _execute(parameter);
    }

    public sealed class RelayCommand<T> : RelayCommand
    {
        public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
            : base(parameter => execute(parameter is T typed ? typed : default),
                canExecute is null ? null : parameter => canExecute(parameter is T typed ? typed : default))
        {
        }
    }
}

namespace SDM.UI.Foundation.Localization
{
    /// <summary>Localized text lookup; this stand-in has no translations and returns the fallback.</summary>
    public static class Loc
    {
        public static string T(string key, string fallback) => fallback;
    }
}

namespace SDM.UI.Foundation.Dialogs
{
    /// <summary>Message dialogs shown through the host's dialog service ("Warning", "Confirm").</summary>
    public static class DialogServiceExtensions
    {
        public static Task ShowWarningAsync(this IDialogService service, string message, string title) =>
            ShowAsync(service, "Warning", message, title);

        public static async Task<bool> ShowConfirmAsync(this IDialogService service, string message, string title) =>
            await ShowAsync(service, "Confirm", message, title) == ButtonResult.OK;

        private static Task<ButtonResult> ShowAsync(IDialogService service, string name, string message, string title)
        {
            var completion = new TaskCompletionSource<ButtonResult>();
            service.ShowDialog(name, new DialogParameters { ["message"] = message, ["title"] = title },
                result => completion.TrySetResult(result.Result));
            return completion.Task;
        }
    }
}
