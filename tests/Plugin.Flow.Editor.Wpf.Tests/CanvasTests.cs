/*
 * Tests the flow canvas view model through a TestHost that opens a project. Each test opens a
 * canvas on a named flow and drives it by commands, by gestures given as string ids such as
 * "flow.undo", or by setting properties directly. It then asserts on the canvas view models and on
 * the flow definition beneath them (Nodes, Connections, Groups), as well as the workspace's dirty
 * flag and the editor's shared clipboard. Undo and redo are checked by reading the flow model
 * back, so every edit has to be written through to the definition and not only shown on the
 * canvas.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Flow.Editor.Wpf.Algorithms;
using Plugin.Flow.Editor.Wpf.Services;
using Plugin.Flow.Editor.Wpf.ViewModels;
using Prism.Events;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK;
using Xunit;

namespace Plugin.Flow.Editor.Wpf.Tests;

public class CanvasTests
{
    /// <summary>
    /// Sets IsSelected only on the nodes passed in and clears it on all others, then points
    /// SelectedNode at the first of them (null when none are passed), so the flags and SelectedNode
    /// agree for gestures that read either one.
    /// </summary>
    private static void Select(FlowCanvasViewModel canvas, params FlowNodeViewModel[] nodes)
    {
        foreach (var node in canvas.Nodes)
            node.IsSelected = nodes.Contains(node);
        canvas.SelectedNode = nodes.FirstOrDefault();
    }

    [Fact]
    public async Task Dropped_node_is_added_to_the_flow_and_inserted_into_a_connection_in_one_undo_step()
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("LoadPort"));
        // The LoadPort flow must have at least one connection; the first one is where the dropped
        // node gets spliced in.
        var connection = canvas.Connections[0];

        var node = canvas.AddNode("Delay", 120, 240);

        Assert.NotNull(node);
        Assert.Contains(node.Def, canvas.Flow.Nodes);
        Assert.Equal((120d, 240d), (node.Def.X, node.Def.Y));
        // An unknown node type gives null instead of throwing.
        Assert.Null(canvas.AddNode("NoSuchNode", 0, 0));

        // Inserting replaces the direct source-to-target link with two links through the new node:
        // source to node, and node to target.
        canvas.InsertNodeOnConnection(node, connection);
        var links = canvas.Flow.Connections.Select(c => (c.SourceNodeId, c.TargetNodeId)).ToList();
        Assert.DoesNotContain((connection.Source.Id, connection.Target.Id), links);
        Assert.Contains((connection.Source.Id, node.Id), links);
        Assert.Contains((node.Id, connection.Target.Id), links);
        Assert.True(host.Workspace.IsDirty);

        // A single undo reverses both the drop and the insertion: the node's definition is gone
        // and the original direct link is back.
        canvas.ExecuteGesture("flow.undo");
        Assert.DoesNotContain(canvas.Flow.Nodes, def => def.Id == node.Id);
        Assert.Contains(canvas.Flow.Connections, c => c.SourceNodeId == connection.Source.Id && c.TargetNodeId == connection.Target.Id);
    }

    [Fact]
    public async Task Connecting_an_output_to_an_input_is_written_to_the_flow_as_one_undo_step()
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("LoadPort"));
        var (start, end) = (canvas.Nodes.First(), canvas.Nodes.Last());
        var count = canvas.Flow.Connections.Count;

        // The second call repeats the same pair and the third joins a node to itself; the count
        // check below expects only the first call to add a connection.
        canvas.ConnectCommand.Execute((start, end));
        canvas.ConnectCommand.Execute((start, end));
        canvas.ConnectCommand.Execute((end, end));

        Assert.Equal(count + 1, canvas.Flow.Connections.Count);
        // The new connection is appended last and runs from port Out of the first node to port In
        // of the last node.
        var added = canvas.Flow.Connections[^1];
        Assert.Equal((start.Id, "Out", end.Id, "In"), (added.SourceNodeId, added.SourcePort, added.TargetNodeId, added.TargetPort));
        Assert.True(host.Workspace.IsDirty);
        canvas.ExecuteGesture("flow.undo");
        Assert.Equal(count, canvas.Flow.Connections.Count);
        // Undo must shrink both the flow model and the canvas connection view models back to the
        // old count.
        Assert.Equal(count, canvas.Connections.Count);
    }

    [Fact]
    public async Task A_drag_of_nodes_is_one_undo_step()
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("LoadPort"));
        var node = canvas.Nodes.First();
        var (x, y) = (node.X, node.Y);
        // The rename happens before the drag starts, so it must survive the undo; this shows the
        // undo step covers only the drag.
        node.Name = "Renamed";

        // Starting a drag opens one undo step: the three moves that follow (+10 X, +20 Y, +10 X,
        // so +20 on each axis) are all undone together, back to (x, y).
        canvas.DragStartedCommand.Execute(null);
        node.X += 10;
        node.Y += 20;
        node.X += 10;
        canvas.ExecuteGesture("flow.undo");

        var def = canvas.Flow.Nodes.Single(item => item.Id == node.Id);
        Assert.Equal((x, y, "Renamed"), (def.X, def.Y, def.Name));
    }

    [Fact]
    public async Task Delete_undo_and_redo_write_each_state_back_to_the_flow()
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("LoadPort"));
        var nodeCount = canvas.Flow.Nodes.Count;
        // The victim has an outgoing connection, so the test can check that deleting a node also
        // deletes its links and that undo brings them back.
        var victim = canvas.Nodes.First(node => canvas.Flow.Connections.Any(c => c.SourceNodeId == node.Id));

        Select(canvas, victim);
        // ExecuteGesture returns true for a gesture it handles; an unknown id gives false, as
        // checked at the end.
        Assert.True(canvas.ExecuteGesture("flow.delete"));
        Assert.Equal(nodeCount - 1, canvas.Flow.Nodes.Count);
        Assert.DoesNotContain(canvas.Flow.Connections, c => c.SourceNodeId == victim.Id || c.TargetNodeId == victim.Id);

        canvas.ExecuteGesture("flow.undo");
        Assert.Contains(canvas.Flow.Nodes, node => node.Id == victim.Id);
        Assert.Contains(canvas.Flow.Connections, c => c.SourceNodeId == victim.Id);
        // After undo the canvas must again hold one node view model per flow node.
        Assert.Equal(canvas.Flow.Nodes.Count, canvas.Nodes.Count());

        canvas.ExecuteGesture("flow.redo");
        Assert.DoesNotContain(canvas.Flow.Nodes, node => node.Id == victim.Id);

        canvas.ExecuteGesture("flow.selectAll");
        Assert.All(canvas.Nodes, node => Assert.True(node.IsSelected));
        canvas.ExecuteGesture("flow.cancel");
        Assert.All(canvas.Nodes, node => Assert.False(node.IsSelected));
        Assert.False(canvas.ExecuteGesture("flow.unknown"));
    }

    [Fact]
    public async Task Paste_into_another_station_drops_missing_flow_variable_refs_and_raises_a_toast()
    {
        var host = await TestHost.OpenAsync();
        var toasts = new List<ToastMessage>();
        host.Provider.GetRequiredService<IEventAggregator>().GetEvent<ToastEvent>().Subscribe(toasts.Add);
        var source = host.OpenCanvas(host.Flow("LoadPort"));
        // Picks a node that has a parameter pointing at flow variable Count; key is that
        // parameter's name.
        var referencing = source.Nodes.First(node => node.Parameters.Values.Any(IsCountRef));
        var key = referencing.Parameters.First(pair => IsCountRef(pair.Value)).Key;
        Select(source, referencing);
        source.ExecuteGesture("flow.copy");

        // Pasting into the same flow keeps the reference, because Count exists there. The pasted
        // node gets a new id, is the only selected node, and no toast is raised.
        source.ExecuteGesture("flow.paste");
        var sameStation = source.Nodes.Single(node => node.IsSelected);
        Assert.NotEqual(referencing.Id, sameStation.Id);
        Assert.True(IsCountRef(sameStation.Parameters[key]));
        Assert.Empty(toasts);

        var targetFlow = host.Flow("Chamber");
        // Removing Count from the Chamber flow before opening it leaves the copied reference with
        // no target for the second paste.
        targetFlow.LocalVariables.Remove("Count");
        var target = host.OpenCanvas(targetFlow);
        // The clipboard still holds the copy. Pasting into this flow drops the parameter and
        // raises exactly one warning toast that names Count.
        target.ExecuteGesture("flow.paste");
        var pasted = target.Nodes.Single(node => node.IsSelected);
        Assert.Contains(pasted.Def, targetFlow.Nodes);
        Assert.False(pasted.Parameters.ContainsKey(key));
        var toast = Assert.Single(toasts);
        Assert.Equal(ToastLevel.Warning, toast.Level);
        Assert.Contains("Count", toast.Text);

        // Matches a ResourceValue with ResourceId FlowVariable and Path Count.
        static bool IsCountRef(object? value) => value is ResourceValue { ResourceId: "FlowVariable", Path: "Count" };
    }

    [Fact]
    public async Task Cut_and_duplicate_go_through_the_clipboard()
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("LoadPort"));
        var count = canvas.Flow.Nodes.Count;
        var first = canvas.Nodes.First();

        Select(canvas, first);
        // Duplicate adds one node and, per the next assertion, also leaves content on the editor's
        // clipboard.
        canvas.ExecuteGesture("flow.duplicate");
        Assert.Equal(count + 1, canvas.Flow.Nodes.Count);
        Assert.True(host.Editor.Clipboard.HasContent);

        Select(canvas, first);
        // Cut removes the node's definition; the paste then recreates a node of the same type at
        // the cut node's X plus 40.
        canvas.ExecuteGesture("flow.cut");
        Assert.DoesNotContain(first.Def, canvas.Flow.Nodes);
        canvas.ExecuteGesture("flow.paste");
        Assert.Contains(canvas.Flow.Nodes, node => node.NodeType == first.NodeType && node.X == first.X + 40);
    }

    [Fact]
    public async Task Group_and_align_act_on_the_selected_nodes()
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("LoadPort"));
        var nodes = canvas.Nodes.Take(2).ToArray();
        // Moves the second node 300 to the right of the first, so the two nodes have different X
        // values for the checks below.
        nodes[1].X = nodes[0].X + 300;

        Select(canvas, nodes);
        canvas.ExecuteGesture("flow.group");
        var group = Assert.Single(canvas.Flow.Groups);
        // The group must strictly enclose each node's box, whose size is the fixed
        // FlowNodeViewModel.Width and Height, leaving a margin on every side.
        Assert.All(nodes, node => Assert.True(group.X < node.X && group.Y < node.Y
            && group.X + group.Width > node.X + FlowNodeViewModel.Width && group.Y + group.Height > node.Y + FlowNodeViewModel.Height));

        // No horizontal guide exists before aligning. After centerH gives both nodes the same Y, a
        // horizontal guide appears at that Y plus half the node height, the shared centre line.
        Assert.DoesNotContain(canvas.GetAlignmentGuides(), guide => guide.Axis == GuideAxis.Horizontal);
        canvas.ExecuteGesture("flow.align.centerH");
        Assert.Equal(nodes[0].Y, nodes[1].Y);
        // The aligned Y must also reach the moved node's definition in the flow.
        Assert.Equal(nodes[0].Y, canvas.Flow.Nodes.Single(node => node.Id == nodes[1].Id).Y);
        Assert.Contains((GuideAxis.Horizontal, nodes[0].Y + FlowNodeViewModel.Height / 2), canvas.GetAlignmentGuides());

        // centerV then gives both nodes the same X.
        canvas.ExecuteGesture("flow.align.centerV");
        Assert.Equal(nodes[0].X, nodes[1].X);
    }

    [Fact]
    public async Task Toggle_breakpoint_goes_through_the_debugger_and_marks_the_node_when_the_tab_reopens()
    {
        var host = await TestHost.OpenAsync();
        var flow = host.Flow("LoadPort");
        var canvas = host.OpenCanvas(flow);
        var node = canvas.Nodes.First();
        Select(canvas, node);

        // The toggle marks the selected node. Closing the tab and reopening the canvas builds new
        // node view models, and the first one must still show the breakpoint, so the mark outlives
        // the closed tab.
        canvas.ExecuteGesture("flow.toggleBreakpoint");
        Assert.True(node.HasBreakpoint);
        host.Editor.CloseTab(host.Editor.ActiveTab!);
        canvas = host.OpenCanvas(flow);
        node = canvas.Nodes.First();
        Assert.True(node.HasBreakpoint);

        Select(canvas, node);
        // A second toggle on the reopened canvas clears the breakpoint.
        canvas.ExecuteGesture("flow.toggleBreakpoint");
        Assert.False(node.HasBreakpoint);
    }

    [Fact]
    public async Task Search_selects_hits_by_name_or_type_and_cycles_through_them()
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("LoadPort"));
        // Adds two Delay nodes far down, at Y 900 and 1200. hits lists every Delay node sorted by
        // Y, the order the assertions expect search to visit them.
        canvas.AddNode("Delay", 0, 900);
        canvas.AddNode("Delay", 0, 1200);
        var hits = canvas.Nodes.Where(node => node.NodeType == "Delay").OrderBy(node => node.Y).ToList();

        canvas.ExecuteGesture("flow.search");
        Assert.True(canvas.IsSearchVisible);
        // The text is lower case while the type is Delay, so matching is expected to ignore case.
        canvas.SearchText = "delay";
        canvas.ApplySearch();
        Assert.Same(hits[0], canvas.SelectedNode);
        Assert.Equal([hits[0]], canvas.Nodes.Where(node => node.IsSelected));
        canvas.SearchNext();
        Assert.Same(hits[1], canvas.SelectedNode);
        // From the second hit, the first step back reaches the first hit and the second wraps
        // around to the last hit.
        canvas.SearchPrev();
        canvas.SearchPrev();
        Assert.Same(hits[^1], canvas.SelectedNode);

        // Undo reverses the last AddNode. SearchNext must then select a node still on the canvas,
        // matching the first hit by id rather than by reference.
        canvas.ExecuteGesture("flow.undo");
        canvas.SearchNext();
        Assert.Contains(canvas.SelectedNode, canvas.Nodes);
        Assert.Equal(hits[0].Id, canvas.SelectedNode!.Id);

        // Cancel also hides the search bar.
        canvas.ExecuteGesture("flow.cancel");
        Assert.False(canvas.IsSearchVisible);
    }

    [Fact]
    public void Camera_raises_follow_changes_once_per_change()
    {
        var camera = new FlowCanvasCamera();
        var changes = new List<bool>();
        camera.FollowStateChanged += changes.Add;

        // Repeated StartFollow and StopFollow calls raise nothing extra: the event fires only on a
        // real change, so it gives exactly true, then false.
        camera.StartFollow();
        camera.StartFollow();
        Assert.True(camera.IsFollowing);
        camera.StopFollow();
        camera.StopFollow();

        Assert.Equal([true, false], changes);
    }
}
