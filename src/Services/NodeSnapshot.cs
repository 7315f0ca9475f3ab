namespace Plugin.Flow.Editor.Wpf.Services;

/// <summary>复制时节点的快照（参数为浅拷贝）。</summary>
public sealed record NodeSnapshot(
    Guid OriginalId,
    string NodeType,
    string Name,
    double X,
    double Y,
    Dictionary<string, object?> Parameters);

/// <summary>复制时两个被复制节点之间连线的快照。</summary>
public sealed record ConnectionSnapshot(Guid SourceId, string SourcePort, Guid TargetId, string TargetPort);
