// Part of the example host stand-in: the demo flow project and the node descriptors of its node types.
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;

namespace ExampleHost;

/// <summary>One step of a recipe: a structured (object list) node parameter.</summary>
public class RecipeStep
{
    public string Name { get; set; } = string.Empty;
    public int DurationMs { get; set; }
}

public static class DemoProject
{
    private const double NodeX = 240;
    private const double FirstNodeY = 60;
    private const double NodeSpacingY = 220;

    /// <summary>A new "Demo" project: stations "LoadPort" and "Chamber" with four flows in all.</summary>
    public static FlowProject Create() => new()
    {
        Name = "Demo",
        Stations =
        [
            new FlowStation
            {
                Name = "Load port",
                StationKey = "LoadPort",
                Flows = [CreateLoadWaferFlow(), CreateHomeLoadPortFlow()],
                LocalVariables =
                [
                    new FlowVariableGroup
                    {
                        Name = "LoadPort",
                        Variables =
                        [
                            new FlowVariable { Name = "WaferCount", DataType = "int", Value = 0, DefaultValue = 0, Description = "Wafers loaded since start" },
                        ],
                    },
                ],
            },
            new FlowStation
            {
                Name = "Chamber",
                StationKey = "Chamber",
                Flows = [CreateProcessFlow(), CreateResetChamberFlow()],
            },
        ],
    };

    private static FlowDef CreateLoadWaferFlow()
    {
        var flow = new FlowDef { Name = "Load wafer", Description = "Picks a wafer and tells the chamber it is ready." };
        AddVariable(flow, "Count", "int", 0);
        AddVariable(flow, "Done", "bool", false);
        Chain(flow,
            Node("Start", "Start"),
            Node("MoveToPoint", "Move to pick", ("Point", ResourceValue.Of("Point", "LoadPort.Pick")), ("SpeedPercent", 50.0)),
            Node("SetVariable", "Count wafer", ("Variable", ResourceValue.Of("FlowVariable", "Count")), ("Value", new ExpressionValue { Text = "Count + 1" })),
            Node("SendEvent", "Wafer ready", ("EventName", "Custom"), ("CustomEventName", "WaferReady")),
            Node("WaitEvent", "Wait for pickup", ("EventName", "WaferReady"), ("TimeoutMs", 5000)),
            Node("StationCallback", "Take done", ("StationKey", "LoadPort"), ("Action", "TakeDone")),
            Node("End", "End"));
        return flow;
    }

    private static FlowDef CreateHomeLoadPortFlow()
    {
        var flow = new FlowDef { Name = "Home load port" };
        AddVariable(flow, "Done", "bool", false);
        Chain(flow,
            Node("Start", "Start"),
            Node("HomeAxes", "Home X and Y", ("Axes", "X,Y")),
            Node("Delay", "Settle", ("DurationMs", 500)),
            Node("Log", "Report", ("Message", "Load port homed")),
            Node("End", "End"));
        return flow;
    }

    private static FlowDef CreateProcessFlow()
    {
        var flow = new FlowDef { Name = "Process wafer" };
        AddVariable(flow, "Count", "int", 0);
        AddVariable(flow, "Done", "bool", false);
        AddVariable(flow, "Score", "double", 0.0);
        var capture = Node("CaptureImage", "Inspect", ("Camera", ResourceValue.Of("Camera", "Camera/Top")));
        Chain(flow,
            Node("Start", "Start"),
            Node("Condition", "Not done yet?", ("Expression", new ExpressionValue { Text = "Done == false" })),
            Node("RecipeSteps", "Run recipe", ("Steps", new List<RecipeStep>
            {
                new() { Name = "Pump down", DurationMs = 3000 },
                new() { Name = "Etch", DurationMs = 12000 },
                new() { Name = "Vent", DurationMs = 2000 },
            })),
            capture,
            Node("ReadOutput", "Read inspection", ("Source", new NodeOutRef { NodeId = capture.Id, PortName = "Out" })),
            Node("CommSend", "Report to host", ("Channel", "PLC1"), ("Message", "PROCESS_DONE")),
            Node("End", "End"));

        var comment = Node("Comment", "Note", ("Text", "Recipe steps run in order; inspection reads the top camera."));
        comment.X = NodeX + 320;
        comment.Y = FirstNodeY + NodeSpacingY * 2;
        flow.Nodes.Add(comment);
        return flow;
    }

    private static FlowDef CreateResetChamberFlow()
    {
        var flow = new FlowDef { Name = "Reset chamber", Description = "Writes the PLC directly, so it may not be bound to a state." };
        AddVariable(flow, "Done", "bool", false);
        Chain(flow,
            Node("Start", "Start"),
            Node("RawPlcWrite", "Clear fault word", ("Channel", "PLC2"), ("Address", "D100"), ("Value", 0)),
            Node("Delay", "Wait for PLC", ("DurationMs", 200)),
            Node("End", "End"));
        return flow;
    }

