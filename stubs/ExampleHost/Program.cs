// Part of the example host stand-in: the entry point that builds the host services, loads the flow editor plug-in and shows its view.
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using SDM.Plugin.SDK;

namespace ExampleHost;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        var services = new ServiceCollection();
        services.AddExampleHost(AppContext.BaseDirectory);
        var plugin = new Plugin.Flow.Editor.Wpf.Plugin.FlowEditorPlugin();
        plugin.Register(services);
        using var provider = services.BuildServiceProvider();

        var app = new Application();

        var status = new TextBlock { Margin = new Thickness(8, 4, 8, 4), Text = "Ready." };
        DockPanel.SetDock(status, Dock.Bottom);
        provider.GetRequiredService<IEventAggregator>().GetEvent<ToastEvent>().Subscribe(toast =>
            status.Dispatcher.InvokeAsync(() => { status.Text = $"[{toast.Level}] {toast.Text}"; }));

        var root = new DockPanel { LastChildFill = true };
        root.Children.Add(status);
        root.Children.Add(plugin.CreateView(provider));

        var window = new Window
        {
            Title = "SDM Flow Editor (example host)",
            Width = 1200,
            Height = 800,
            Content = root,
        };
        app.Run(window);
    }
}
