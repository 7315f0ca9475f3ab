// Stand-in for Syncfusion's SfDataGrid: a WPF DataGrid raising Syncfusion-style cell edit events.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace Syncfusion.UI.Xaml.Grid;

public class SfDataGrid : DataGrid
{
    // Wraps every column header's content in a GridHeaderCellControl.
    private static readonly Style HeaderStyle = CreateHeaderStyle();

    private bool _cellEditCommitted;

    static SfDataGrid()
    {
        CurrentCellProperty.OverrideMetadata(typeof(SfDataGrid), new FrameworkPropertyMetadata(null, CoerceCurrentCell));
    }

    public SfDataGrid()
    {
        AutoGenerateColumns = false;
        ColumnHeaderStyle = HeaderStyle;
    }

    public event EventHandler<CurrentCellBeginEditEventArgs>? CurrentCellBeginEdit;
    public event EventHandler<CurrentCellEndEditEventArgs>? CurrentCellEndEdit;

    protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
    {
        var args = new CurrentCellBeginEditEventArgs { Cancel = e.Cancel };
        CurrentCellBeginEdit?.Invoke(this, args);
        e.Cancel = args.Cancel;
        base.OnBeginningEdit(e);
    }

    protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
    {
        base.OnCellEditEnding(e);
        _cellEditCommitted = !e.Cancel && e.EditAction == DataGridEditAction.Commit;
    }

    // Raised once the commit has written the edited value to the row item, while the edited row is still current. The row
    // edit is committed afterwards too, as SfDataGrid has no row-level edit transaction and handlers may reload the rows.
    protected override void OnExecutedCommitEdit(ExecutedRoutedEventArgs e)
    {
        base.OnExecutedCommitEdit(e);
        if (!_cellEditCommitted)
            return;
        _cellEditCommitted = false;
        CurrentCellEndEdit?.Invoke(this, new CurrentCellEndEditEventArgs());
        Dispatcher.BeginInvoke(new Action(() => CommitEdit(DataGridEditingUnit.Row, true)));
    }

    // SfDataGrid ends the cell edit before the current row moves; the WPF grid moves the current row first, then commits.
    private static object CoerceCurrentCell(DependencyObject d, object value)
    {
        var grid = (SfDataGrid)d;
        if (((DataGridCellInfo)value).Item != grid.CurrentItem)
            grid.CommitEdit(DataGridEditingUnit.Row, true);
        return value;
    }

    private static Style CreateHeaderStyle()
    {
        var cell = new FrameworkElementFactory(typeof(GridHeaderCellControl));
        cell.SetBinding(ContentControl.ContentProperty, new Binding());
        var style = new Style(typeof(DataGridColumnHeader));
        style.Setters.Add(new Setter(ContentControl.ContentTemplateProperty, new DataTemplate { VisualTree = cell }));
        return style;
    }
}

public class CurrentCellBeginEditEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

public class CurrentCellEndEditEventArgs : EventArgs
{
}
