// Stand-in for Syncfusion's GridTextColumn and GridTemplateColumn: DataGrid columns with Syncfusion property names.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Syncfusion.UI.Xaml.Grid;

public class GridTextColumn : DataGridTextColumn
{
    private string? _mappingName;

    // Binds the cell to this property path.
    public string? MappingName
    {
        get => _mappingName;
        set
        {
            _mappingName = value;
            UpdateBinding();
        }
    }

    public string? HeaderText
    {
        get => Header?.ToString();
        set => Header = value;
    }

    public bool IsHidden
    {
        get => Visibility != Visibility.Visible;
        set => Visibility = value ? Visibility.Collapsed : Visibility.Visible;
    }

    public bool AllowEditing
    {
        get => !IsReadOnly;
        set
        {
            IsReadOnly = !value;
            UpdateBinding();
        }
    }

    // Two-way while editable; one-way when not, so read-only source properties do not throw.
    private void UpdateBinding() =>
        Binding = _mappingName == null ? null : new Binding(_mappingName) { Mode = IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay };
}

public class GridTemplateColumn : DataGridTemplateColumn
{
}
