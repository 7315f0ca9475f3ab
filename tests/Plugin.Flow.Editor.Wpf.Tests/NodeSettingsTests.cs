/*
 * Tests the node settings dialog for a flow node. FlowNodeSettingsUi builds a context holding a
 * working copy of a canvas node, FlowNodeSettingsDialogViewModel edits that copy, and only a later
 * Commit writes it back to the node as an undoable change. The tests cover OK against Cancel, a
 * commit with no change, and reading the condition-group parameter from text, string-list and
 * untyped-list shapes with unknown ids kept as orphans. They also cover removal on an empty
 * selection and read-only validation while a debugger reports a running engine.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Flow.Editor.Wpf.Services.NodeSettings;
using Plugin.Flow.Editor.Wpf.ViewModels;
using Plugin.Flow.Editor.Wpf.ViewModels.NodeSettings;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Debugging;
using SDM.Flow.Models;
using Xunit;

namespace Plugin.Flow.Editor.Wpf.Tests;

public class NodeSettingsTests
{
    /// <summary>
    /// The tests read and write condition groups under the dialog's own key, so the assertions
    /// follow any rename of it.
    /// </summary>
    private const string Key = FlowNodeSettingsDialogViewModel.ConditionGroupIdsParameterKey;

    /// <summary>
    /// Opens a host and the LoadPort canvas, then adds the first registered node type whose safety
    /// policy is ApplyOnlyIfLast at the origin. A null argument leaves the condition-group
    /// parameter absent so a test can check that it stays absent.
    /// </summary>
    private static async Task<(TestHost Host, FlowCanvasViewModel Canvas, FlowNodeViewModel Node)> SafetyNodeAsync(object? conditionGroupIds)
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("LoadPort"));
        // First throws if no registered node type has this policy, so the host's registry must
        // contain at least one.
        var type = host.Provider.GetRequiredService<IFlowNodeRegistry>().GetAll().First(d => d.SafetyPolicy == FlowNodeSafetyPolicy.ApplyOnlyIfLast);
        var node = canvas.AddNode(type.NodeType, 0, 0)!;
        if (conditionGroupIds is not null) node.Parameters[Key] = conditionGroupIds;
        return (host, canvas, node);
    }

    /// <summary>
    /// Uses the catalog from the same host, so the dialog's group list matches the groups the tests
    /// read from that catalog.
    /// </summary>
    private static FlowNodeSettingsDialogViewModel Dialog(TestHost host, FlowNodeSettingsContext context) =>
        new(context, host.Provider.GetRequiredService<IConditionGroupCatalog>());

    [Fact]
    public async Task Ok_commits_the_working_copy_to_the_node_and_cancel_leaves_it()
    {
        var (host, canvas, node) = await SafetyNodeAsync(null);
        var ui = new FlowNodeSettingsUi(host.Provider.GetRequiredService<IFlowNodeRegistry>());
        // The first catalog group is the one the OK path selects and later expects on the node.
        var groupId = host.Provider.GetRequiredService<IConditionGroupCatalog>().ListGroups()[0].RuleId;

        // First round: a selection made and then cancelled must not reach the node, and
        // RequestClose reports false.
        var cancelled = ui.CreateContext(canvas, node);
        var dialog = Dialog(host, cancelled);
        dialog.ConditionGroupSelections.First().IsSelected = true;
        bool? closed = null;
        dialog.RequestClose = accepted => closed = accepted;
        dialog.CancelCommand.Execute(null);
        Assert.False(closed);
        Assert.False(node.Parameters.ContainsKey(Key));

        // A fresh context for the second round; its session's working copy is a separate object
        // from the node, which is why OK alone leaves the node untouched.
        var context = ui.CreateContext(canvas, node);
        Assert.Equal(FlowEngineState.Stopped, context.EngineState);
        Assert.NotSame(node, context.Session.WorkingCopy);
        dialog = Dialog(host, context);
        dialog.RequestClose = accepted => closed = accepted;
        dialog.ConditionGroupSelections.Single(item => item.GroupId == groupId).IsSelected = true;
        dialog.OkCommand.Execute(null);
        Assert.True(closed);
        // OK only closes with true; the key appears on the node only when Commit runs.
        Assert.False(node.Parameters.ContainsKey(Key));

        // Commit records an undoable change, so one undo gesture removes the key from the flow's
        // node definition, found by id.
        ui.Commit(context);
        Assert.True(context.Session.HasChanges);
        Assert.Equal([groupId], (IEnumerable<string>)node.Parameters[Key]!);
        canvas.ExecuteGesture("flow.undo");
        Assert.False(canvas.Flow.Nodes.Single(def => def.Id == node.Id).Parameters.ContainsKey(Key));
    }

    [Fact]
    public async Task Ok_without_a_change_leaves_the_node_and_the_project_unchanged()
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("LoadPort"));
        // Uses the safety node already in the LoadPort flow and gives it a list instance, so
        // reference identity shows whether the parameter was replaced.
        var node = canvas.Nodes.Single(item => item.SafetyPolicy == FlowNodeSafetyPolicy.ApplyOnlyIfLast);
        var groups = new List<string> { "DoorsClosed" };
        node.Parameters[Key] = groups;
        var ui = new FlowNodeSettingsUi(host.Provider.GetRequiredService<IFlowNodeRegistry>());
        var context = ui.CreateContext(canvas, node);

        var dialog = Dialog(host, context);
        dialog.OkCommand.Execute(null);
        ui.Commit(context);

        Assert.False(context.Session.HasChanges);
        // Same instance: a commit without changes neither rewrites the parameter nor marks the
        // workspace dirty.
        Assert.Same(groups, node.Parameters[Key]);
        Assert.False(host.Workspace.IsDirty);
    }

    [Theory]
    [InlineData("text")]
    [InlineData("strings")]
    [InlineData("objects")]
    public async Task Condition_groups_come_from_the_catalog_and_keep_orphans_for_each_parameter_shape(string shape)
    {
        // The text shape mixes ';' and '|' separators with spaces, so parsing must accept both and
        // trim each id.
        string[] ids = ["DoorsClosed", "gone", "VacuumOk"];
        var (host, canvas, node) = await SafetyNodeAsync(shape switch
        {
            "text" => "DoorsClosed; gone|VacuumOk",
            "strings" => ids.ToList(),
            _ => new System.Collections.ArrayList(ids),
        });
        var catalog = host.Provider.GetRequiredService<IConditionGroupCatalog>().ListGroups();

        var dialog = Dialog(host, new FlowNodeSettingsUi(host.Provider.GetRequiredService<IFlowNodeRegistry>()).CreateContext(canvas, node));

        // Expected order is every catalog group in catalog order, then parameter ids missing from
        // the catalog ('gone') appended after them.
        Assert.Equal([.. catalog.Select(group => group.RuleId), "gone"], dialog.ConditionGroupSelections.Select(item => item.GroupId));
        // Selected items follow list order, so the orphan comes after both catalog groups even
        // though it sits between them in the parameter.
        Assert.Equal(["DoorsClosed", "VacuumOk", "gone"], dialog.ConditionGroupSelections.Where(item => item.IsSelected).Select(item => item.GroupId));
        Assert.True(dialog.ConditionGroupSelections.Single(item => item.GroupId == "gone").IsOrphan);
        Assert.False(dialog.HasNoConditionGroups);
    }

    [Fact]
    public async Task Applying_no_selection_removes_the_parameter()
    {
        var (host, canvas, node) = await SafetyNodeAsync("DoorsClosed");
        var dialog = Dialog(host, new FlowNodeSettingsUi(host.Provider.GetRequiredService<IFlowNodeRegistry>()).CreateContext(canvas, node));

        foreach (var item in dialog.ConditionGroupSelections) item.IsSelected = false;
        // With nothing selected the key is removed from the working copy rather than set to an
        // empty list; the node keeps its value because nothing was committed.
        dialog.ApplyToWorkingCopy();

        Assert.False(dialog.WorkingCopy.Parameters.ContainsKey(Key));
        Assert.True(node.Parameters.ContainsKey(Key));
    }

    /// <summary>
    /// Debugger stub reporting a running engine and no breakpoints, so contexts built with it carry
    /// Running.
    /// </summary>
    private sealed class RunningDebugger : IFlowDebugger
    {
        public FlowEngineState EngineState => FlowEngineState.Running;
        public bool ToggleBreakpoint(Guid flowId, Guid nodeId) => false;
        public bool HasBreakpoint(Guid flowId, Guid nodeId) => false;
    }

    [Fact]
    public async Task Settings_are_read_only_while_the_engine_runs_when_the_node_has_a_safety_policy_or_needs_a_stopped_engine()
    {
        var (host, canvas, node) = await SafetyNodeAsync(null);
        var registry = host.Provider.GetRequiredService<IFlowNodeRegistry>();
        var running = new FlowNodeSettingsUi(registry, new RunningDebugger());

        var dialog = Dialog(host, running.CreateContext(canvas, node));
        Assert.False(dialog.IsEditable);
        // A safety-policy node with the engine running is not editable and fails validation, and
        // OK sets a validation message.
        Assert.False(dialog.Validate().IsValid);
        dialog.OkCommand.Execute(null);
        Assert.NotNull(dialog.ValidationMessage);

        // Delay has no safety policy, so the same running debugger still lets its default
        // descriptor validate.
        var plain = canvas.AddNode("Delay", 0, 300)!;
        Assert.True(Dialog(host, running.CreateContext(canvas, plain)).Validate().IsValid);
        var strict = running.CreateContext(canvas, plain);
        // Reuses the Delay node's session but swaps in a descriptor that requires a stopped
        // engine, which yields exactly one error.
        var strictContext = new FlowNodeSettingsContext
        {
            Canvas = canvas,
            OriginalNode = plain,
            Session = strict.Session,
            EngineState = FlowEngineState.Running,
            Descriptor = new NodeDescriptor { NodeType = "Delay", Settings = new NodeSettingsDescriptor { RequiresStoppedEngine = true } },
        };
        Assert.Single(Dialog(host, strictContext).Validate().Errors);
    }
}
