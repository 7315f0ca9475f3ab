// Part of the example host stand-in: in-memory flow services (workspace, node registry, debugger, channels, options-provider registry).
using System.IO;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Debugging;
using SDM.Flow.Models;

namespace ExampleHost;

/// <summary>Flow projects kept in memory by path; opening one makes it current.</summary>
public sealed class InMemoryFlowWorkspace : IFlowWorkspace
{
    private readonly Dictionary<string, FlowProject> _projects = new(StringComparer.OrdinalIgnoreCase);

    public FlowProject? CurrentProject { get; private set; }

    /// <summary>Set by <see cref="MarkDirty"/>, cleared when a project is opened.</summary>
    public bool IsDirty { get; private set; }

    /// <summary>Registers <paramref name="project"/> under <paramref name="path"/>, optionally as the current project.</summary>
    public void Add(string path, FlowProject project, bool makeCurrent = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(project);
        _projects[path] = project;
        if (makeCurrent) CurrentProject = project;
    }

    public Task<FlowProject> OpenProjectAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !_projects.TryGetValue(path, out var project))
            return Task.FromException<FlowProject>(new FileNotFoundException($"No flow project is registered at '{path}'.", path));

        CurrentProject = project;
        IsDirty = false;
        return Task.FromResult(project);
    }

    public void MarkDirty() => IsDirty = true;
}

/// <summary>A fixed set of node descriptors, looked up by node type regardless of case.</summary>
public sealed class InMemoryFlowNodeRegistry : IFlowNodeRegistry
{
    private readonly List<NodeDescriptor> _all = [];
    private readonly Dictionary<string, NodeDescriptor> _byType = new(StringComparer.OrdinalIgnoreCase);

    public InMemoryFlowNodeRegistry(IEnumerable<NodeDescriptor> descriptors)
    {
        foreach (var descriptor in descriptors)
        {
            if (!_byType.TryAdd(descriptor.NodeType, descriptor))
                throw new ArgumentException($"Node type '{descriptor.NodeType}' is listed twice.", nameof(descriptors));
            _all.Add(descriptor);
        }
    }

    public IReadOnlyList<NodeDescriptor> GetAll() => _all;

    public NodeDescriptor? Find(string nodeType) =>
        nodeType is not null && _byType.TryGetValue(nodeType, out var descriptor) ? descriptor : null;
}

/// <summary>The host's storage path service; the editor only needs one to exist.</summary>
public sealed class FlowStoragePathService : IFlowStoragePathService
{
}

/// <summary>Breakpoints kept in memory; the engine of the demo stays stopped.</summary>
public sealed class InMemoryFlowDebugger : IFlowDebugger
{
    private readonly HashSet<(Guid FlowId, Guid NodeId)> _breakpoints = [];

    public FlowEngineState EngineState => FlowEngineState.Stopped;

    public bool ToggleBreakpoint(Guid flowId, Guid nodeId)
    {
        lock (_breakpoints)
        {
            if (_breakpoints.Remove((flowId, nodeId))) return false;
            _breakpoints.Add((flowId, nodeId));
            return true;
        }
    }

    public bool HasBreakpoint(Guid flowId, Guid nodeId)
    {
        lock (_breakpoints) return _breakpoints.Contains((flowId, nodeId));
    }
}

/// <summary>The PLC or communication channels the host knows.</summary>
public sealed class InMemoryChannelService(IEnumerable<CommChannelInfo> channels) : IPlcNodeService, ICommNodeService
{
    private readonly CommChannelInfo[] _channels = channels.ToArray();

    public IEnumerable<CommChannelInfo> GetChannels() => _channels;
}

/// <summary>Finds the registered options providers by name, regardless of case; a later provider of the same name wins.</summary>
public sealed class ParamOptionsProviderRegistry : IParamOptionsProviderRegistry
{
    private readonly Dictionary<string, IParamOptionsProvider> _byName = new(StringComparer.OrdinalIgnoreCase);

    public ParamOptionsProviderRegistry(IEnumerable<IParamOptionsProvider> providers)
    {
        foreach (var provider in providers)
        {
            if (!string.IsNullOrWhiteSpace(provider.Name)) _byName[provider.Name] = provider;
        }
    }

    public IParamOptionsProvider? Resolve(string name) =>
        name is not null && _byName.TryGetValue(name, out var provider) ? provider : null;
}