    private static FlowNodeDef Node(string nodeType, string name, params (string Key, object? Value)[] parameters)
    {
        var node = new FlowNodeDef { NodeType = nodeType, Name = name };
        foreach (var (key, value) in parameters) node.Parameters[key] = value;
        return node;
    }

    /// <summary>Adds the nodes one below the other and connects each one's Out to the next one's In.</summary>
    private static void Chain(FlowDef flow, params FlowNodeDef[] nodes)
    {
        for (var index = 0; index < nodes.Length; index++)
        {
            nodes[index].X = NodeX;
            nodes[index].Y = FirstNodeY + index * NodeSpacingY;
            flow.Nodes.Add(nodes[index]);
            if (index > 0)
                flow.Connections.Add(new FlowConnectionDef { SourceNodeId = nodes[index - 1].Id, SourcePort = "Out", TargetNodeId = nodes[index].Id, TargetPort = "In" });
        }
    }

    private static void AddVariable(FlowDef flow, string name, string dataType, object value) =>
        flow.LocalVariables[name] = new FlowVariable { Name = name, DataType = dataType, Value = value, DefaultValue = value };

    /// <summary>The node types of the demo, one or more for each parameter kind the editor knows.</summary>
    public static IReadOnlyList<NodeDescriptor> NodeDescriptors { get; } =
    [
        new NodeDescriptor { NodeType = "Start", DisplayName = "Start", Category = "Basic", Shape = "Terminal" },
        new NodeDescriptor { NodeType = "End", DisplayName = "End", Category = "Basic", Shape = "Terminal" },
        new NodeDescriptor
        {
            NodeType = "Delay", DisplayName = "Delay", Category = "Basic",
            Parameters =
            [
                new ParamDescriptor { Name = "DurationMs", DisplayLabel = "Duration", Kind = ParamKind.Literal, ClrType = typeof(int), Min = 0, Max = 600_000, Step = 100, Unit = "ms", DefaultValue = 1000, Required = true },
            ],
        },
        new NodeDescriptor
        {
            NodeType = "Log", DisplayName = "Log", Category = "Basic",
            Parameters = [new ParamDescriptor { Name = "Message", DisplayLabel = "Message", Kind = ParamKind.Literal, ClrType = typeof(string) }],
        },
        new NodeDescriptor
        {
            NodeType = "Comment", DisplayName = "Comment", Category = "Basic", Shape = "Comment",
            Parameters = [new ParamDescriptor { Name = "Text", DisplayLabel = "Text", Kind = ParamKind.Literal, ClrType = typeof(string) }],
        },
        new NodeDescriptor
        {
            NodeType = "Condition", DisplayName = "Condition", Category = "Logic", Shape = "Decision",
            Parameters = [new ParamDescriptor { Name = "Expression", DisplayLabel = "Condition", Kind = ParamKind.Expression, ClrType = typeof(ExpressionValue), Required = true }],
        },
        new NodeDescriptor
        {
            NodeType = "SetVariable", DisplayName = "Set variable", Category = "Logic",
            Parameters =
            [
                new ParamDescriptor { Name = "Variable", DisplayLabel = "Variable", Order = 0, Kind = ParamKind.Resource, Resource = "Variable", ClrType = typeof(ResourceValue), Required = true },
                new ParamDescriptor { Name = "Value", DisplayLabel = "Value", Order = 1, Kind = ParamKind.ParamValue, ClrType = typeof(ParamValue), TargetTypeFrom = "Variable", EmptyLabel = "(clear)" },
            ],
        },
        new NodeDescriptor
        {
            NodeType = "ReadOutput", DisplayName = "Read node output", Category = "Logic",
            Parameters = [new ParamDescriptor { Name = "Source", DisplayLabel = "Output of", Kind = ParamKind.NodeOutRef, ClrType = typeof(NodeOutRef), Required = true }],
        },
        new NodeDescriptor
        {
            NodeType = "SendEvent", DisplayName = "Send event", Category = "Event",
            Parameters =
            [
                new ParamDescriptor
                {
                    Name = "EventName", DisplayLabel = "Event", Order = 0, Kind = ParamKind.Enum, DefaultValue = "Started",
                    StaticOptions =
                    [
                        new ParamOptionInfo { Value = "Started", Label = "Started" },
                        new ParamOptionInfo { Value = "Completed", Label = "Completed" },
                        new ParamOptionInfo { Value = "Custom", Label = "Custom…", Description = "An event named by Custom event name" },
                    ],
                },
                new ParamDescriptor { Name = "CustomEventName", DisplayLabel = "Custom event name", Order = 1, Kind = ParamKind.Literal, ClrType = typeof(string) },
            ],
        },
        new NodeDescriptor
        {
            NodeType = "WaitEvent", DisplayName = "Wait for event", Category = "Event",
            Parameters =
            [
                new ParamDescriptor { Name = "EventName", DisplayLabel = "Event", Order = 0, Kind = ParamKind.Enum, OptionsProvider = "FlowEvent", Required = true },
                new ParamDescriptor { Name = "TimeoutMs", DisplayLabel = "Timeout", Order = 1, Kind = ParamKind.Literal, ClrType = typeof(int), Min = 0, Unit = "ms", DefaultValue = 0 },
            ],
        },
        new NodeDescriptor
        {
            NodeType = "StationCallback", DisplayName = "Station callback", Category = "Station",
            SafetyPolicy = FlowNodeSafetyPolicy.ApplyOnlyIfLast,
            Settings = new NodeSettingsDescriptor { RequiresStoppedEngine = true },
            Parameters =
            [
                new ParamDescriptor { Name = "StationKey", DisplayLabel = "Station", Order = 0, Kind = ParamKind.Literal, ClrType = typeof(string), Required = true },
                new ParamDescriptor { Name = "Action", DisplayLabel = "Action", Order = 1, Kind = ParamKind.Enum, OptionsProvider = "StationAction", Required = true },
            ],
        },
        new NodeDescriptor
        {
            NodeType = "HomeAxes", DisplayName = "Home axes", Category = "Motion",
            Parameters =
            [
                new ParamDescriptor
                {
                    Name = "Axes", DisplayLabel = "Axes", Kind = ParamKind.MultiSelect,
                    StaticOptions =
                    [
                        Axis("X", "Axis 1 - X", "Limit", "Negative", 20.0),
                        Axis("Y", "Axis 2 - Y", "Limit", "Negative", 20.0),
                        Axis("Z", "Axis 3 - Z", "Index", "Positive", 5.0),
                        Axis("T", "Axis 4 - Theta", "Index", "Positive", 10.0),
                    ],
                },
            ],
        },
        new NodeDescriptor
        {
            NodeType = "MoveToPoint", DisplayName = "Move to point", Category = "Motion",
            Parameters =
            [
                new ParamDescriptor { Name = "Point", DisplayLabel = "Point", Order = 0, Kind = ParamKind.Resource, Resource = "Point", ClrType = typeof(ResourceValue), Required = true },
                new ParamDescriptor { Name = "SpeedPercent", DisplayLabel = "Speed", Order = 1, Kind = ParamKind.Literal, ClrType = typeof(double), Min = 1, Max = 100, Step = 5, Unit = "%", DefaultValue = 100.0 },
            ],
        },
        new NodeDescriptor
        {
            NodeType = "CaptureImage", DisplayName = "Capture image", Category = "Vision",
            Parameters = [new ParamDescriptor { Name = "Camera", DisplayLabel = "Camera", Kind = ParamKind.Resource, Resource = "Camera", ClrType = typeof(ResourceValue), Required = true }],
        },
        new NodeDescriptor
        {
            NodeType = "RecipeSteps", DisplayName = "Recipe steps", Category = "Process",
            Parameters = [new ParamDescriptor { Name = "Steps", DisplayLabel = "Steps", Kind = ParamKind.Auto, ClrType = typeof(List<RecipeStep>) }],
        },
        new NodeDescriptor
        {
            NodeType = "CommSend", DisplayName = "Send message", Category = "Communication",
            Parameters =
            [
                new ParamDescriptor { Name = "Channel", DisplayLabel = "Channel", Order = 0, Kind = ParamKind.Enum, OptionsProvider = "CommChannel", Required = true },
                new ParamDescriptor { Name = "Message", DisplayLabel = "Message", Order = 1, Kind = ParamKind.Literal, ClrType = typeof(string) },
            ],
        },
        new NodeDescriptor
        {
            NodeType = "RawPlcWrite", DisplayName = "Raw PLC write", Category = "Communication",
            Parameters =
            [
                new ParamDescriptor { Name = "Channel", DisplayLabel = "PLC", Order = 0, Kind = ParamKind.Enum, OptionsProvider = "CommChannel", Required = true },
                new ParamDescriptor { Name = "Address", DisplayLabel = "Address", Order = 1, Kind = ParamKind.Literal, ClrType = typeof(string), Required = true },
                new ParamDescriptor { Name = "Value", DisplayLabel = "Value", Order = 2, Kind = ParamKind.Literal, ClrType = typeof(int) },
            ],
        },
    ];

    private static ParamOptionInfo Axis(string value, string label, string homeMode, string direction, double velocity) => new()
    {
        Value = value,
        Label = label,
        Metadata = new Dictionary<string, object?>
        {
            ["HomeMode"] = homeMode,
            ["HomeDirection"] = direction,
            ["HomeVelocityMmPerSec"] = velocity,
        },
    };
}
