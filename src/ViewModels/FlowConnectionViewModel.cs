/*
 * Represents a drawn link between two node view models and keeps its end points in step with them.
 * Anchors are computed on each read from the nodes' current positions and the fixed node size, so
 * nothing is cached. The constructor subscribes to both nodes' change notifications, and anchor
 * changes are re-raised whenever a node reports a new Location. DistanceTo serves hit testing, and
 * Detach must be called on removal so the nodes' events stop referencing the connection.
 */
using System.ComponentModel;
using System.Windows;
using SDM.Flow.Models;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>
/// 两个节点之间的连线：源节点底部中点到目标节点顶部中点。
/// </summary>
public sealed class FlowConnectionViewModel : ObservableObject
{
    public FlowConnectionViewModel(FlowConnectionDef def, FlowNodeViewModel source, FlowNodeViewModel target)
    {
        Def = def;
        Source = source;
        Target = target;
        source.PropertyChanged += OnNodeMoved;
        target.PropertyChanged += OnNodeMoved;
    }

    public FlowConnectionDef Def { get; }
    public FlowNodeViewModel Source { get; }
    public FlowNodeViewModel Target { get; }
    /// <summary>
    /// The source anchor is the bottom centre of the source node. With Width 264 and Height 160, a
    /// node at (100, 50) gives (232, 210).
    /// </summary>
    public double SourceX => Source.X + FlowNodeViewModel.Width / 2;
    public double SourceY => Source.Y + FlowNodeViewModel.Height;
    public double TargetX => Target.X + FlowNodeViewModel.Width / 2;
    public double TargetY => Target.Y;
    public Point SourceAnchor => new(SourceX, SourceY);
    public Point TargetAnchor => new(TargetX, TargetY);

    /// <summary>点到连线线段的距离。</summary>
    public double DistanceTo(double x, double y)
    {
        double dx = TargetX - SourceX, dy = TargetY - SourceY;
        var lengthSquared = dx * dx + dy * dy;
        // t is the point's projection onto the segment, as a fraction of its length. It is clamped
        // to [0, 1], so points beyond either end measure to that end point. A zero-length segment
        // uses t = 0 to avoid dividing by zero. Example: segment (0,0)-(0,100) and point (30,50)
        // give t = 0.5 and distance 30.
        var t = lengthSquared == 0 ? 0 : Math.Clamp(((x - SourceX) * dx + (y - SourceY) * dy) / lengthSquared, 0, 1);
        return Math.Sqrt(Math.Pow(x - (SourceX + t * dx), 2) + Math.Pow(y - (SourceY + t * dy), 2));
    }

    /// <summary>连线删除后解除对两端节点的订阅。</summary>
    public void Detach()
    {
        Source.PropertyChanged -= OnNodeMoved;
        Target.PropertyChanged -= OnNodeMoved;
    }

    private void OnNodeMoved(object? sender, PropertyChangedEventArgs e)
    {
        // Only Location moves the anchors, so other node notifications such as IsSelected are
        // ignored. The node's SetPosition raises Location on every real move.
        if (e.PropertyName != nameof(FlowNodeViewModel.Location)) return;
        OnPropertyChanged(nameof(SourceAnchor));
        OnPropertyChanged(nameof(TargetAnchor));
    }
}
