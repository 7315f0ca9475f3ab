/*
 * Tests how ParamItemFactory turns a parameter descriptor into an editor item, and how each item
 * reports edits through a write callback. Create passes a callback that appends each (key, value)
 * pair to _written, so a test reads the latest write with _written[^1] or the only one with
 * Single. Factory resolves the host's variable, selection, resource, point-catalog and
 * options-provider services; given a canvas, it also passes the station and a live accessor to the
 * flow. Tests that go through a canvas instead check that edits land on the node and can be
 * undone.
 */
using ExampleHost;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Flow.Editor.Wpf.Services;
using Plugin.Flow.Editor.Wpf.ViewModels;
using Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;
using SDM.Core.Resources;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Motion.Abstractions;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;
using Xunit;

namespace Plugin.Flow.Editor.Wpf.Tests;

public class ParamItemTests
{
    /// <summary>
    /// xUnit creates a new class instance per test, so this write log starts empty in each test.
    /// </summary>
    private readonly List<(string Key, object? Value)> _written = [];

    /// <summary>
    /// Descriptor named P; with Kind left at Auto, the tests rely on the CLR type alone to pick the
    /// item.
    /// </summary>
    private static ParamDescriptor Param(Type clrType, ParamKind kind = ParamKind.Auto) => new() { Name = "P", ClrType = clrType, Kind = kind };

    /// <summary>
    /// Returns the out item, the editor the tests drive, and drops the returned field.
    /// </summary>
    private ParamItemBase Create(ParamItemFactory factory, ParamDescriptor descriptor, object? initial, object? node = null)
    {
        factory.CreateField(descriptor, initial, (key, value) => _written.Add((key, value)), null, node, out var item);
        return item;
    }

    /// <summary>
    /// flowAccessor is a lambda so the item reads canvas.Flow when it needs it, not when the
    /// factory is built.
    /// </summary>
    private static ParamItemFactory Factory(TestHost host, FlowCanvasViewModel? canvas = null) => new(
        host.Provider.GetRequiredService<IVariableService>(),
        host.Provider.GetRequiredService<IVariableSelectionService>(),
        host.Provider.GetRequiredService<IResources>(),
        host.Provider.GetRequiredService<IPointCatalog>(),
        providers: host.Provider.GetRequiredService<IParamOptionsProviderRegistry>(),
        station: canvas?.Station,
        flowAccessor: canvas is null ? null : () => canvas.Flow);

