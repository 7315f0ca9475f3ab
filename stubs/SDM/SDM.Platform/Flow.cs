// Stand-in for the SDM flow SDK: node metadata, parameter values, flow models and the services the editor calls.
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;

namespace SDM.Flow.Abstractions
{
    public enum FlowEngineState
    {
        Stopped,
        Running,
        Paused,
        Faulted,
    }

    public enum FlowNodeSafetyPolicy
    {
        None,
        ApplyOnlyIfLast,
        AlwaysApply,
    }

    /// <summary>The open flow project of the workbench.</summary>
    public interface IFlowWorkspace
    {
        FlowProject? CurrentProject { get; }

        /// <summary>Opens the project stored at <paramref name="path"/> and makes it current.</summary>
        Task<FlowProject> OpenProjectAsync(string path);

        /// <summary>Marks the current project as changed and not yet saved.</summary>
        void MarkDirty();
    }

    public interface IFlowNodeRegistry
    {
        IReadOnlyList<NodeDescriptor> GetAll();
        NodeDescriptor? Find(string nodeType);
    }

    public interface IFlowStoragePathService
    {
    }

    public sealed class CommChannelInfo
    {
        public string ChannelKey { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
    }

    public interface IPlcNodeService
    {
        IEnumerable<CommChannelInfo> GetChannels();
    }

    public interface ICommNodeService
    {
        IEnumerable<CommChannelInfo> GetChannels();
    }

    public interface ICommService
    {
    }
}

namespace SDM.Flow.Abstractions.Metadata
{
    public enum ParamKind
    {
        Auto,
        Literal,
        Enum,
        MultiSelect,
        Choice,
        Resource,
        NodeOutRef,
        Expression,
        ParamValue,
    }

    public sealed class ParamOptionInfo
    {
        public string Value { get; init; } = string.Empty;
        public string? Label { get; init; }
        public string? Description { get; init; }
        public IReadOnlyDictionary<string, object?>? Metadata { get; init; }
        public string DisplayLabel => string.IsNullOrWhiteSpace(Label) ? Value : Label;
    }

    public sealed class ParamDescriptor
    {
        public required string Name { get; init; }
        public string? DisplayLabel { get; init; }
        public string? Group { get; init; }
        public string? Description { get; init; }
        public int Order { get; init; }
        public bool ReadOnly { get; init; }
        public bool Required { get; init; }
        public ParamKind Kind { get; init; }
        public Type ClrType { get; init; } = typeof(string);
        /// <summary>Resource kind of a resource parameter ("Variable", "FlowVariable", "Point" ...).</summary>
        public string? Resource { get; init; }
        public IReadOnlyList<ParamOptionInfo>? StaticOptions { get; init; }
        /// <summary>Name of the <see cref="IParamOptionsProvider"/> that lists the options.</summary>
        public string? OptionsProvider { get; init; }
        public Type? TargetType { get; init; }
        public string? TargetTypeFrom { get; init; }
        public string? EmptyLabel { get; init; }
        public double? Min { get; init; }
        public double? Max { get; init; }
        public double? Step { get; init; }
        public string? Unit { get; init; }
        public object? DefaultValue { get; init; }
    }

    public sealed class NodeSettingsDescriptor
    {
        public bool RequiresStoppedEngine { get; init; }
    }

    public sealed class NodeDescriptor
    {
        public required string NodeType { get; init; }
        public string DisplayName { get; init; } = string.Empty;
        public string Category { get; init; } = string.Empty;
        /// <summary>Drawing shape name (Standard, Terminal, Decision, SubFlow, Comment, ParallelGroup).</summary>
        public string? Shape { get; init; }
        public FlowNodeSafetyPolicy SafetyPolicy { get; init; }
        public IReadOnlyList<ParamDescriptor> Parameters { get; init; } = [];
        public NodeSettingsDescriptor? Settings { get; init; }
    }

    public sealed class ParamOptionsQuery
    {
        public object? NodeInstance { get; init; }
        public ParamDescriptor? Parameter { get; init; }
    }

    public interface IParamOptionsProvider
    {
        string Name { get; }
        IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query);
    }

    public interface IParamOptionsProviderRegistry
    {
        IParamOptionsProvider? Resolve(string name);
    }

    public interface INodeMetadataCatalog
    {
    }
}

