/*
 * Centres the canvas viewport of one attached NodifyEditor on a point or node, either at once or
 * through an eased animation. It also keeps a follow flag that other code can toggle and listen
 * to. AttachEditor must run first; until then, focus requests do nothing. FocusOnNode turns a node
 * into its centre point and passes that to FocusOnPoint.
 */
using System.Windows;
using System.Windows.Media.Animation;
using Nodify;
using Plugin.Flow.Editor.Wpf.ViewModels;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Flow.Editor.Wpf.Services;

/// <summary>
/// 画布相机服务。由 FlowCanvasView 绑定 NodifyEditor 实例，
/// 供外部模块通过 Singleton 请求执行镜头跟随或定位。
/// </summary>
[Singleton]
public sealed class FlowCanvasCamera
{
    /// <summary>
    /// Set only by AttachEditor; a later call replaces the earlier editor.
    /// </summary>
    private NodifyEditor? _editor;
    private bool _isFollowing;

    /// <summary>
    /// 当前是否处于镜头跟随模式。
    /// </summary>
    public bool IsFollowing => _isFollowing;

    /// <summary>
    /// 跟随状态变化时触发。
    /// </summary>
    public event Action<bool>? FollowStateChanged;

    public void AttachEditor(NodifyEditor editor)
    {
        _editor = editor;
    }

    /// <summary>
    /// 开启跟随模式。
    /// </summary>
    public void StartFollow()
    {
        // Repeated calls do not raise FollowStateChanged again; StopFollow follows the same rule.
        if (_isFollowing) return;
        _isFollowing = true;
        FollowStateChanged?.Invoke(true);
    }

    /// <summary>
    /// 关闭跟随模式。
    /// </summary>
    public void StopFollow()
    {
        if (!_isFollowing) return;
        _isFollowing = false;
        FollowStateChanged?.Invoke(false);
    }

    /// <summary>
    /// 将视口定位到指定坐标，使目标点居中。
    /// </summary>
    public void FocusOnPoint(Point nodeCenter, TimeSpan duration)
    {
        if (_editor is not { } editor) return;

        var viewSize = editor.ViewportSize;
        // ViewportLocation is the top-left corner, so half the viewport size is subtracted. For
        // example, a centre of (500, 300) with an 800 by 600 viewport gives (100, 0).
        double targetX = nodeCenter.X - viewSize.Width / 2;
        double targetY = nodeCenter.Y - viewSize.Height / 2;

        var target = new Point(targetX, targetY);

        // Durations of one millisecond or less jump straight to the target with no animation.
        if (duration.TotalMilliseconds <= 1)
        {
            editor.ViewportLocation = target;
            return;
        }

        var animation = new PointAnimation
        {
            From = editor.ViewportLocation,
            To = target,
            Duration = duration,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };

        // FillBehavior.Stop drops the animated value when the animation ends, so the target is
        // written here as the local value to keep the viewport where it landed.
        animation.Completed += (_, _) => editor.ViewportLocation = target;

        editor.BeginAnimation(NodifyEditor.ViewportLocationProperty, animation);
    }

    /// <summary>
    /// 将视口定位到指定节点，使节点居中。
    /// </summary>
    public void FocusOnNode(FlowNodeViewModel? node, TimeSpan duration)
    {
        if (node is null) return;
        // A node at (100, 40) with Width 160 and Height 60 centres on (180, 70).
        var nodeCenter = new Point(node.X + FlowNodeViewModel.Width / 2, node.Y + FlowNodeViewModel.Height / 2);
        FocusOnPoint(nodeCenter, duration);
    }
}
