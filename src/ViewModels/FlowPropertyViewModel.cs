/*
 * Exposes a flow's name and description to the property panel when no node is selected. Each
 * setter writes the model first and skips values equal to the current one. A rename calls the
 * renamed callback, and a description edit calls the changed callback.
 */
using SDM.Flow.Models;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>
/// 未选中节点时属性面板显示的流程属性；改名另行通知（编辑器刷新工程树与标签）。
/// </summary>
public sealed class FlowPropertyViewModel : ObservableObject
{
    private readonly FlowDef _flow;
    private readonly Action _changed;
    private readonly Action _renamed;

    public FlowPropertyViewModel(FlowDef flow, Action changed, Action renamed)
    {
        _flow = flow;
        _changed = changed;
        _renamed = renamed;
    }

    public string Name
    {
        get => _flow.Name;
        set
        {
            // Blank names are rejected. The stored name is trimmed, but the equality check uses
            // the untrimmed input. So " A " over "A" stores "A" and still raises the rename.
            if (string.IsNullOrWhiteSpace(value) || _flow.Name == value) return;
            _flow.Name = value.Trim();
            OnPropertyChanged();
            _renamed();
        }
    }

    public string? Description
    {
        get => _flow.Description;
        set
        {
            if (_flow.Description == value) return;
            _flow.Description = value;
            OnPropertyChanged();
            _changed();
        }
    }
}
