using SDM.UI.Foundation;

namespace Plugin.Flow.Editor.Wpf.Views;

/// <summary>
/// VacChamberActionPanelView.xaml 的交互逻辑。
/// <para>
/// 真空腔室动作编辑面板。
/// </para>
/// </summary>
public partial class VacChamberActionPanelView : ThemedUserControl
{
    /// <summary>
    /// 初始化真空腔室动作编辑面板视图。
    /// </summary>
    public VacChamberActionPanelView()
    {
        InitializeComponent();
    }
}
