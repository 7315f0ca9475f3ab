/*
 * Shapes a node can be drawn with; each node view model parses its descriptor's shape name into
 * one of them.
 */
namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>节点在画布上的绘制形状。</summary>
public enum FlowNodeShape
{
    Standard,
    Terminal,
    Decision,
    SubFlow,
    Comment,
    ParallelGroup,
}
