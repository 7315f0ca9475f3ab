// Stand-in for Nodify's ItemContainer: a node container placed on the editor canvas at Location.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Nodify;

public class ItemContainer : ContentControl
{
    public static readonly DependencyProperty LocationProperty = DependencyProperty.Register(
        nameof(Location), typeof(Point), typeof(ItemContainer),
        new FrameworkPropertyMetadata(default(Point), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnLocationChanged));

    // Shares Selector.IsSelected; raising Selected/Unselected lets the owning MultiSelector track it.
    public static readonly DependencyProperty IsSelectedProperty = Selector.IsSelectedProperty.AddOwner(
        typeof(ItemContainer),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsSelectedChanged));

    public Point Location
    {
        get => (Point)GetValue(LocationProperty);
        set => SetValue(LocationProperty, value);
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    /// <summary>
    /// Location is mapped to Canvas.Left and Canvas.Top, so this stub positions only inside a WPF
    /// Canvas; Nodify's own canvas arranges containers by Location.
    /// </summary>
    private static void OnLocationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var location = (Point)e.NewValue;
        Canvas.SetLeft((UIElement)d, location.X);
        Canvas.SetTop((UIElement)d, location.Y);
    }

    private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var container = (ItemContainer)d;
        container.RaiseEvent(new RoutedEventArgs((bool)e.NewValue ? Selector.SelectedEvent : Selector.UnselectedEvent, container));
    }
}
