/*
 * Picks one entry from a resource list and stores it as a resource reference. The public
 * constructor reads candidates from the resource catalog for the descriptor's resource kind, while
 * derived items pass their own list. The path is kept as text, and ClearCommand empties it through
 * the normal setter so the change is notified.
 */
using System.Windows.Input;
using SDM.Core.Resources;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Plugin.SDK.ResourceContext;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

/// <summary>
/// 资源引用参数项：从资源目录中选择一项，以 ResourceValue(Descriptor.Resource, Path) 形态持久化。
/// </summary>
public class ResourceRefParamItem : ParamItemBase
{
    private string _path;

    public ResourceRefParamItem(
        ParamDescriptor descriptor,
        ResourceValue? initial,
        IResources? resourceCatalog,
        IResourceContextPanelService? contextPanelService,
        Action<string, object?> writeBack)
        : this(descriptor, initial, resourceCatalog?.GetItems(descriptor.Resource ?? string.Empty) ?? [], writeBack)
    {
    }

    protected ResourceRefParamItem(
        ParamDescriptor descriptor,
        ResourceValue? initial,
        IReadOnlyList<ResourceSelectionItem> options,
        Action<string, object?> writeBack) : base(descriptor, writeBack)
    {
        Options = options;
        // A null initial value or a null path starts as an empty path.
        _path = initial?.Path ?? string.Empty;
        ClearCommand = new RelayCommand(() => Path = string.Empty);
    }

    public IReadOnlyList<ResourceSelectionItem> Options { get; }

    public string Path
    {
        get => _path;
        set
        {
            if (SetProperty(ref _path, value ?? string.Empty))
                NotifyChange();
        }
    }

    public ICommand ClearCommand { get; }

    /// <summary>
    /// Whitespace-only paths also count as empty. Otherwise the value pairs the descriptor's
    /// resource kind, or empty if it has none, with the path.
    /// </summary>
    public override object? GetCurrentValue() => string.IsNullOrWhiteSpace(_path)
        ? ResourceValue.Empty
        : ResourceValue.Of(Descriptor.Resource ?? string.Empty, _path);
}
