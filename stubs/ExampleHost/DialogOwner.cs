// Part of the example host stand-in: places the host's small modal windows over the active window.
using System.Windows;

namespace ExampleHost;

internal static class DialogOwner
{
    /// <summary>Owns <paramref name="dialog"/> by the active (else the shown main) window and centres it there; returns it.</summary>
    public static Window Attach(Window dialog)
    {
        var application = Application.Current;
        var owner = application?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive && window != dialog)
            ?? (application?.MainWindow is { IsLoaded: true } main && main != dialog ? main : null);
        dialog.Owner = owner;
        dialog.ShowInTaskbar = false;
        dialog.WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        return dialog;
    }
}
