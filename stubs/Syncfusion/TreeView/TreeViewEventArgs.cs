// Stand-in for Syncfusion's SfTreeView event argument types.
using Syncfusion.UI.Xaml.TreeView.Engine;

namespace Syncfusion.UI.Xaml.TreeView;

public class ItemSelectionChangedEventArgs : EventArgs
{
    public IList<object> AddedItems { get; } = new List<object>();
}

public class ItemDoubleTappedEventArgs : EventArgs
{
    public TreeViewNode? Node { get; init; }
}

public class NodeExpandingCollapsingEventArgs : EventArgs
{
    public TreeViewNode? Node { get; init; }
}
