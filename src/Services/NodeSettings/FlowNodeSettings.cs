/*
 * Carries the state for editing one flow node's settings: a session that pairs the original node
 * view model with a working copy, and a context that bundles that session with its canvas,
 * optional descriptor and engine state.
 */
using Plugin.Flow.Editor.Wpf.ViewModels;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;

namespace Plugin.Flow.Editor.Wpf.Services.NodeSettings;

public sealed class FlowNodeEditSession
{
    public required FlowNodeViewModel Original { get; init; }
    public required FlowNodeViewModel WorkingCopy { get; init; }
    public bool HasChanges { get; internal set; }
    /// <summary>
    /// Only code in this assembly can set these; the errors start as an empty array, not null.
    /// </summary>
    public IReadOnlyList<string> ValidationErrors { get; internal set; } = Array.Empty<string>();
}

public sealed class FlowNodeSettingsContext
{
    public required FlowCanvasViewModel Canvas { get; init; }
    public required FlowNodeViewModel OriginalNode { get; init; }
    public required FlowNodeEditSession Session { get; init; }
    public NodeDescriptor? Descriptor { get; init; }
    public FlowEngineState EngineState { get; init; }
}
