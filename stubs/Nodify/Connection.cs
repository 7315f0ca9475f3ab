// Stand-in for Nodify's Connection: a bezier curve drawn from Source to Target.
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Nodify;

public class Connection : Shape
{
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(Point), typeof(Connection),
        new FrameworkPropertyMetadata(default(Point), FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty TargetProperty = DependencyProperty.Register(
        nameof(Target), typeof(Point), typeof(Connection),
        new FrameworkPropertyMetadata(default(Point), FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
        nameof(IsSelected), typeof(bool), typeof(Connection));

    static Connection()
    {
        StrokeProperty.OverrideMetadata(typeof(Connection), new FrameworkPropertyMetadata(Brushes.SteelBlue));
        StrokeThicknessProperty.OverrideMetadata(typeof(Connection), new FrameworkPropertyMetadata(2.0));
    }

    public Point Source
    {
        get => (Point)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public Point Target
    {
        get => (Point)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    /// <summary>Set by the editor while the connection's item is in its SelectedConnections.</summary>
    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    /// <summary>
    /// Only a plain bezier is built here, with no arrowhead and no source or target offsets, all of
    /// which Nodify's Connection also draws.
    /// </summary>
    protected override Geometry DefiningGeometry
    {
        get
        {
            Point source = Source, target = Target;
            double offset = Math.Abs(target.X - source.X) / 2;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(source, isFilled: false, isClosed: false);
                context.BezierTo(new Point(source.X + offset, source.Y), new Point(target.X - offset, target.Y), target,
                    isStroked: true, isSmoothJoin: false);
            }
            geometry.Freeze();
            return geometry;
        }
    }
}
