// Stand-in for Syncfusion's SfDataGrid: a WPF DataGrid raising Syncfusion-style cell edit events.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Syncfusion.UI.Xaml.Grid;

public class SfDataGrid : DataGrid
{
    // Wraps every column header's content in a GridHeaderCellControl.
    private static readonly Style HeaderStyle = CreateHeaderStyle();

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
        // Deferred so the edited value has been written to the row item when handlers run; the row edit is
        // committed too, as SfDataGrid has no row-level edit transaction and handlers may reload the rows.
        if (!e.Cancel && e.EditAction == DataGridEditAction.Commit)
            Dispatcher.BeginInvoke(new Action(() =>
            {
                CommitEdit(DataGridEditingUnit.Row, true);
                CurrentCellEndEdit?.Invoke(this, new CurrentCellEndEditEventArgs());
            }));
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
