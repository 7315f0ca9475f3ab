/*
 * Holds one node of a tree view: the constructor fixes the type, name, stable key and optional id,
 * children are appended through Add, and the expanded and selected flags raise change
 * notifications so bound views can drive them both ways.
 */
using System.Collections.ObjectModel;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>工程树节点。</summary>
public sealed class TreeNodeViewModel : ObservableObject
{
    private bool _isExpanded;
    private bool _isSelected;

    public TreeNodeViewModel(TreeNodeType nodeType, string name, string stableKey, Guid? modelId = null)
    {
        NodeType = nodeType;
        Name = name;
        StableKey = stableKey;
        ModelId = modelId;
    }

    public TreeNodeType NodeType { get; }
    public string Name { get; }

    /// <summary>跨重建不变的节点键（变量范围/分组由它决定打开哪个编辑器）。</summary>
    public string StableKey { get; }

    /// <summary>工站、流程或局部变量所属流程的 Id。</summary>
    public Guid? ModelId { get; }

    public ObservableCollection<TreeNodeViewModel> Children { get; } = [];

    /// <summary>
    /// Only station and flow nodes can be renamed; every other node type gives false.
    /// </summary>
    public bool CanRename => NodeType is TreeNodeType.Station or TreeNodeType.Flow;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Returns the appended child, so tree-building code can go on adding that child's own children
    /// in one expression.
    /// </summary>
    internal TreeNodeViewModel Add(TreeNodeViewModel child)
    {
        Children.Add(child);
        return child;
    }
}
