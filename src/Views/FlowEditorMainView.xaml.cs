/*
 * Connects a flow-editor view model to the WPF controls of this view. When the DataContext
 * changes, the view moves its TreeUpdated subscription to the new view model and resets the init
 * flags, and Loaded starts the async initialization. Tree expansion is driven by the view model:
 * every node is marked expanded, then that state is copied onto the Syncfusion TreeView nodes in
 * three dispatcher passes. Expand, collapse, selection, double-tap, keyboard, tab and drag
 * gestures are passed on to view-model methods and commands. Collapsing the property panel saves
 * its width and minimum width so expanding can restore them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Syncfusion.UI.Xaml.TreeView;
using Syncfusion.UI.Xaml.TreeView.Engine;
using SDM.UI.Controls;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using Plugin.Flow.Editor.Wpf.ViewModels;

namespace Plugin.Flow.Editor.Wpf.Views;

/// <summary>
/// FlowEditorMainView code-behind — 处理 Toolbox 拖拽到画布的交互
/// </summary>
public partial class FlowEditorMainView : ThemedUserControl
{
    /// <summary>
    /// Width of the collapsed strip, and also a threshold: a column width at or below this value is
    /// never saved as the width to restore.
    /// </summary>
    private const double CollapsedPropertyWidth = 28d;

    /// <summary>
    /// Kept so the TreeUpdated handler can be detached from the same instance, and compared after
    /// an await to ignore results for a view model that was replaced meanwhile.
    /// </summary>
    private FlowEditorViewModel? _boundVm;
    private bool _initializationStarted;
    private bool _isInitialized;
    private bool _isPropertyPanelCollapsed;
    /// <summary>
    /// Default restore width, used when the column was never absolute and wider than
    /// CollapsedPropertyWidth at collapse time.
    /// </summary>
    private GridLength _expandedPropertyWidth = new(240d);
    private double _expandedPropertyMinWidth = 160d;

    public FlowEditorMainView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        IsVisibleChanged += OnIsVisibleChanged;
    }

    // ─── 生命周期隔离：DataContext 变更时重新绑定 ViewModel 事件 ───

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // 先解除旧 VM 订阅
        if (_boundVm != null)
            _boundVm.ProjectTree.TreeUpdated -= OnProjectTreeUpdated;

        // Anything that is not a FlowEditorViewModel becomes null, which leaves the view
        // unsubscribed.
        _boundVm = e.NewValue as FlowEditorViewModel;
        // Resetting lets the next Loaded initialize the new view model; a DataContext change after
        // Loaded does not start initialization by itself.
        _initializationStarted = false;
        _isInitialized = false;

        // 绑定新 VM 事件
        if (_boundVm != null)
        {
            _boundVm.ProjectTree.TreeUpdated += OnProjectTreeUpdated;
            ScheduleProjectTreeExpansion(resetViewModels: true);
        }
    }

    // ─── 异步初始化：Loaded 时触发一次，任何失败自动恢复重试 ───

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Runs before the guard, so every Loaded re-syncs tree expansion even when initialization
        // is already done.
        ScheduleProjectTreeExpansion(resetViewModels: true);

        // Skips when there is no view model, when a run is in flight, or when the run already
        // finished.
        if (_boundVm is not { } vm || _initializationStarted || _isInitialized)
            return;

        _initializationStarted = true;
        // The string is the label passed to AsyncUi.FireAndForget along with the task.
        AsyncUi.FireAndForget(() => InitializeViewModelAsync(vm), "FlowEditor.Initialize");
    }

    private async Task InitializeViewModelAsync(FlowEditorViewModel vm)
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the field reads and writes below
            // stay on the dispatcher thread.
            await vm.InitializeAsync().ConfigureAwait(true);
            if (vm == _boundVm) _isInitialized = true;
        }
        finally
        {
            // Cleared on success and on exception, so a failed run leaves both flags false and the
            // next Loaded tries again; the flags are left alone if the view model was swapped
            // during the await.
            if (vm == _boundVm) _initializationStarted = false;
        }
    }

    // ─── 恢复可见时重新同步工程树展开状态 ───

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            ScheduleProjectTreeExpansion(resetViewModels: true);
        }
    }

    private void OnProjectTreeUpdated()
    {
        ScheduleProjectTreeExpansion(resetViewModels: true);
    }

    // ─── 工程树渲染：ViewModel 是结构来源，首渲染多轮同步展开状态 ───

    private void ScheduleProjectTreeExpansion(bool resetViewModels)
    {
        if (resetViewModels)
            ExpandAllProjectTreeViewModels();

        // Three passes at Loaded, ContextIdle and ApplicationIdle priority, which run in that
        // order. This catches TreeView nodes that are generated after the earlier passes; a node
        // whose state already matches is not touched.
        Dispatcher.BeginInvoke(new Action(SyncTreeExpansionState), DispatcherPriority.Loaded);
        Dispatcher.BeginInvoke(new Action(SyncTreeExpansionState), DispatcherPriority.ContextIdle);
        Dispatcher.BeginInvoke(new Action(SyncTreeExpansionState), DispatcherPriority.ApplicationIdle);
    }

    private void ExpandAllProjectTreeViewModels()
    {
        if (_boundVm is null) return;
        foreach (var root in _boundVm.ProjectTree.Roots)
            ExpandTreeNodeViewModel(root);
    }

    /// <summary>
    /// Marks the node and all of its descendants expanded, depth-first.
    /// </summary>
    private static void ExpandTreeNodeViewModel(TreeNodeViewModel node)
    {
        node.IsExpanded = true;
        foreach (var child in node.Children)
            ExpandTreeNodeViewModel(child);
    }

    private void SyncTreeExpansionState()
    {
        foreach (var treeViewNode in ProjectTreeView.Nodes)
            SyncNodeExpansion(treeViewNode);
    }

    private void SyncNodeExpansion(TreeViewNode treeViewNode)
    {
        // Skips nodes whose content is not a TreeNodeViewModel and nodes already in the right
        // state.
        if (treeViewNode.Content is TreeNodeViewModel vmNode
            && vmNode.IsExpanded != treeViewNode.IsExpanded)
        {
            treeViewNode.IsExpanded = vmNode.IsExpanded;
        }

        // ChildNodes is checked for null before recursing.
        if (treeViewNode.ChildNodes != null)
        {
            foreach (var child in treeViewNode.ChildNodes)
                SyncNodeExpansion(child);
        }
    }

    // ─── 属性面板折叠：保持工具面板与属性列之间的分割条可控制 ───

    private void OnTogglePropertyPanel(object sender, RoutedEventArgs e)
    {
        SetPropertyPanelCollapsed(!_isPropertyPanelCollapsed);
    }

    private void SetPropertyPanelCollapsed(bool collapsed)
    {
        if (collapsed == _isPropertyPanelCollapsed)
            return;

        if (collapsed)
        {
            // Only an absolute width wider than the strip is remembered. Star or Auto widths keep
            // the previously saved value; for example, 300 is saved, but 20 is not.
            if (PropertyColumn.Width.IsAbsolute && PropertyColumn.Width.Value > CollapsedPropertyWidth)
                _expandedPropertyWidth = PropertyColumn.Width;

            // MinWidth is saved and then zeroed because a Grid column never shrinks below its
            // MinWidth; a MinWidth of 160 would override the 28 width.
            _expandedPropertyMinWidth = PropertyColumn.MinWidth;
            PropertyColumn.MinWidth = 0;
            PropertyColumn.Width = new GridLength(CollapsedPropertyWidth);
            // The splitter is hidden so the collapsed column cannot be dragged wider.
            PropertySplitter.Visibility = Visibility.Collapsed;
            PropertyExpandedContent.Visibility = Visibility.Collapsed;
            PropertyCollapsedStrip.Visibility = Visibility.Visible;
        }
        else
        {
            // Restores MinWidth before Width, so the restored width is clamped against the
            // original minimum.
            PropertyColumn.MinWidth = _expandedPropertyMinWidth;
            PropertyColumn.Width = _expandedPropertyWidth;
            PropertySplitter.Visibility = Visibility.Visible;
            PropertyExpandedContent.Visibility = Visibility.Visible;
            PropertyCollapsedStrip.Visibility = Visibility.Collapsed;
        }

        _isPropertyPanelCollapsed = collapsed;
    }

    // ─── Toolbox 节点拖拽：自定义 MouseMove 兼容触摸输入 ───

    private void OnToolboxNodeMouseMove(object sender, MouseEventArgs e)
    {
        // Any mouse move with the left button pressed starts a drag; DoDragDrop does not return
        // until the drag ends.
        if (e.LeftButton != MouseButtonState.Pressed) return;

        if (sender is not FrameworkElement element
            || element.DataContext is not NodeToolboxItemViewModel { } nodeVm)
            return;

        // The payload is the node type under the "FlowNodeType" format, offered as a Copy; a drop
        // target must ask for the same format string.
        var dataObject = new DataObject("FlowNodeType", nodeVm.NodeType);
        DragDrop.DoDragDrop(element, dataObject, DragDropEffects.Copy);
    }

    // ─── ProjectTree 节点拖拽：Flow 节点 DragDrop（兼容触摸输入） ───

    private void OnProjectTreeNodeMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        if (sender is not FrameworkElement element) return;
        // Only Flow nodes with a non-null ModelId can be dragged, and their id is offered under
        // "StateFlowBindingFlowId" as a Link.
        if (element.DataContext is not TreeNodeViewModel { NodeType: TreeNodeType.Flow, ModelId: { } flowId })
            return;

        var dataObject = new DataObject("StateFlowBindingFlowId", flowId);
        DragDrop.DoDragDrop(element, dataObject, DragDropEffects.Link);
    }

    // ─── 展开/折叠交互（双向同步 ViewModel）───

    private void OnTreeNodeExpanding(object sender, NodeExpandingCollapsingEventArgs e)
    {
        // Mirrors user expansion into the view model, so later sync passes do not undo it.
        if (e.Node?.Content is TreeNodeViewModel vmNode)
            vmNode.IsExpanded = true;
    }

    private void OnTreeNodeCollapsing(object sender, NodeExpandingCollapsingEventArgs e)
    {
        if (e.Node?.Content is TreeNodeViewModel vmNode)
            vmNode.IsExpanded = false;
    }

    /// <summary>
    /// Selects the node under a right-click in both the tree view model and the node itself, so
    /// tree commands act on the clicked node.
    /// </summary>
    private void OnTreeNodePreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not FlowEditorViewModel vm)
            return;

        if (sender is not FrameworkElement element || element.DataContext is not TreeNodeViewModel node)
            return;

        vm.ProjectTree.OnNodeSelected(node);
        node.IsSelected = true;
    }

    // ─── 树节点选中回传 ───

    private void OnTreeSelectionChanged(object? sender, ItemSelectionChangedEventArgs e)
    {
        if (DataContext is not FlowEditorViewModel vm)
            return;

        // Null when the change added no TreeNodeViewModel, and that null is still passed on to
        // OnNodeSelected.
        TreeNodeViewModel? node = e.AddedItems?.OfType<TreeNodeViewModel>().FirstOrDefault();

        vm.ProjectTree.OnNodeSelected(node);
    }

    // ─── 从 ProjectTree 打开 Flow / 编辑变量 ───

    private void OnTreeItemDoubleTapped(object? sender, ItemDoubleTappedEventArgs e)
    {
        if (DataContext is not FlowEditorViewModel vm)
            return;

        if (e.Node?.Content is not TreeNodeViewModel node)
            return;

        // Flow nodes are selected, variable nodes open an editor, and any other type starts a
        // rename if the node and command both allow it.
        switch (node.NodeType)
        {
            case TreeNodeType.Flow:
                vm.ProjectTree.OnNodeSelected(node);
                break;

            case TreeNodeType.VariableGroup:
            case TreeNodeType.Variable:
            case TreeNodeType.LocalVariableRoot:
            case TreeNodeType.LocalVariableGroup:
            case TreeNodeType.LocalVariable:
                OpenTreeNode(vm, node);
                break;

            default:
                if (node.CanRename && vm.ProjectTree.RenameCommand.CanExecute(null))
                    vm.ProjectTree.RenameCommand.Execute(null);
                break;
        }
    }

    // ─── ProjectTree 快捷键（复制/粘贴/删除/重命名/创建副本）───

    private void OnTreeKeyDown(object sender, KeyEventArgs e)
    {
        HandleTreeKeyDown(e);
    }

    /// <summary>
    /// Internal so key events can be routed here from outside the tree's own KeyDown handler.
    /// </summary>
    internal void HandleTreeKeyDown(KeyEventArgs e)
    {
        if (DataContext is not FlowEditorViewModel vm)
            return;

        var tree = vm.ProjectTree;

        switch (e.Key)
        {
            // F2 — 重命名
            case Key.F2:
                if (tree.RenameCommand.CanExecute(null)) tree.RenameCommand.Execute(null);
                // Marked handled even when the command cannot run, so F2 and Delete do not go on
                // to other handlers.
                e.Handled = true;
                break;

            // Delete — 删除
            case Key.Delete:
                if (tree.DeleteCommand.CanExecute(null)) tree.DeleteCommand.Execute(null);
                e.Handled = true;
                break;

            // Ctrl+C — 复制
            case Key.C:
                // Requires Control alone; with Ctrl+Shift, or with no modifier, the method returns
                // without handling the key.
                if (Keyboard.Modifiers != ModifierKeys.Control) return;
                if (tree.CopyCommand.CanExecute(null)) tree.CopyCommand.Execute(null);
                e.Handled = true;
                break;

            // Ctrl+V — 粘贴
            case Key.V:
                if (Keyboard.Modifiers != ModifierKeys.Control) return;
                if (tree.PasteCommand.CanExecute(null)) tree.PasteCommand.Execute(null);
                e.Handled = true;
                break;

            // Ctrl+D — 复制副本
            case Key.D:
                if (Keyboard.Modifiers != ModifierKeys.Control) return;
                if (tree.DuplicateCommand.CanExecute(null)) tree.DuplicateCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    // ─── 标签页交互（点击选中 / 中键关闭）───

    private void OnTabClicked(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: EditorTabViewModel tab }
            && DataContext is FlowEditorViewModel vm)
        {
            vm.ActiveTab = tab;
        }
    }

    /// <summary>
    /// A middle click closes the tab under the pointer and stops the event; other buttons are
    /// ignored here.
    /// </summary>
    private void OnTabMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle
            && sender is FrameworkElement { DataContext: EditorTabViewModel tab }
            && DataContext is FlowEditorViewModel vm)
        {
            vm.CloseTab(tab);
            e.Handled = true;
        }
    }

    // ─── 编辑器打开动作：变量子树打开对应编辑器 ───

    internal static void OpenTreeNode(FlowEditorViewModel vm, TreeNodeViewModel node)
    {
        // Global variable nodes are matched by StableKey, and local variable nodes use their
        // ModelId as the flow id.
        switch (node.NodeType)
        {
            case TreeNodeType.VariableGroup:
            case TreeNodeType.Variable:
                TryOpenVariableScope(vm, node);
                break;

            case TreeNodeType.LocalVariableGroup:
            case TreeNodeType.LocalVariable:
                if (node.ModelId is { } flowId)
                    vm.OpenLocalVariableEditor(flowId);
                break;

            case TreeNodeType.LocalVariableRoot:
                // The root opens the local variables of its first child; a root with no children,
                // or whose first child has no ModelId, opens nothing.
                var firstFlow = node.Children.FirstOrDefault();
                if (firstFlow?.ModelId is { } firstFlowId)
                    vm.OpenLocalVariableEditor(firstFlowId);
                break;
        }
    }

    /// <summary>
    /// Maps a StableKey to a global variable editor scope. OpenTreeNode ignores the returned flag.
    /// </summary>
    private static bool TryOpenVariableScope(FlowEditorViewModel vm, TreeNodeViewModel node)
    {
        if (string.IsNullOrWhiteSpace(node.StableKey))
            return false;

        if (node.StableKey == "variables/root")
        {
            vm.OpenGlobalVariableEditor(GlobalVariableScope.All);
            return true;
        }

        if (node.StableKey == "variables/editable")
        {
            vm.OpenGlobalVariableEditor(GlobalVariableScope.Writable);
            return true;
        }

        if (node.StableKey == "variables/system")
        {
            vm.OpenGlobalVariableEditor(GlobalVariableScope.ReadOnly);
            return true;
        }

        if (node.StableKey == "variables/group/editable/ungrouped")
        {
            // Loc.T is given a key and a fallback text for the group title.
            vm.OpenGlobalVariableEditorForGroup(GlobalVariableGroupKeys.Ungrouped, Loc.T("Flow.Ungrouped", "未分组"), GlobalVariableScope.Writable);
            return true;
        }

        if (node.StableKey == "variables/group/system/ungrouped")
        {
            vm.OpenGlobalVariableEditorForGroup(GlobalVariableGroupKeys.Ungrouped, Loc.T("Flow.Ungrouped", "未分组"), GlobalVariableScope.ReadOnly);
            return true;
        }

        // Prefix checks come after the exact "ungrouped" keys, so those keys never reach here. For
        // example, "variables/group/editable/motion" opens group "motion" with node.Name as its
        // title.
        if (node.StableKey.StartsWith("variables/group/editable/", StringComparison.Ordinal))
        {
            var groupId = node.StableKey["variables/group/editable/".Length..];
            vm.OpenGlobalVariableEditorForGroup(groupId, node.Name, GlobalVariableScope.Writable);
            return true;
        }

        if (node.StableKey.StartsWith("variables/group/system/", StringComparison.Ordinal))
        {
            var groupId = node.StableKey["variables/group/system/".Length..];
            vm.OpenGlobalVariableEditorForGroup(groupId, node.Name, GlobalVariableScope.ReadOnly);
            return true;
        }

        return false;
    }
}
