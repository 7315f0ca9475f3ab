/*
 * Computes the endpoints of a state-diagram transition line once, at construction, shifted
 * sideways by an offset, plus a label midpoint. Afterwards only the recent-transition flag changes
 * and notifies the view.
 */
using SDM.Equipment.States;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>
/// 两个状态之间的转换线（中心到中心）；往返两条线按 offset 向两侧错开。
/// </summary>
public sealed class DeviceStateConnectionViewModel : ObservableObject
{
    private bool _isRecentTransition;

    public DeviceStateConnectionViewModel(DeviceStateNodeViewModel source, DeviceStateNodeViewModel target, string trigger, double offset)
    {
        Source = source;
        Target = target;
        Trigger = trigger;
        double dx = target.X - source.X, dy = target.Y - source.Y;
        // The length is at least 1, so two states at the same position cause no division by zero.
        var length = Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
        // 法线取不随方向翻转的一侧（按 dx > 0，竖线按 dy > 0 的方向计算），往返两条线才按 offset 的正负分开。
        var side = dx < 0 || dx == 0 && dy < 0 ? -offset : offset;
        // Example with offset 10: source (0, 0) to target (300, 0) gives dx 300, side 10 and
        // normal (0, 10). The reverse line gives dx -300, side -10 and again normal (0, 10), so
        // two lines with the same offset overlap.
        double normalX = -dy / length * side, normalY = dx / length * side;
        // Endpoints sit at X, Y plus half the node size, that is 120 and 75.
        X1 = source.X + DeviceStateNodeViewModel.Width / 2 + normalX;
        Y1 = source.Y + DeviceStateNodeViewModel.Height / 2 + normalY;
        X2 = target.X + DeviceStateNodeViewModel.Width / 2 + normalX;
        Y2 = target.Y + DeviceStateNodeViewModel.Height / 2 + normalY;
    }

    public DeviceStateNodeViewModel Source { get; }
    public DeviceStateNodeViewModel Target { get; }
    public EquipmentState From => Source.State;
    public EquipmentState To => Target.State;
    public string Trigger { get; }
    public double X1 { get; }
    public double Y1 { get; }
    public double X2 { get; }
    public double Y2 { get; }
    public double LabelX => (X1 + X2) / 2;
    public double LabelY => (Y1 + Y2) / 2;

    /// <summary>最近发生（或正在进行）的转换。</summary>
    public bool IsRecentTransition
    {
        get => _isRecentTransition;
        set => SetProperty(ref _isRecentTransition, value);
    }
}
