// Stand-in for Syncfusion's TreeViewNode: one node of an SfTreeView wrapping a data item.
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Syncfusion.UI.Xaml.TreeView.Engine;

public class TreeViewNode : INotifyPropertyChanged
{
    private bool _isExpanded;

    public event PropertyChangedEventHandler? PropertyChanged;

    public object? Content { get; set; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
                return;
            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }

    public ObservableCollection<TreeViewNode> ChildNodes { get; } = new();
}
