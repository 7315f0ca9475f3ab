/*
 * Edits a reference to another node's output port in the current flow. Options are built once at
 * construction from the flow returned by the accessor, one per node with port Out, ordered by Y
 * then X. The stored node id and port are matched against them to preselect one. Picking an option
 * copies its node id and port into the NodeId and Port properties, whose setters raise the change
 * notification; GetCurrentValue yields null while no node is set.
 */
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;

namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

/// <summary>
/// NodeOutRef 参数项：节点输出下拉引用组合编辑。
/// </summary>
public class NodeOutRefParamItem : ParamItemBase
{
    /// <summary>
    /// Optional; without it, or when it returns null, the option list stays empty.
    /// </summary>
    private readonly Func<FlowDef?>? _flowAccessor;

    private Guid _nodeId;
    private NodeOutputOption? _selectedOption;
    private string _port = "Out";

    public IReadOnlyList<NodeOutputOption> Options { get; private set; } = Array.Empty<NodeOutputOption>();

    public NodeOutRefParamItem(
        ParamDescriptor descriptor,
        NodeOutRef? initial,
        Action<string, object?> writeBack,
        Func<FlowDef?>? flowAccessor = null) : base(descriptor, writeBack)
    {
        _flowAccessor = flowAccessor;
        // Fields are written directly, so construction raises no NotifyChange; a null initial
        // leaves an empty id and port Out.
        if (initial is not null)
        {
            _nodeId = initial.NodeId;
            _port = initial.PortName;
        }

        // Resets to the empty state; NodeId becoming Guid.Empty makes IsEmpty true and
        // GetCurrentValue return null.
        ClearCommand = new SDM.UI.Foundation.Mvvm.RelayCommand(_ =>
        {
            SelectedOption = null;
            NodeId = Guid.Empty;
            Port = "Out";
        });

        RefreshOptions();
    }

    public NodeOutputOption? SelectedOption
    {
        get => _selectedOption;
        set
        {
            if (SetProperty(ref _selectedOption, value))
            {
                // Setting the selection to null leaves NodeId and Port as they were; only
                // ClearCommand empties them.
                if (value is not null)
                {
                    NodeId = value.NodeId;
                    Port = value.PortName;
                }
                OnPropertyChanged(nameof(DisplayText));
            }
        }
    }

    public Guid NodeId
    {
        get => _nodeId;
        set
        {
            if (SetProperty(ref _nodeId, value))
            {
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(DisplayText));
                NotifyChange();
            }
        }
    }

    public string Port
    {
        get => _port;
        set
        {
            // Null is stored as "Out".
            if (SetProperty(ref _port, value ?? "Out"))
            {
                OnPropertyChanged(nameof(DisplayText));
                NotifyChange();
            }
        }
    }

    public bool IsEmpty => _nodeId == Guid.Empty;
    /// <summary>
    /// Prefers the matched option's label, otherwise the id in N format plus the port, e.g. "&lt;32
    /// hex digits&gt;.Out".
    /// </summary>
    public string DisplayText => IsEmpty ? "(未选择)" : SelectedOption?.DisplayText ?? $"{_nodeId:N}.{_port}";
    public SDM.UI.Foundation.Mvvm.RelayCommand ClearCommand { get; }

    public override object? GetCurrentValue()
    {
        if (IsEmpty)
            return null;
        return new NodeOutRef
        {
            NodeId = _nodeId,
            PortName = _port
        };
    }

    private void RefreshOptions()
    {
        Options = BuildOptions().ToList();
        // Assigns the field rather than the property, so matching triggers no NodeId or Port
        // writes; the id must be equal, the port match ignores case, and no match leaves it null.
        _selectedOption = Options.FirstOrDefault(o =>
            o.NodeId == _nodeId && string.Equals(o.PortName, _port, StringComparison.OrdinalIgnoreCase));
        OnPropertyChanged(nameof(Options));
        OnPropertyChanged(nameof(SelectedOption));
        OnPropertyChanged(nameof(DisplayText));
    }

    private IEnumerable<NodeOutputOption> BuildOptions()
    {
        var flow = _flowAccessor?.Invoke();
        if (flow is null)
            yield break;

        // Nodes with a blank name are listed under their node type.
        foreach (var node in flow.Nodes.OrderBy(n => n.Y).ThenBy(n => n.X))
        {
            // canonical 引用端口是 Out；Conditional/Trigger 的 Matched 是可选提示，
            // 避免用户看到后选择一个引擎当前不会作为节点原始输出发布的端口名。
            yield return new NodeOutputOption
            {
                NodeId = node.Id,
                NodeName = string.IsNullOrWhiteSpace(node.Name) ? node.NodeType : node.Name,
                NodeType = node.NodeType,
                PortName = "Out",
            };
        }
    }
}

/// <summary>
/// 节点输出选项。
/// </summary>
public sealed class NodeOutputOption
{
    public Guid NodeId { get; set; }
    public string NodeName { get; set; } = string.Empty;
    public string NodeType { get; set; } = string.Empty;
    public string PortName { get; set; } = "Out";
    /// <summary>
    /// E.g. a node named Move of type Motion gives "Move (Motion) · Out".
    /// </summary>
    public string DisplayText => $"{NodeName} ({NodeType}) · {PortName}";
}
