/*
 * Code-behind that only loads the node settings dialog's XAML.
 */
using SDM.UI.Foundation;

namespace Plugin.Flow.Editor.Wpf.Views.NodeSettings;

/// <summary>
/// 节点设置对话框内容视图（DataContext 为 FlowNodeSettingsDialogViewModel）。
/// </summary>
public partial class FlowNodeSettingsDialogView : ThemedUserControl
{
    public FlowNodeSettingsDialogView()
        => InitializeComponent();
}