    [Fact]
    public async Task Node_parameter_edits_in_the_property_panel_write_back_to_the_node()
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("LoadPort"));
        var node = canvas.AddNode("Delay", 0, 0)!;
        // The Delay node's first int parameter, so the text "42" must be converted to int before
        // it is stored.
        var descriptor = node.Descriptor!.Parameters.First(parameter => parameter.ClrType == typeof(int));

        canvas.SelectedNode = node;
        Assert.Same(node, canvas.PropertyTarget);
        // Selecting the node makes it the property target, whose fields write to the node's
        // parameters.
        node.PropertyFields.Single(field => field.Key == descriptor.Name).SetValue("42");

        Assert.Equal(42, node.Parameters[descriptor.Name]);
        canvas.ExecuteGesture("flow.undo");
        // After undo the flow's node definition no longer holds 42, so the write went through the
        // undo history.
        Assert.NotEqual(42, canvas.Flow.Nodes.Single(def => def.Id == node.Id).Parameters.GetValueOrDefault(descriptor.Name));
    }

    [Fact]
    public async Task Literal_converts_to_the_target_type_and_rejects_values_out_of_range_or_format()
    {
        var factory = Factory(await TestHost.OpenAsync());
        var literal = Assert.IsType<LiteralParamItem>(Create(factory, new ParamDescriptor { Name = "P", ClrType = typeof(int), Min = 0, Max = 1000 }, 5));

        // "250" parses and lies within 0 to 1000, "5000" exceeds Max and "abc" is no int; only the
        // first produces a write, and Value stays 250.
        literal.SetValue("250");
        literal.SetValue("5000");
        literal.SetValue("abc");

        Assert.Equal([("P", (object?)250)], _written);
        Assert.Equal(250, literal.Value);
        Assert.Equal(VarType.Bool, Assert.IsType<LiteralParamItem>(Create(factory, Param(typeof(bool)), null)).TargetVarType);
    }

    [Fact]
    public async Task Enum_options_come_from_static_options_and_providers_else_from_enum_names()
    {
        var host = await TestHost.OpenAsync();
        var factory = Factory(host);
        // The static option comes first, followed by those from the StationAction provider; the
        // DayOfWeek enum names are not used when these are set.
        var withProvider = new ParamDescriptor
        {
            Name = "Action",
            Kind = ParamKind.Enum,
            ClrType = typeof(DayOfWeek),
            StaticOptions = [new ParamOptionInfo { Value = "None", Label = "无" }],
            OptionsProvider = "StationAction",
        };

        var provided = Assert.IsType<EnumParamItem>(Create(factory, withProvider, "Take"));
        Assert.Equal(["None", .. StationActionKeys.TransferSixPhaseAndReset.Select(action => action.ToString())], provided.Options.Select(option => option.Value));
        // Writes the chosen option's value as a string.
        provided.SetSelectedValue("Put");
        Assert.Equal(("Action", (object?)"Put"), _written.Single());

        // Without static options or a provider, the options are the enum's names in declaration
        // order.
        var enumNames = Assert.IsType<EnumParamItem>(Create(factory, Param(typeof(DayOfWeek), ParamKind.Enum), null));
        Assert.Equal(Enum.GetNames<DayOfWeek>(), enumNames.Options.Select(option => option.Value));
    }

    [Fact]
    public async Task Union_switches_modes_and_writes_the_active_child_value()
    {
        var factory = Factory(await TestHost.OpenAsync());
        // A ParamValue parameter gets a union editor; TargetType double is what the literal child
        // converts to, as "1.5" shows.
        var descriptor = new ParamDescriptor { Name = "P", ClrType = typeof(ParamValue), EmptyLabel = "无", TargetType = typeof(double) };
        // A Variable resource as initial value selects Variable mode with a variable picker child.
        var union = Assert.IsType<UnionParamItem>(Create(factory, descriptor, ResourceValue.Of("Variable", "Recipe/Speed")));
        Assert.Equal(UnionMode.Variable, union.CurrentMode);
        Assert.IsType<VariableResourceParamItem>(union.ChildItem);

        // Switching mode replaces ChildItem, hence the cast after it; the child's writes go out
        // under the union's key.
        union.CurrentMode = UnionMode.Literal;
        ((LiteralParamItem)union.ChildItem!).SetValue("1.5");
        Assert.Equal(1.5, _written[^1].Value);

        // Unset writes the ParamValue.None instance and hides the child editor; a null initial
        // value also starts in Unset.
        union.CurrentMode = UnionMode.Unset;
        Assert.Same(ParamValue.None, _written[^1].Value);
        Assert.False(union.ShowsChildEditor);
        Assert.Equal(UnionMode.Unset, Assert.IsType<UnionParamItem>(Create(factory, descriptor, null)).CurrentMode);
    }

    [Fact]
    public async Task Node_output_reference_lists_the_flow_nodes_top_down_and_writes_the_choice()
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("LoadPort"));
        var item = Assert.IsType<NodeOutRefParamItem>(Create(Factory(host, canvas), Param(typeof(NodeOutRef)), null));

        // Options list each node of the canvas flow ordered by Y, top down; Options[1] needs at
        // least two nodes in LoadPort.
        Assert.Equal(canvas.Flow.Nodes.OrderBy(node => node.Y).Select(node => node.Id), item.Options.Select(option => option.NodeId));
        item.SelectedOption = item.Options[1];
        Assert.Equal(item.Options[1].NodeId, Assert.IsType<NodeOutRef>(_written[^1].Value).NodeId);
        // Clear writes null rather than an empty reference.
        item.ClearCommand.Execute(null);
        Assert.Null(_written[^1].Value);
    }

    [Fact]
    public async Task Variable_picker_offers_flow_variables_and_writes_the_picked_reference_until_the_source_changes()
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("LoadPort"));
        VariableSelectionRequest? request = null;
        // The stub picker records the request and answers with the added candidate at path Count.
        host.PickAnswer = asked =>
        {
            request = asked;
            return asked.AdditionalItems.First(candidate => candidate.Path == "Count");
        };
        var descriptor = new ParamDescriptor { Name = "P", ClrType = typeof(ResourceValue), Resource = "FlowVariable" };
        var item = Assert.IsType<VariableResourceParamItem>(Create(Factory(host, canvas), descriptor, ResourceValue.Of("FlowVariable", "Other")));

        item.BrowseCommand.Execute(null);

        // Every extra candidate offered comes from the Flow source.
        Assert.All(request!.AdditionalItems, candidate => Assert.Equal("Flow", candidate.SourceId));
        var written = Assert.IsType<ResourceValue>(_written[^1].Value);
        Assert.Equal(("FlowVariable", "Count"), (written.ResourceId, written.Path));
        // VarType follows the path: Count is Int here, and Done below is Bool.
        Assert.Equal(VarType.Int, item.VarType);

        item.Path = "Done";
        Assert.Equal("Done", Assert.IsType<ResourceValue>(_written[^1].Value).Path);
        Assert.Equal(VarType.Bool, item.VarType);

        // Changing the source clears the path and writes an empty ResourceValue.
        item.Source = VariablePickerSource.Global;
        Assert.True(Assert.IsType<ResourceValue>(_written[^1].Value).IsEmpty);
        Assert.True(item.IsEmpty);
    }

    public sealed class Step
    {
        public string Name { get; set; } = string.Empty;
        public int DurationMs { get; set; }
    }

    [Fact]
    public async Task Structured_value_adds_edits_and_removes_items()
    {
        var factory = Factory(await TestHost.OpenAsync());
        var descriptor = Param(typeof(List<Step>));
        // Called directly because the returned field's Metadata is the structured editor while the
        // out item is only a preview.
        var field = factory.CreateField(descriptor, null, (key, value) => _written.Add((key, value)), null, null, out var preview);
        var structured = Assert.IsType<StructuredParamItem>(field.Metadata);
        Assert.IsType<StructuredPreviewParamItem>(preview);

        structured.AddItem();
        var step = (Step)structured.Items![0]!;
        // Nested fields edit the list element in place, so the Step object itself changes.
        structured.CreateFields(step).Single(nested => nested.Key == nameof(Step.DurationMs)).SetValue("30");
        Assert.Equal(30, step.DurationMs);
        // Each write carries a new list, not the editor's own Value, so later edits cannot alter a
        // value already written.
        Assert.NotSame(structured.Value, _written[^1].Value);
        Assert.Equal(30, ((List<Step>)_written[^1].Value!)[0].DurationMs);

        structured.RemoveItem(step);
        Assert.Empty((List<Step>)_written[^1].Value!);
    }

    [Fact]
    public async Task Structured_edits_on_a_duplicate_leave_the_original_and_the_undo_snapshot_alone()
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("Chamber"));
        var original = canvas.Nodes.Single(node => node.Name == "Run recipe");
        original.IsSelected = true;
        // Duplication leaves only the copy selected.
        canvas.ExecuteGesture("flow.duplicate");
        var copy = canvas.Nodes.Single(node => node.IsSelected);

        var structured = Assert.IsType<StructuredParamItem>(copy.PropertyFields.Single().Metadata);
        structured.CreateFields(structured.Items![0]!).Single(field => field.Key == nameof(RecipeStep.DurationMs)).SetValue("999");

        static int FirstDuration(FlowNodeDef node) => ((List<RecipeStep>)node.Parameters["Steps"]!)[0].DurationMs;
        Assert.Equal(999, FirstDuration(copy.Def));
        // The original keeps 3000, so the duplicate received its own step list.
        Assert.Equal(3000, FirstDuration(original.Def));
        canvas.ExecuteGesture("flow.undo");
        // Undo restores 3000 on the copy, so the undo snapshot did not share the edited list
        // either.
        Assert.Equal(3000, FirstDuration(canvas.Flow.Nodes.Single(node => node.Id == copy.Id)));
    }

    [Fact]
    public async Task Property_fields_are_built_when_shown_so_options_include_nodes_added_later()
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("LoadPort"));
        var wait = canvas.Nodes.Single(node => node.NodeType == "WaitEvent");
        // Reads PropertyFields on each call, so the options reflect nodes present at that moment.
        IEnumerable<object?> Events() => wait.PropertyFields.Single(field => field.Key == "EventName").Options.Select(option => option.Value);
        Assert.DoesNotContain("Late", Events());

        // A SendEvent node with Custom name Late adds Late to the WaitEvent node's options.
        var send = canvas.AddNode("SendEvent", 0, 900)!;
        send.Parameters["EventName"] = "Custom";
        send.Parameters["CustomEventName"] = "Late";

        Assert.Contains("Late", Events());
    }

    [Fact]
    public async Task Expression_resource_and_point_items_write_their_values()
    {
        var host = await TestHost.OpenAsync();
        var factory = Factory(host);
        var expression = Assert.IsType<ExpressionParamItem>(Create(factory, Param(typeof(ExpressionValue)), null));
        expression.Text = "Count > 3";
        Assert.Equal("Count > 3", Assert.IsType<ExpressionValue>(_written[^1].Value).Text);

        // Point resources get their own item whose options follow the point catalog, first entry
        // first.
        var point = Assert.IsType<PointResourceParamItem>(Create(factory, new ParamDescriptor { Name = "P", ClrType = typeof(ResourceValue), Resource = "Point" }, null));
        var firstPoint = host.Provider.GetRequiredService<IPointCatalog>().GetPoints()[0];
        Assert.Equal(firstPoint.Key, point.Options[0].Path);
        point.Path = firstPoint.Key;
        Assert.Equal(ResourceValue.Of("Point", firstPoint.Key).Path, ((ResourceValue)_written[^1].Value!).Path);

        // Other resource ids, such as Camera, get the generic reference item; Clear writes an
        // empty ResourceValue.
        var camera = Assert.IsType<ResourceRefParamItem>(Create(factory, new ParamDescriptor { Name = "P", ClrType = typeof(ResourceValue), Resource = "Camera" }, null));
        camera.Path = camera.Options[0].Path;
        Assert.Equal("Camera", ((ResourceValue)_written[^1].Value!).ResourceId);
        camera.ClearCommand.Execute(null);
        Assert.True(((ResourceValue)_written[^1].Value!).IsEmpty);
    }
}

