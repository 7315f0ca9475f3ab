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
}
