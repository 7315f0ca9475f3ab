/*
 * Abstract view-model base for one node parameter. It exposes the descriptor's key, order and
 * flags, and derives the localized label, group and description each time they are read. Edits are
 * reported through a write-back callback keyed by parameter name.
 */
using SDM.Flow.Abstractions.Metadata;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

public abstract class ParamItemBase : ObservableObject
{
    private bool _isVisible = true;
    protected readonly Action<string, object?> WriteBack;

    protected ParamItemBase(ParamDescriptor descriptor, Action<string, object?> writeBack)
    {
        Descriptor = descriptor;
        WriteBack = writeBack;
    }

    public ParamDescriptor Descriptor { get; }

    public string Key => Descriptor.Name;

    public string Label => FlowLocalization.ParamLabel(Descriptor);

    public string Group => FlowLocalization.ParamGroup(Descriptor);

    public int Order => Descriptor.Order;

    public string? Description => FlowLocalization.ParamDescription(Descriptor);

    public bool IsReadOnly => Descriptor.ReadOnly;

    public bool IsRequired => Descriptor.Required;

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public abstract object? GetCurrentValue();

    /// <summary>
    /// Subclasses call this after an edit. It sends the descriptor name with the subclass's current
    /// value, and does nothing when no callback was given.
    /// </summary>
    protected void NotifyChange() => WriteBack?.Invoke(Key, GetCurrentValue());

    /// <summary>
    /// Raises change notifications for the three localized properties, so bindings read them again
    /// after a culture switch.
    /// </summary>
    public virtual void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(Group));
        OnPropertyChanged(nameof(Description));
    }
}
