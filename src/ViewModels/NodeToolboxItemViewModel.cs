namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>工具箱中的一种节点，拖到画布时携带 <see cref="NodeType"/>。</summary>
public sealed record NodeToolboxItemViewModel(string NodeType, string DisplayName);
