/*
 * Hosts the flow editor canvas and connects its Nodify editor to a FlowCanvasViewModel taken from
 * DataContext, handling keyboard shortcuts, double-click, node drag-and-drop and the search bar.
 * Every handler re-reads DataContext and does nothing when it is not a FlowCanvasViewModel. On
 * each DataContext change the view moves its event subscriptions and the shared
 * selected-connections collection from the old view model to the new one. The camera and the
 * alignment overlay attach to the editor only once the view has loaded. EnumToBoolConverter lets
 * radio buttons bind to an enum property.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Nodify;
using Plugin.Flow.Editor.Wpf.Interactions.Gestures;
using Plugin.Flow.Editor.Wpf.Services;
using Plugin.Flow.Editor.Wpf.ViewModels;
using SDM.UI.Foundation;

namespace Plugin.Flow.Editor.Wpf.Views;

/// <summary>
/// Converts an enum property to bool for RadioButton.IsChecked binding.
/// ConvertBack returns the enum only when the source value is true, and
/// returns Binding.DoNothing otherwise.
/// </summary>
public sealed class EnumToBoolConverter : IValueConverter
{
    /// <summary>
    /// One shared instance is enough because the converter keeps no state.
    /// </summary>
    public static readonly EnumToBoolConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null || parameter == null) return false;
        // Matching is by name and ignores case, so a value of Pan with parameter "pan" gives true.
        return string.Equals(value.ToString(), parameter.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is true && parameter != null)
        {
            // Unwrapping Nullable lets a property typed as an enum? parse too; a target type that
            // is not an enum falls through to DoNothing.
            var underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (underlying.IsEnum)
                return Enum.Parse(underlying, parameter.ToString()!, ignoreCase: true);
        }
        return Binding.DoNothing;
    }
}

/// <summary>
/// Interaction logic for FlowCanvasView.xaml.
/// Simplified canvas view with Nodify editor and shared services.
/// </summary>
public partial class FlowCanvasView : ThemedUserControl
{
    /// <summary>
    /// Gets the camera from the ViewModel.
    /// </summary>
    private FlowCanvasCamera? Camera => (DataContext as FlowCanvasViewModel)?.Camera;

    /// <summary>
    /// The alignment guide layer. It has no x:Name: the generated field's type name "Plugin.Flow..." would be
    /// resolved against the Plugin.Flow.Editor.Wpf.Plugin namespace.
    /// </summary>
    private AlignmentGuideOverlay AlignmentOverlay => ((Grid)Content).Children.OfType<AlignmentGuideOverlay>().First();

    public FlowCanvasView()
    {
        InitializeComponent();

        AllowDrop = true;
        Drop += OnCanvasDrop;
        DragOver += OnCanvasDragOver;
        DragLeave += OnCanvasDragLeave;

        // Initialize SelectedConnections as observable collection for ViewModel to monitor
        Editor.SelectedConnections = new ObservableCollection<FlowConnectionViewModel>();

        // Wire selection changes
        Editor.SelectionChanged += OnEditorSelectionChanged;

        DataContextChanged += OnDataContextChanged;
        Loaded += OnViewLoaded;
        PreviewKeyDown += OnCanvasKeyDown;
        Editor.MouseDoubleClick += OnEditorDoubleClick;
    }

    /// <summary>按 "Default" 快捷键方案把按键映射为画布动作（搜索框内的输入除外）。</summary>
    private void OnCanvasKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into a TextBox, such as the search box, are left alone so that text entry is
        // not turned into canvas actions.
        if (DataContext is not FlowCanvasViewModel vm || e.OriginalSource is TextBox) return;
        // With Alt held WPF reports Key.System and puts the real key in SystemKey, so Alt+F is
        // matched as F plus the Alt modifier.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifiers must match exactly, so a binding for Ctrl+C does not fire on Ctrl+Shift+C.
        var binding = ShortcutSchemes.All["Default"].FirstOrDefault(item => item.Key == key && item.Modifiers == Keyboard.Modifiers);
        // If ExecuteGesture returns false the key stays unhandled and keeps routing to other
        // handlers.
        if (binding is not null && vm.ExecuteGesture(binding.Id))
            e.Handled = true;
    }

    private void OnEditorDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The node comes from the DataContext of the clicked element; a double-click on empty
        // canvas or on a connection does nothing.
        if (DataContext is FlowCanvasViewModel vm && (e.OriginalSource as FrameworkElement)?.DataContext is FlowNodeViewModel node)
            vm.OpenNodeSettings(node);
    }

    private void OnViewLoaded(object sender, RoutedEventArgs e)
    {
        // Camera is null while no view model is set, and then nothing is attached.
        Camera?.AttachEditor(Editor);
        AlignmentOverlay.AttachEditor(Editor);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is FlowCanvasViewModel oldVm)
        {
            oldVm.NavigateToRequested -= OnNavigateToRequested;
            oldVm.PropertyChanged -= OnCanvasPropertyChanged;
            // Clearing this stops the old view model from holding the editor's live selection
            // collection.
            oldVm.SelectedConnections = null;
        }

        if (e.NewValue is FlowCanvasViewModel vm)
        {
            vm.NavigateToRequested += OnNavigateToRequested;
            vm.PropertyChanged += OnCanvasPropertyChanged;
            vm.SelectedConnections = Editor.SelectedConnections;
        }
    }

    private void OnCanvasPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(FlowCanvasViewModel.IsSearchVisible)) return;
        if (DataContext is FlowCanvasViewModel vm && vm.IsSearchVisible)
        {
            // Focus is deferred to Input priority so the binding can first make the search box
            // visible; a collapsed TextBox cannot take focus.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void OnNavigateToRequested(Point point)
    {
        Editor.BringIntoView(point);
    }

    private void OnEditorSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Sync selected node to ViewModel
        if (DataContext is FlowCanvasViewModel vm)
        {
            // A selected item that is not a node, or an empty selection, sets SelectedNode to
            // null.
            vm.SelectedNode = Editor.SelectedItem as FlowNodeViewModel;
        }
    }

    #region Drop Handlers

    private void OnCanvasDragOver(object sender, DragEventArgs e)
    {
        // Only data carrying the "FlowNodeType" format is accepted; any other drag shows the
        // no-drop cursor.
        if (e.Data.GetDataPresent("FlowNodeType"))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;

            // Track position and enter active state
            if (DataContext is FlowCanvasViewModel vm)
            {
                vm.IsDragActive = true;
                // The position is taken in editor coordinates, so the preview follows the graph
                // under the current pan and zoom.
                var pos = Editor.GetLocationInsideEditor(e);
                vm.UpdateDropPreview(pos);
            }
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
    }

    private void OnCanvasDragLeave(object sender, DragEventArgs e)
    {
        if (DataContext is FlowCanvasViewModel vm)
        {
            // Leaving the canvas hides the preview, and the next DragOver turns it back on.
            vm.IsDragActive = false;
            vm.ClearDropPreview();
        }
    }

    private void OnCanvasDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent("FlowNodeType"))
            return;

        if (DataContext is not FlowCanvasViewModel vm)
            return;

        var typeName = (string?)e.Data.GetData("FlowNodeType");
        // A null or empty type name ends the drop before any node is added.
        if (string.IsNullOrEmpty(typeName))
            return;

        // Get drop position in editor coordinates
        var location = Editor.GetLocationInsideEditor(e);

        // Add node and get the created node reference
        var droppedNode = vm.AddNode(typeName, location.X, location.Y);

        // Insert into an existing connection if dropped near one
        if (droppedNode != null)
        {
            // The value 30 is passed as the distance limit, in editor coordinates, for finding a
            // connection to split.
            var nearConnection = vm.FindConnectionNear(location, 30);
            if (nearConnection != null)
                vm.InsertNodeOnConnection(droppedNode, nearConnection);
        }

        // WPF raises no DragLeave after a drop, so the drag state and preview are cleared here as
        // well.
        vm.IsDragActive = false;
        vm.ClearDropPreview();

        e.Handled = true;
    }
    #endregion

    #region Search Handlers

    private void OnSearchBoxInput(object sender, KeyEventArgs e)
    {
        if (DataContext is not FlowCanvasViewModel vm) return;
        // The canvas PreviewKeyDown handler skips keys from a TextBox, so Enter and Escape arrive
        // here; marking them handled keeps them from routing further.
        if (e.Key == Key.Enter)
        {
            vm.ApplySearch();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            vm.CloseSearch();
            e.Handled = true;
        }
    }

    /// <summary>
    /// These button handlers each forward to the view model and do nothing when DataContext is not
    /// a FlowCanvasViewModel.
    /// </summary>
    private void OnSearchPrev(object sender, RoutedEventArgs e)
    {
        (DataContext as FlowCanvasViewModel)?.SearchPrev();
    }

    private void OnSearchApply(object sender, RoutedEventArgs e)
    {
        (DataContext as FlowCanvasViewModel)?.ApplySearch();
    }

    private void OnSearchNext(object sender, RoutedEventArgs e)
    {
        (DataContext as FlowCanvasViewModel)?.SearchNext();
    }

    private void OnSearchClose(object sender, RoutedEventArgs e)
    {
        (DataContext as FlowCanvasViewModel)?.CloseSearch();
    }
    #endregion
}
