// Stand-in for Syncfusion's SfTreeView: a WPF TreeView over TreeViewNodes built from a hierarchical ItemsSource.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Syncfusion.UI.Xaml.TreeView.Engine;
using WpfTreeView = System.Windows.Controls.TreeView;

namespace Syncfusion.UI.Xaml.TreeView;

public class SfTreeView : Control
{
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(IEnumerable), typeof(SfTreeView), new PropertyMetadata(null, OnStructureChanged));

    public static readonly DependencyProperty ChildPropertyNameProperty = DependencyProperty.Register(
        nameof(ChildPropertyName), typeof(string), typeof(SfTreeView), new PropertyMetadata(null, OnStructureChanged));

    public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(
        nameof(ItemTemplate), typeof(DataTemplate), typeof(SfTreeView));

    private readonly List<INotifyCollectionChanged> _watched = new();
    private bool _restoreFocus;

    static SfTreeView()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SfTreeView), new FrameworkPropertyMetadata(typeof(SfTreeView)));
        TemplateProperty.OverrideMetadata(typeof(SfTreeView), new FrameworkPropertyMetadata(CreateTemplate()));
    }

    public SfTreeView()
    {
        AddHandler(WpfTreeView.SelectedItemChangedEvent, new RoutedPropertyChangedEventHandler<object>(OnInnerSelectedItemChanged));
        AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(OnItemExpanded));
        AddHandler(TreeViewItem.CollapsedEvent, new RoutedEventHandler(OnItemCollapsed));
        AddHandler(TreeViewItem.SelectedEvent, new RoutedEventHandler(OnItemSelected));
    }

    public event EventHandler<ItemSelectionChangedEventArgs>? SelectionChanged;
    public event EventHandler<ItemDoubleTappedEventArgs>? ItemDoubleTapped;
    /// <summary>
    /// These events are raised only after the item has already expanded or collapsed, and nothing
    /// can cancel them; Syncfusion's SfTreeView raises them beforehand and lets a handler set
    /// Cancel to stop the change.
    /// </summary>
    public event EventHandler<NodeExpandingCollapsingEventArgs>? NodeExpanding;
    public event EventHandler<NodeExpandingCollapsingEventArgs>? NodeCollapsing;

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public string? ChildPropertyName
    {
        get => (string?)GetValue(ChildPropertyNameProperty);
        set => SetValue(ChildPropertyNameProperty, value);
    }

    public DataTemplate? ItemTemplate
    {
        get => (DataTemplate?)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public ObservableCollection<TreeViewNode> Nodes { get; } = new();

    protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.ChangedButton == MouseButton.Left
            && FindAncestor<TreeViewItem>(InputHitTest(e.GetPosition(this)) as DependencyObject) is { Header: TreeViewNode node } item
            && Owns(item))
        {
            ItemDoubleTapped?.Invoke(this, new ItemDoubleTappedEventArgs { Node = node });
        }
    }

    // Reports selection by the user only, as SfTreeView does: a click or a key focuses the item it selects, while a
    // selection set through the items' IsSelected is not reported.
    private void OnInnerSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (!Owns(e.OriginalSource) || Keyboard.FocusedElement is not TreeViewItem { Header: var focused } || focused != e.NewValue)
            return;
        var args = new ItemSelectionChangedEventArgs();
        if (e.NewValue is TreeViewNode { Content: { } content })
            args.AddedItems.Add(content);
        SelectionChanged?.Invoke(this, args);
    }

    // After a rebuild that took the focused item away, the item selected again takes the focus.
    private void OnItemSelected(object sender, RoutedEventArgs e)
    {
        if (!_restoreFocus || e.OriginalSource is not TreeViewItem item || !Owns(item))
            return;
        _restoreFocus = false;
        Dispatcher.BeginInvoke(new Action(() => item.Focus()), DispatcherPriority.Loaded);
    }

    private void OnItemExpanded(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is TreeViewItem { Header: TreeViewNode node } item && Owns(item))
            NodeExpanding?.Invoke(this, new NodeExpandingCollapsingEventArgs { Node = node });
    }

    private void OnItemCollapsed(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is TreeViewItem { Header: TreeViewNode node } item && Owns(item))
            NodeCollapsing?.Invoke(this, new NodeExpandingCollapsingEventArgs { Node = node });
    }

    private static void OnStructureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((SfTreeView)d).Rebuild();

    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (CheckAccess())
            Rebuild();
        else
            Dispatcher.BeginInvoke(new Action(Rebuild));
    }

    // Rebuilds every node; nodes whose Content is the same object keep their IsExpanded.
    private void Rebuild()
    {
        _restoreFocus |= FocusManager.GetFocusedElement(FocusManager.GetFocusScope(this)) is Visual focused && IsAncestorOf(focused);
        var expanded = new HashSet<object>(ReferenceEqualityComparer.Instance);
        CollectExpanded(Nodes, expanded);

        foreach (var collection in _watched)
            collection.CollectionChanged -= OnSourceCollectionChanged;
        _watched.Clear();

        Nodes.Clear();
        foreach (var node in BuildNodes(ItemsSource, expanded))
            Nodes.Add(node);
    }

    private List<TreeViewNode> BuildNodes(IEnumerable? items, HashSet<object> expanded)
    {
        var nodes = new List<TreeViewNode>();
        if (items == null)
            return nodes;

        if (items is INotifyCollectionChanged observable)
        {
            observable.CollectionChanged += OnSourceCollectionChanged;
            _watched.Add(observable);
        }

        foreach (object? item in items)
        {
            var node = new TreeViewNode { Content = item, IsExpanded = item != null && expanded.Contains(item) };
            foreach (var child in BuildNodes(GetChildren(item), expanded))
                node.ChildNodes.Add(child);
            nodes.Add(node);
        }
        return nodes;
    }

    private IEnumerable? GetChildren(object? item)
    {
        string? name = ChildPropertyName;
        if (item == null || string.IsNullOrEmpty(name))
            return null;
        return item.GetType().GetProperty(name)?.GetValue(item) as IEnumerable;
    }

    private static void CollectExpanded(IEnumerable<TreeViewNode> nodes, HashSet<object> expanded)
    {
        foreach (var node in nodes)
        {
            if (node.IsExpanded && node.Content != null)
                expanded.Add(node.Content);
            CollectExpanded(node.ChildNodes, expanded);
        }
    }

    // True when the nearest SfTreeView above the element is this one (ignores nested tree views in templates).
    private bool Owns(object? element) => FindAncestor<SfTreeView>(element as DependencyObject) == this;

    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element != null && element is not T)
            element = element is Visual or Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        return element as T;
    }

    private static ControlTemplate CreateTemplate()
    {
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(TreeViewNode.Content)));
        presenter.SetBinding(ContentPresenter.ContentTemplateProperty, new Binding(nameof(ItemTemplate))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(SfTreeView), 1),
        });
        var nodeTemplate = new HierarchicalDataTemplate
        {
            ItemsSource = new Binding(nameof(TreeViewNode.ChildNodes)),
            VisualTree = presenter,
        };

        var containerStyle = new Style(typeof(TreeViewItem));
        containerStyle.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty,
            new Binding(nameof(TreeViewNode.IsExpanded)) { Mode = BindingMode.TwoWay }));
        // Selection is read from and written to each item's own IsSelected property; Syncfusion's
        // SfTreeView binds no such property and keeps selection in SelectedItem and SelectedItems,
        // which this stub lacks.
        containerStyle.Setters.Add(new Setter(TreeViewItem.IsSelectedProperty,
            new Binding($"{nameof(TreeViewNode.Content)}.IsSelected") { Mode = BindingMode.TwoWay }));

        var tree = new FrameworkElementFactory(typeof(WpfTreeView));
        tree.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(Nodes)) { RelativeSource = RelativeSource.TemplatedParent });
        tree.SetValue(ItemsControl.ItemTemplateProperty, nodeTemplate);
        tree.SetValue(ItemsControl.ItemContainerStyleProperty, containerStyle);

        return new ControlTemplate(typeof(SfTreeView)) { VisualTree = tree };
    }
}