namespace SDM.Flow.Abstractions.Values
{
    /// <summary>A parameter value other than a plain literal; <see cref="None"/> is the empty value.</summary>
    public class ParamValue
    {
        public static readonly ParamValue None = new();
        public virtual bool IsEmpty => true;
    }

    public sealed class ResourceValue : ParamValue
    {
        public static readonly ResourceValue Empty = new();
        public string ResourceId { get; init; } = string.Empty;
        public string Path { get; init; } = string.Empty;
        public override bool IsEmpty => string.IsNullOrWhiteSpace(Path);
        public static ResourceValue Of(string resourceId, string path) => new() { ResourceId = resourceId, Path = path };
    }

    public sealed class NodeOutRef : ParamValue
    {
        public Guid NodeId { get; init; }
        public string PortName { get; init; } = "Out";
        public override bool IsEmpty => NodeId == Guid.Empty;
    }

    public sealed class ExpressionValue : ParamValue
    {
        public string Text { get; init; } = string.Empty;
        public override bool IsEmpty => string.IsNullOrWhiteSpace(Text);
    }
}

namespace SDM.Flow.Models
{
    public sealed class FlowProject
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public int Version { get; set; } = 1;
        public List<FlowStation> Stations { get; init; } = [];

        public FlowDef? FindFlow(Guid flowId) =>
            Stations.SelectMany(station => station.Flows).FirstOrDefault(flow => flow.Id == flowId);
    }

    public sealed class FlowStation
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string StationKey { get; init; } = string.Empty;
        public List<FlowDef> Flows { get; init; } = [];
        /// <summary>Station-wide variable groups, visible to every flow of the station.</summary>
        public List<FlowVariableGroup> LocalVariables { get; init; } = [];
    }

    public sealed class FlowVariableGroup
    {
        public string Name { get; set; } = string.Empty;
        public List<FlowVariable> Variables { get; init; } = [];
    }

    public sealed class FlowVariable
    {
        public string Name { get; set; } = string.Empty;
        public string DataType { get; set; } = "string";
        public object? Value { get; set; }
        public object? DefaultValue { get; set; }
        public string? Description { get; set; }
    }

    public sealed class FlowDef
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public List<FlowNodeDef> Nodes { get; init; } = [];
        public List<FlowConnectionDef> Connections { get; init; } = [];
        public List<FlowGroupDef> Groups { get; init; } = [];
        /// <summary>The flow's own variables by name.</summary>
        public Dictionary<string, FlowVariable> LocalVariables { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class FlowNodeDef
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string NodeType { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public double X { get; set; }
        public double Y { get; set; }
        public Dictionary<string, object?> Parameters { get; init; } = new(StringComparer.Ordinal);
    }

    public sealed class FlowConnectionDef
    {
        public Guid SourceNodeId { get; set; }
        public string SourcePort { get; set; } = "Out";
        public Guid TargetNodeId { get; set; }
        public string TargetPort { get; set; } = "In";
    }

    public sealed class FlowGroupDef
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Title { get; set; } = string.Empty;
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>The transfer actions a station answers to in a flow callback.</summary>
    public enum StationActionKey
    {
        PrepareTake,
        Take,
        TakeDone,
        PreparePut,
        Put,
        PutDone,
        Reset,
    }

    public static class StationActionKeys
    {
        /// <summary>The six transfer phases followed by Reset.</summary>
        public static readonly IReadOnlyList<StationActionKey> TransferSixPhaseAndReset = Enum.GetValues<StationActionKey>();

        public static string ToDisplayName(StationActionKey action) => action switch
        {
            StationActionKey.PrepareTake => "取料准备",
            StationActionKey.Take => "取料",
            StationActionKey.TakeDone => "取料完成",
            StationActionKey.PreparePut => "放料准备",
            StationActionKey.Put => "放料",
            StationActionKey.PutDone => "放料完成",
            _ => "复位",
        };
    }
}

namespace SDM.Flow.Debugging
{
    public interface IFlowDebugger
    {
        FlowEngineState EngineState { get; }

        /// <summary>Sets or clears a breakpoint on a node; returns whether it is set afterwards.</summary>
        bool ToggleBreakpoint(Guid flowId, Guid nodeId);

        bool HasBreakpoint(Guid flowId, Guid nodeId);
    }
}

namespace SDM.Flow.Runtime
{
    public interface IStateFlowRunner
    {
    }
}

namespace SDM.Flow.Shared.Model
{
    public sealed class NodeParameterItem
    {
    }
}
