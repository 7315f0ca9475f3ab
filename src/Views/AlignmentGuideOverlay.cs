/*
 * Draws dashed guide lines over a Nodify canvas. AttachEditor makes selection, mouse-move and
 * key-up events on the editor force a re-render, and OnRender asks the editor's
 * FlowCanvasViewModel for guides and maps each one to screen coordinates.
 */
using System.Windows;
using System.Windows.Media;
using Nodify;
using Plugin.Flow.Editor.Wpf.Algorithms;
using Plugin.Flow.Editor.Wpf.ViewModels;

namespace Plugin.Flow.Editor.Wpf.Views;

/// <summary>
/// 画布上方的对齐参考线层：当前节点中心与其他节点中心对齐时画出横/竖参考线。
/// </summary>
public sealed class AlignmentGuideOverlay : FrameworkElement
{
    private static readonly Pen GuidePen = CreatePen();
    private NodifyEditor? _editor;

    public void AttachEditor(NodifyEditor editor)
    {
        // Attaching the same editor again is a no-op, so its handlers are not subscribed twice.
        if (ReferenceEquals(_editor, editor)) return;
        _editor = editor;
        editor.SelectionChanged += (_, _) => InvalidateVisual();
        editor.PreviewMouseMove += (_, _) => InvalidateVisual();
        editor.PreviewKeyUp += (_, _) => InvalidateVisual();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_editor?.DataContext is not FlowCanvasViewModel canvas) return;
        var zoom = _editor.ViewportZoom;
        var origin = _editor.ViewportLocation;
        foreach (var (axis, position) in canvas.GetAlignmentGuides())
        {
            if (axis == GuideAxis.Horizontal)
            {
                // Subtracts the viewport origin, then scales by zoom. Example: a guide at 300,
                // origin 100, zoom 1.5 draws at 300 px.
                var y = (position - origin.Y) * zoom;
                drawingContext.DrawLine(GuidePen, new Point(0, y), new Point(ActualWidth, y));
            }
            else
            {
                var x = (position - origin.X) * zoom;
                drawingContext.DrawLine(GuidePen, new Point(x, 0), new Point(x, ActualHeight));
            }
        }
    }

    private static Pen CreatePen()
    {
        var pen = new Pen(Brushes.DeepPink, 1) { DashStyle = DashStyles.Dash };
        // Freezing lets every overlay share this one static pen.
        pen.Freeze();
        return pen;
    }
}
