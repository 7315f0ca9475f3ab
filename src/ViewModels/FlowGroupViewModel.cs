/*
 * Wraps a group box's model so the canvas can move and select it. Location writes straight into
 * the model and then calls the change callback supplied by the owner. Title and size are read-only
 * pass-throughs, and IsSelected is view state that is not stored in the model.
 */
using System.Windows;
using SDM.Flow.Models;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>
/// 画布上框住一组节点的分组框，读写流程模型中的 <see cref="FlowGroupDef"/>。
/// </summary>
public sealed class FlowGroupViewModel : ObservableObject
{
    private readonly Action _changed;
    private bool _isSelected;

    public FlowGroupViewModel(FlowGroupDef def, Action changed)
    {
        Def = def;
        _changed = changed;
    }

    public FlowGroupDef Def { get; }
    public string Title => Def.Title;
    public double Width => Def.Width;
    public double Height => Def.Height;

    public Point Location
    {
        get => new(Def.X, Def.Y);
        set
        {
            Def.X = value.X;
            Def.Y = value.Y;
            OnPropertyChanged();
            _changed();
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
