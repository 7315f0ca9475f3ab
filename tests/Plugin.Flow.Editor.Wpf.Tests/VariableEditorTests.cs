/*
 * Tests the variable editor tabs. Global editors opened by scope or group list matching variables
 * from the variable service, and the local editor validates row edits before writing them to the
 * flow's local variables. Each tab is opened through FlowEditorViewModel and read back as the
 * active tab's content.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Flow.Editor.Wpf.ViewModels;
using SDM.Variable.Abstractions;
using Xunit;

namespace Plugin.Flow.Editor.Wpf.Tests;

public class VariableEditorTests
{
    [Fact]
    public async Task Global_editors_list_the_variables_of_their_scope_or_group_read_only_and_edit_through_the_host()
    {
        var host = await TestHost.OpenAsync();
        var variables = host.Provider.GetRequiredService<IVariableService>();
        // Definitions of all global variables, the baseline the editors' rows are compared
        // against.
        var defs = variables.GetAll().Select(snapshot => variables.GetDef(snapshot.Path)!).ToList();

        VariableEditorViewModel Open(Action open)
        {
            open();
            return (VariableEditorViewModel)host.Editor.ActiveTab!.Content;
        }

        var all = Open(() => host.Editor.OpenGlobalVariableEditor(GlobalVariableScope.All));
        var system = Open(() => host.Editor.OpenGlobalVariableEditor(GlobalVariableScope.ReadOnly));
        var recipe = Open(() => host.Editor.OpenGlobalVariableEditorForGroup("Recipe", "Recipe", GlobalVariableScope.Writable));
        var ungrouped = Open(() => host.Editor.OpenGlobalVariableEditorForGroup(GlobalVariableGroupKeys.Ungrouped, "-", GlobalVariableScope.Writable));

        Assert.Equal(defs.Count, all.Variables.Count);
        // ReadOnly lists only read-only variables; a group editor lists writable ones in that
        // Category, and the Ungrouped key matches writable ones with no Category.
        Assert.Equal(defs.Where(def => def.IsReadOnly).Select(def => def.Path).Order(), system.Variables.Select(row => row.Path).Order());
        Assert.Equal(defs.Where(def => def is { IsReadOnly: false, Category: "Recipe" }).Select(def => def.Path).Order(), recipe.Variables.Select(row => row.Path).Order());
        Assert.Equal(defs.Where(def => !def.IsReadOnly && string.IsNullOrEmpty(def.Category)).Select(def => def.Path).Order(), ungrouped.Variables.Select(row => row.Path).Order());
        Assert.True(all.IsGlobalVariableTarget && all.ShowCurrentValueColumn);
        // Row edits are refused on a global editor; the host's detail editor opens instead and
        // reports success.
        Assert.False(all.CanApplyRowEdits(all.Variables[0], all.CreateEditableCopy(all.Variables[0]), out _));
        Assert.True(all.OpenGlobalVariableDetailEditor(all.Variables[0]));
    }

    [Fact]
    public async Task Local_variable_edits_in_a_cell_or_the_dialog_are_validated_and_then_written_to_the_flow()
    {
        var host = await TestHost.OpenAsync();
        var flow = host.Flow("LoadPort");
        host.Editor.OpenLocalVariableEditor(flow.Id);
        var editor = (VariableEditorViewModel)host.Editor.ActiveTab!.Content;
        var names = flow.LocalVariables.Keys.ToList();

        // A blank name and another variable's name both fail; after each, RefreshVariables reloads
        // the rows and the flow's names stay unchanged.
        foreach (var name in new[] { " ", names[1] })
        {
            // A cell edit: the grid writes the cell into the current row, which the view then checks and, on failure, reloads.
            var edited = editor.Variables.Single(item => item.Name == names[0]);
            edited.Name = name;
            Assert.False(editor.CanApplyRowEdits(edited, edited, out _));
            editor.RefreshVariables();
            Assert.Equal(names, flow.LocalVariables.Keys);
        }

        var row = editor.Variables.Single(item => item.Name == "Count");
        var other = editor.Variables.First(item => item != row);
        var runtimeValue = flow.LocalVariables["Count"].Value;

        // Validates an edited copy against the Count row and returns the error text, or null when
        // valid.
        string? Error(Action<VariableRowViewModel> edit)
        {
            var edited = editor.CreateEditableCopy(row);
            edit(edited);
            editor.CanApplyRowEdits(row, edited, out var error);
            return error;
        }

        Assert.NotNull(Error(edited => edited.Name = " "));
        // The clash check ignores case, so the other name in upper case is rejected.
        Assert.NotNull(Error(edited => edited.Name = other.Name.ToUpperInvariant()));
        // A default of 1.5 is rejected, while 5 below is stored as the int 5.
        Assert.NotNull(Error(edited => edited.DefaultValue = "1.5"));
        Assert.Null(Error(edited => edited.Name = "Count"));

        var good = editor.CreateEditableCopy(row);
        // Surrounding spaces are trimmed, so the variable ends up under Total.
        good.Name = " Total ";
        good.DefaultValue = "5";
        // Renames the entry while keeping its runtime value, marks the workspace dirty and
        // refreshes the tree's local variable node.
        editor.ApplyRowEdits(row, good);

        Assert.False(flow.LocalVariables.ContainsKey("Count"));
        Assert.Equal(5, flow.LocalVariables["Total"].DefaultValue);
        Assert.Equal(runtimeValue, flow.LocalVariables["Total"].Value);
        Assert.True(host.Workspace.IsDirty);
        Assert.Contains(TestHost.Nodes(host.Editor.ProjectTree.Roots), node => node.NodeType == TreeNodeType.LocalVariable && node.Name == "Total");
    }
}
