/*
 * Holds the nodes, connections, source station id and flow-variable reference map of the last copy
 * so that a later paste can read them. SetContent replaces all four together and then raises
 * Changed. Warning lets paste code pass messages on through RaiseWarning.
 */
using Plugin.Flow.Editor.Wpf.ViewModels;

namespace Plugin.Flow.Editor.Wpf.Services;

public sealed class FlowNodeClipboard
{
    /// <summary>
    /// This stays false until SetContent supplies a non-empty node list.
    /// </summary>
    public bool HasContent => Nodes.Count > 0;

    public event EventHandler? Changed;

    /// <summary>
    /// 粘贴时的提示通道，经由此事件把提示文案回传给业务模块。
    /// </summary>
    public event EventHandler<string>? Warning;

    /// <summary>在粘贴清洗发生时调用，向上转发提示文案。</summary>
    internal void RaiseWarning(string message) => Warning?.Invoke(this, message);

    /// <summary>
    /// 记录本次复制时的源工站 Id。
    /// </summary>
    internal Guid? SourceStationId { get; private set; }

    /// <summary>
    /// 记录本次复制时的流程变量引用映射。
    /// </summary>
    internal IReadOnlyDictionary<string, string> FlowVariableRefs { get; private set; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    internal void SetContent(
        List<NodeSnapshot> nodes,
        List<ConnectionSnapshot> connections,
        Guid? sourceStationId,
        Dictionary<string, string> flowVariableRefs)
    {
        Nodes = nodes;
        Connections = connections;
        SourceStationId = sourceStationId;
        FlowVariableRefs = flowVariableRefs;
        // Changed is raised only after every field is assigned, so handlers see a consistent
        // snapshot. An empty node list still raises it and leaves HasContent false.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal IReadOnlyList<NodeSnapshot> Nodes { get; private set; } = Array.Empty<NodeSnapshot>();
    internal IReadOnlyList<ConnectionSnapshot> Connections { get; private set; } = Array.Empty<ConnectionSnapshot>();
}