public class OptionProviderTests
{
    [Fact]
    public async Task Comm_channels_are_merged_deduplicated_and_labelled_with_their_key()
    {
        var host = await TestHost.OpenAsync();
        var plc = host.Provider.GetRequiredService<IPlcNodeService>().GetChannels().ToList();
        var comm = host.Provider.GetRequiredService<ICommNodeService>().GetChannels().ToList();

        var options = host.Provider.GetServices<IParamOptionsProvider>().OfType<CommChannelOptionsProvider>().Single()
            .Provide(new ParamOptionsQuery());

        // Channel keys from both services, deduplicated without regard to case; the next line
        // requires at least one duplicate so the merge is exercised.
        var keys = plc.Concat(comm).Select(channel => channel.ChannelKey).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Assert.Equal(keys.Count, options.Count);
        Assert.True(plc.Count + comm.Count > keys.Count);
        // Each label ends with its value in brackets, and labels come sorted by current culture.
        Assert.All(options, option => Assert.EndsWith($"[{option.Value}]", option.Label));
        Assert.Equal(options.Select(option => option.Label).Order(StringComparer.CurrentCulture), options.Select(option => option.Label));
    }

    [Fact]
    public async Task Flow_events_list_the_custom_events_sent_on_the_same_canvas()
    {
        var host = await TestHost.OpenAsync();
        var canvas = host.OpenCanvas(host.Flow("LoadPort"));
        var provider = new FlowEventOptionsProvider();

        // Any canvas node gives access to its flow, where WaferReady is the only custom event
        // sent.
        var options = provider.Provide(new ParamOptionsQuery { NodeInstance = canvas.Nodes.First() });

        Assert.Equal(["WaferReady"], options.Select(option => option.Value));
        // An object that is not a node yields no options.
        Assert.Empty(provider.Provide(new ParamOptionsQuery { NodeInstance = new object() }));
    }

    [Fact]
    public async Task Station_actions_are_described_with_the_node_station()
    {
        var host = await TestHost.OpenAsync();
        var provider = new StationActionOptionsProvider(host.Workspace);
        // The key " loadport " still resolves to the LoadPort station, so the lookup trims and
        // ignores case.
        var node = new FlowNodeViewModel(new FlowNodeDef { Parameters = { ["StationKey"] = " loadport " } }, null, null);
        var station = host.Project.Stations.Single(item => item.StationKey == "LoadPort");

        var options = provider.Provide(new ParamOptionsQuery { NodeInstance = node });

        Assert.Equal(StationActionKeys.TransferSixPhaseAndReset.Count, options.Count);
        Assert.All(options, option => Assert.StartsWith(station.Name, option.Description));
        // An unknown station key gives every option the same fixed description.
        node.Parameters["StationKey"] = "Nowhere";
        Assert.All(provider.Provide(new ParamOptionsQuery { NodeInstance = node }), option => Assert.Equal("固定工站动作", option.Description));
    }
}
