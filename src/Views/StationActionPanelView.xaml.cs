using System.Windows;
using System.Windows.Controls;
using SDM.UI.Foundation;

namespace Plugin.Flow.Editor.Wpf.Views;

/// <summary>
/// StationActionPanelView.xaml 的交互逻辑。
/// <para>
/// 站点动作编辑面板。
/// </para>
/// </summary>
public partial class StationActionPanelView : ThemedUserControl
{
    /// <summary>
    /// 初始化站点动作编辑面板视图。
    /// </summary>
    public StationActionPanelView()
        => InitializeComponent();
}
