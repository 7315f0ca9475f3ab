/*
 * Runs the node settings dialog as an edit-and-commit cycle on a copy of a canvas node. Open
 * builds a context holding a working copy of the node and shows a modal window whose view model
 * edits that copy. On acceptance it checks validation, lets the view model write its fields into
 * the copy, and then calls Commit. Commit compares the copy's parameters with the node's and hands
 * them to the canvas only when they differ, so confirming an unchanged dialog records no undo
 * step.
 */
using System.Collections;
using System.Windows;
using Plugin.Flow.Editor.Wpf.ViewModels;
using Plugin.Flow.Editor.Wpf.ViewModels.NodeSettings;
using Plugin.Flow.Editor.Wpf.Views.NodeSettings;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Debugging;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Localization;

namespace Plugin.Flow.Editor.Wpf.Services.NodeSettings;

/// <summary>
/// 节点设置对话框的平台公用逻辑：建立工作副本会话与上下文，显示对话框，确认后把工作副本参数提交到画布节点。
/// </summary>
public sealed class FlowNodeSettingsUi
{
    private readonly IFlowNodeRegistry _nodeRegistry;
    private readonly IFlowDebugger? _debugger;
    private readonly IConditionGroupCatalog? _conditionGroupCatalog;

    /// <summary>
    /// Only the registry is required. Without a debugger the engine state reads as Stopped, and the
    /// condition group catalog is passed to each dialog view model as it is, null included.
    /// </summary>
    public FlowNodeSettingsUi(IFlowNodeRegistry nodeRegistry, IFlowDebugger? debugger = null, IConditionGroupCatalog? conditionGroupCatalog = null)
    {
        _nodeRegistry = nodeRegistry;
        _debugger = debugger;
        _conditionGroupCatalog = conditionGroupCatalog;
    }

    /// <summary>为节点建立工作副本会话；引擎状态取自调试器，无调试器时为 Stopped。</summary>
    public FlowNodeSettingsContext CreateContext(FlowCanvasViewModel canvas, FlowNodeViewModel node) => new()
    {
        Canvas = canvas,
        OriginalNode = node,
        Session = new FlowNodeEditSession { Original = node, WorkingCopy = node.CreateWorkingCopy() },
        Descriptor = _nodeRegistry.Find(node.NodeType),
        EngineState = _debugger?.EngineState ?? FlowEngineState.Stopped,
    };

    /// <summary>显示设置对话框；确认时提交并返回 true，取消时节点不变。</summary>
    public bool Open(FlowCanvasViewModel canvas, FlowNodeViewModel node)
    {
        var context = CreateContext(canvas, node);
        var viewModel = new FlowNodeSettingsDialogViewModel(context, _conditionGroupCatalog);
        var editor = new FlowNodeSettingsEditor
        {
            Content = new FlowNodeSettingsDialogView { DataContext = viewModel },
            Options = new FlowNodeSettingsDialogOptions
            {
                Title = string.Format(Loc.T("Flow.NodeSettingsTitle", "节点设置 - {0}"), node.Name),
            },
            Validate = viewModel.Validate,
            BeforeCommit = viewModel.ApplyToWorkingCopy,
        };
        var window = new ThemedWindow
        {
            Title = editor.Options.Title,
            Width = editor.Options.Width,
            Height = editor.Options.Height,
            ResizeMode = editor.Options.ResizeModeEnabled ? ResizeMode.CanResize : ResizeMode.NoResize,
            Content = editor.Content,
            Owner = Application.Current?.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // Setting DialogResult on a window shown with ShowDialog closes the window and becomes
        // ShowDialog's return value, so the view model ends the dialog by calling RequestClose
        // with true or false.
        viewModel.RequestClose = accepted => window.DialogResult = accepted;
        // A window closed without acceptance, or a validator reporting IsValid false, returns
        // before the node is touched. A missing Validate delegate yields null here and is treated
        // as valid.
        if (window.ShowDialog() != true || editor.Validate?.Invoke().IsValid == false)
            return false;

        // ApplyToWorkingCopy runs first so the working copy holds the dialog's values when Commit
        // compares it.
        editor.BeforeCommit?.Invoke();
        Commit(context);
        return true;
    }

    /// <summary>把工作副本的参数提交到画布上的原节点（标记未保存并记一步撤销）。</summary>
    public void Commit(FlowNodeSettingsContext context)
    {
        var working = context.Session.WorkingCopy.Parameters;
        var original = context.OriginalNode.Parameters;
        // Example: original {A: 1, B: list [1, 2]} and working {A: 1, B: a new list [1, 2]} have
        // equal counts, and SameValue matches B item by item. HasChanges therefore stays false,
        // and ReplaceParameters, with its undo step, is skipped.
        context.Session.HasChanges = working.Count != original.Count
            || working.Any(pair => !original.TryGetValue(pair.Key, out var value) || !SameValue(value, pair.Value));
        if (context.Session.HasChanges)
            context.Canvas.ReplaceParameters(context.OriginalNode, working);
    }

    /// <summary>相等，或同为集合（非字符串）且各项依次相等。</summary>
    private static bool SameValue(object? original, object? working) => Equals(original, working)
        || original is IEnumerable first and not string && working is IEnumerable second and not string
            && first.Cast<object?>().SequenceEqual(second.Cast<object?>());
}
