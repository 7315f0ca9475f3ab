namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>状态节点可选的流程。</summary>
public sealed record StateFlowOption(Guid FlowId, string Name);
