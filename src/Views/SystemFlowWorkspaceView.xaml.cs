/*
 * Lets dragged flow ids be dropped onto state nodes. DragOver offers a Link effect only over
 * editable nodes, and Drop passes the Guid to the DeviceBehaviorViewModel data context so it can
 * bind the flow.
 */
using System.Windows;
using Plugin.Flow.Editor.Wpf.ViewModels;
using SDM.UI.Foundation;

namespace Plugin.Flow.Editor.Wpf.Views;
/// <summary>
/// SystemFlowWorkspaceView 系统流程工作区视图。
/// <para>
/// 系统级 DAG 流程图可视化编辑器视图。
/// </para>
/// </summary>
public partial class SystemFlowWorkspaceView : ThemedUserControl
{
    /// <summary>
    /// 初始化工作区视图。
    /// </summary>
    public SystemFlowWorkspaceView()
        => InitializeComponent();

    /// <summary>工程树拖来的流程可放到动作状态上。</summary>
    private void OnStateNodeDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent("StateFlowBindingFlowId")
            && sender is FrameworkElement { DataContext: DeviceStateNodeViewModel { IsBindingEditable: true } }
            ? DragDropEffects.Link
            : DragDropEffects.None;
        // The event is marked handled even when the drop is refused, so handlers further up the
        // tree cannot overwrite the effect set here.
        e.Handled = true;
    }

    /// <summary>把拖放的流程绑定到状态。</summary>
    private void OnStateNodeDrop(object sender, DragEventArgs e)
    {
        if (DataContext is DeviceBehaviorViewModel vm
            && sender is FrameworkElement { DataContext: DeviceStateNodeViewModel node }
            && e.Data.GetData("StateFlowBindingFlowId") is Guid flowId)
        {
            // Handled follows the result of TrySetBinding, so a refused binding leaves the drop
            // unhandled.
            e.Handled = vm.TrySetBinding(node, flowId);
        }
    }
}
