/*
 * Builds the plug-in inside the example host for tests. It writes a settings file into a fresh
 * temp directory, registers the example host's services and puts itself in place of the host's
 * dialog, prompt and variable picker services. It then registers the plug-in and creates its
 * editor view model. Tests set DialogAnswer, InputAnswer and PickAnswer to choose replies; after
 * OpenAsync opens the project, Project, Flow and OpenCanvas become usable.
 */
using ExampleHost;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Flow.Editor.Wpf.Plugin;
using Plugin.Flow.Editor.Wpf.ViewModels;
using Prism.Dialogs;
using SDM.Core.Resources;
using SDM.Flow.Abstractions;
using SDM.Flow.Models;
using SDM.Plugin.SDK;
using SDM.Variable.Abstractions;

namespace Plugin.Flow.Editor.Wpf.Tests;

/// <summary>
/// The plug-in as the example host loads it, with answers for the host's dialogs and picker.
/// </summary>
internal sealed class TestHost : IDialogService, IInputDialogService, IVariableSelectionService
{
    /// <summary>
    /// The settings file gives Demo.flowproj as the last project path by default; null writes no
    /// file.
    /// </summary>
    public TestHost(string? lastProjectPath = "Demo.flowproj")
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        if (lastProjectPath is not null)
            File.WriteAllText(Path.Combine(directory, "app.json"), $$"""{ "Flow": { "LastProjectPath": "{{lastProjectPath}}" } }""");

        var services = new ServiceCollection();
        services.AddExampleHost(directory);
        // Registered after AddExampleHost, so with last-registration-wins resolution these replace
        // the host's three services.
        services.AddSingleton<IDialogService>(this);
        services.AddSingleton<IInputDialogService>(this);
        services.AddSingleton<IVariableSelectionService>(this);
        var plugin = new FlowEditorPlugin();
        plugin.Register(services);
        Provider = services.BuildServiceProvider();
        Editor = plugin.CreateViewModel(Provider);
    }

    public IServiceProvider Provider { get; }
    public FlowEditorViewModel Editor { get; }
    public FlowProject Project => Editor.Project!;
    public ButtonResult DialogAnswer { get; set; } = ButtonResult.OK;
    public string? InputAnswer { get; set; }
    public Func<VariableSelectionRequest, ResourceSelectionItem?> PickAnswer { get; set; } = _ => null;
    /// <summary>
    /// The cast assumes the example host registers the in-memory workspace.
    /// </summary>
    public InMemoryFlowWorkspace Workspace => (InMemoryFlowWorkspace)Provider.GetRequiredService<IFlowWorkspace>();

    public static async Task<TestHost> OpenAsync()
    {
        var host = new TestHost();
        await host.Editor.OpenProjectAsync();
        return host;
    }

    /// <summary>
    /// Single throws unless exactly one station has the key; index picks among that station's
    /// flows.
    /// </summary>
    public FlowDef Flow(string stationKey, int index = 0) =>
        Project.Stations.Single(station => station.StationKey == stationKey).Flows[index];

    /// <summary>Opens the flow's canvas tab as selecting it in the project tree does.</summary>
    public FlowCanvasViewModel OpenCanvas(FlowDef flow)
    {
        Editor.ProjectTree.OnNodeSelected(Node(node => node.NodeType == TreeNodeType.Flow && node.ModelId == flow.Id));
        return (FlowCanvasViewModel)Editor.ActiveTab!.Content;
    }

    public TreeNodeViewModel Node(Func<TreeNodeViewModel, bool> match) =>
        Nodes(Editor.ProjectTree.Roots).Single(match);

    /// <summary>
    /// Flattens the tree depth-first, each node before its children.
    /// </summary>
    public static IEnumerable<TreeNodeViewModel> Nodes(IEnumerable<TreeNodeViewModel> nodes) =>
        nodes.SelectMany(node => Nodes(node.Children).Prepend(node));

    /// <summary>
    /// Every dialog completes at once with DialogAnswer, whatever its name.
    /// </summary>
    public void ShowDialog(string name, DialogParameters parameters, Action<IDialogResult> callback) =>
        callback(new DialogResult(DialogAnswer));

    public string? Prompt(string title, string label, string initialValue) => InputAnswer;

    /// <summary>
    /// Always returns a result; a null from PickAnswer gives a result with no selection.
    /// </summary>
    public VariableSelectionResult? Select(VariableSelectionRequest request) =>
        new() { SelectedItem = PickAnswer(request) };
}
