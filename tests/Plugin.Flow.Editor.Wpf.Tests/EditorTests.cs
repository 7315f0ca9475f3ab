/*
 * Tests the editor shell that TestHost builds: the project it opens, the toolbox and option
 * providers taken from host services, the project tree and its rename, delete, copy and paste
 * commands, and the tab list. The tests select a flow in the tree either by opening its canvas or
 * by calling OnNodeSelected. Dialog answers are set in advance through the host's InputAnswer and
 * DialogAnswer. Most tests check that an edit reaches the project model, the rebuilt tree and the
 * tab titles, and that it marks the workspace dirty.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Flow.Editor.Wpf.Services;
using Plugin.Flow.Editor.Wpf.ViewModels;
using Prism.Dialogs;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using Xunit;

namespace Plugin.Flow.Editor.Wpf.Tests;

public class EditorTests
{
    [Fact]
    public async Task Plugin_composes_the_editor_from_host_services_and_opens_the_configured_project()
    {
        var host = await TestHost.OpenAsync();

        // The editor must hold the workspace's own current project object, not a copy of it.
        Assert.Same(host.Workspace.CurrentProject, host.Editor.Project);
        // One toolbox item is expected for each registered node type.
        Assert.Equal(host.Provider.GetRequiredService<IFlowNodeRegistry>().GetAll().Count, host.Editor.ToolboxItems.Count);
        Assert.Contains(host.Editor.ToolboxItems, item => item.NodeType == "Delay");
        Assert.Single(host.Editor.ProjectTree.Roots);
        Assert.NotNull(host.Provider.GetService<FlowCanvasCamera>());
        var providers = host.Provider.GetRequiredService<IParamOptionsProviderRegistry>();
        // Each of the three names must resolve to a provider that reports that same name.
        Assert.All(["CommChannel", "FlowEvent", "StationAction"], name => Assert.Equal(name, providers.Resolve(name)?.Name));
    }

    [Fact]
    public async Task Project_path_from_the_app_config_wins_over_the_current_project()
    {
        // A configured path that does not exist makes the open fail with FileNotFoundException
        // instead of falling back to the current project.
        await Assert.ThrowsAsync<FileNotFoundException>(() => new TestHost("Missing.flowproj").Editor.OpenProjectAsync());

        // With no configured path, the editor opens the workspace's current project.
        var unconfigured = new TestHost(lastProjectPath: null);
        await unconfigured.Editor.OpenProjectAsync();
        Assert.Same(unconfigured.Workspace.CurrentProject, unconfigured.Editor.Project);
    }

    [Fact]
    public async Task Tree_lists_global_variables_by_scope_and_group_stations_flows_and_local_variables()
    {
        var host = await TestHost.OpenAsync();
        var keys = TestHost.Nodes(host.Editor.ProjectTree.Roots).Select(node => node.StableKey).ToList();

        Assert.Subset(keys.ToHashSet(), new HashSet<string>
        {
            "variables/root", "variables/editable", "variables/system",
            "variables/group/editable/Recipe", "variables/group/editable/ungrouped", "variables/group/system/System",
        });
        // Each station node has exactly one child, its flows folder, whose children are the
        // station's flows by id, in project order.
        foreach (var station in host.Project.Stations)
        {
            var stationNode = host.Node(node => node.NodeType == TreeNodeType.Station && node.ModelId == station.Id);
            var folder = Assert.Single(stationNode.Children);
            Assert.Equal(station.Flows.Select(flow => (Guid?)flow.Id), folder.Children.Select(node => node.ModelId));
        }
        var flow = host.Flow("LoadPort");
        var locals = host.Node(node => node.NodeType == TreeNodeType.LocalVariableGroup && node.ModelId == flow.Id);
        // Local variable nodes follow the flow's LocalVariables key order and all carry the flow's
        // id as their ModelId.
        Assert.Equal(flow.LocalVariables.Keys, locals.Children.Select(node => node.Name));
        Assert.All(locals.Children, node => Assert.Equal(flow.Id, node.ModelId));
    }

    [Fact]
    public async Task Rename_writes_the_new_name_to_the_project_and_rebuilds_the_tree_keeping_the_selection()
    {
        var host = await TestHost.OpenAsync();
        var flow = host.Flow("LoadPort");
        var updates = 0;
        host.Editor.ProjectTree.TreeUpdated += () => updates++;
        // While the flows folder is selected, rename is not available.
        host.Editor.ProjectTree.OnNodeSelected(host.Node(node => node.NodeType == TreeNodeType.FlowFolder && node.ModelId == host.Project.Stations[0].Id));
        Assert.False(host.Editor.ProjectTree.RenameCommand.CanExecute(null));

        // Opening the canvas moves the tree selection to the flow; rename then applies the name
        // that InputAnswer supplies.
        host.OpenCanvas(flow);
        host.InputAnswer = "Renamed";
        host.Editor.ProjectTree.RenameCommand.Execute(null);

        Assert.Equal("Renamed", flow.Name);
        Assert.Equal("Renamed", host.Editor.ActiveTab!.Title);
        Assert.Contains(TestHost.Nodes(host.Editor.ProjectTree.Roots), node => node.Name == "Renamed" && node.ModelId == flow.Id);
        var selected = host.Editor.ProjectTree.SelectedNode;
        Assert.True(selected is { NodeType: TreeNodeType.Flow, IsSelected: true } && selected.ModelId == flow.Id);
        // The selection must be a node of the rebuilt tree, and the rebuild raises TreeUpdated
        // exactly once.
        Assert.Contains(selected, TestHost.Nodes(host.Editor.ProjectTree.Roots));
        Assert.Equal(1, updates);
        Assert.True(host.Workspace.IsDirty);
    }

    [Fact]
    public async Task Renaming_the_flow_in_the_property_panel_updates_the_tree_and_the_tabs()
    {
        var host = await TestHost.OpenAsync();
        var flow = host.Flow("LoadPort");
        host.Editor.OpenLocalVariableEditor(flow.Id);
        var canvas = host.OpenCanvas(flow);

        // Setting the name on the canvas's flow property panel must reach the tree and both tab
        // titles; the locals tab keeps its suffix after the new name.
        canvas.FlowProperty.Name = "Renamed";

        Assert.Contains(TestHost.Nodes(host.Editor.ProjectTree.Roots), node => node.NodeType == TreeNodeType.Flow && node.Name == "Renamed");
        Assert.Equal(["Renamed 变量", "Renamed"], host.Editor.Tabs.Select(tab => tab.Title));
        Assert.True(host.Workspace.IsDirty);
    }

    [Fact]
    public async Task Delete_removes_the_flow_and_its_tab_only_when_confirmed()
    {
        var host = await TestHost.OpenAsync();
        var station = host.Project.Stations[0];
        var flow = station.Flows[0];
        host.OpenCanvas(flow);

        // A Cancel answer to the confirm dialog leaves the flow in place.
        host.DialogAnswer = ButtonResult.Cancel;
        host.Editor.ProjectTree.DeleteCommand.Execute(null);
        Assert.Contains(flow, station.Flows);

        // On OK, the flow, its flow/{id} tab and its tree node are all removed, and the selection
        // falls back to the station's flows folder, keyed station/{id}/flows.
        host.DialogAnswer = ButtonResult.OK;
        host.Editor.ProjectTree.DeleteCommand.Execute(null);
        Assert.DoesNotContain(flow, station.Flows);
        Assert.DoesNotContain(host.Editor.Tabs, tab => tab.Key == $"flow/{flow.Id}");
        Assert.DoesNotContain(TestHost.Nodes(host.Editor.ProjectTree.Roots), node => node.ModelId == flow.Id);
        Assert.Equal($"station/{station.Id}/flows", host.Editor.ProjectTree.SelectedNode?.StableKey);
    }

    [Fact]
    public async Task Copy_paste_and_duplicate_add_a_copy_with_new_ids_and_remapped_connections()
    {
        var host = await TestHost.OpenAsync();
        var source = host.Flow("LoadPort");
        var target = host.Project.Stations.Single(station => station.StationKey == "Chamber");
        var tree = host.Editor.ProjectTree;

        host.OpenCanvas(source);
        // Copy takes the flow selected by opening its canvas; selecting the Chamber station makes
        // that station the paste target.
        tree.CopyCommand.Execute(null);
        tree.OnNodeSelected(host.Node(node => node.NodeType == TreeNodeType.Station && node.ModelId == target.Id));
        var flowCount = target.Flows.Count;
        // Each paste appends a new flow to the target station and selects it, so two pastes add
        // two flows.
        tree.PasteCommand.Execute(null);
        Assert.Equal(target.Flows[^1].Id, tree.SelectedNode?.ModelId);
        tree.PasteCommand.Execute(null);
        Assert.Equal(flowCount + 2, target.Flows.Count);

        var copy = target.Flows[^1];
        Assert.NotEqual(source.Id, copy.Id);
        Assert.Equal(source.Nodes.Select(node => node.NodeType), copy.Nodes.Select(node => node.NodeType));
        // No node id is shared with the source, and every connection must point at copied nodes,
        // so the links have been remapped to the new ids.
        Assert.Empty(copy.Nodes.Select(node => node.Id).Intersect(source.Nodes.Select(node => node.Id)));
        var copiedIds = copy.Nodes.Select(node => node.Id).ToHashSet();
        Assert.Equal(source.Connections.Count, copy.Connections.Count);
        Assert.All(copy.Connections, c => Assert.True(copiedIds.Contains(c.SourceNodeId) && copiedIds.Contains(c.TargetNodeId)));
        Assert.Contains(TestHost.Nodes(tree.Roots), node => node.NodeType == TreeNodeType.Flow && node.ModelId == copy.Id);

        var loadPort = host.Project.Stations.Single(station => station.Flows.Contains(source));
        var count = loadPort.Flows.Count;
        host.OpenCanvas(source);
        // Duplicate adds the copy to the source flow's own station.
        tree.DuplicateCommand.Execute(null);
        Assert.Equal(count + 1, loadPort.Flows.Count);
    }

    [Fact]
    public async Task Tabs_open_once_per_target_and_closing_the_active_tab_activates_its_neighbour()
    {
        var host = await TestHost.OpenAsync();
        var flow = host.Flow("LoadPort");

        var canvas = host.OpenCanvas(flow);
        // Opening the same flow again returns the canvas that is already open instead of adding a
        // second tab.
        Assert.Same(canvas, host.OpenCanvas(flow));
        host.Editor.OpenGlobalVariableEditor(GlobalVariableScope.All);
        host.Editor.OpenLocalVariableEditor(flow.Id);
        // Tab keys are flow/{id}, variables/{scope} and locals/{flowId}, listed in the order the
        // tabs were opened.
        Assert.Equal([$"flow/{flow.Id}", "variables/All", $"locals/{flow.Id}"], host.Editor.Tabs.Select(tab => tab.Key));
        Assert.IsType<VariableEditorViewModel>(host.Editor.ActiveTab!.Content);

        // Closing an inactive tab leaves the active locals tab active.
        host.Editor.CloseTab(host.Editor.Tabs[1]);
        Assert.Equal($"locals/{flow.Id}", host.Editor.ActiveTab!.Key);
        // Closing the active tab activates its neighbour, here the canvas tab.
        host.Editor.CloseTab(host.Editor.ActiveTab);
        Assert.Same(canvas, host.Editor.ActiveTab!.Content);

        // InitializeAsync opens the System flows tab after laying out the state graph (WPF); it is added here as it does.
        var systemFlows = new EditorTabViewModel("system-flows", "系统流程", host.Editor.DeviceBehavior);
        host.Editor.Tabs.Add(systemFlows);
        // CloseTab must keep this tab: it is still in the list after the call.
        host.Editor.CloseTab(systemFlows);
        Assert.Contains(systemFlows, host.Editor.Tabs);
    }
}
