/*
 * Resource picker for points, whose candidate list is built once at construction. With a point
 * catalog, each point becomes an entry: its key is the path, its name the display name, and a
 * missing group becomes blank. Without one, the resource catalog's items under "Point" are used,
 * or an empty list.
 */
using SDM.Core.Resources;
using SDM.Equipment.Parts;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK.ResourceContext;

namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

/// <summary>
/// 点位参数项：候选来自点位目录，无点位目录时回退到资源目录中的 "Point" 资源。
/// </summary>
public sealed class PointResourceParamItem : ResourceRefParamItem
{
    public PointResourceParamItem(
        ParamDescriptor descriptor,
        ResourceValue? initial,
        IPointCatalog? pointCatalog,
        IResources? resourceCatalog,
        IDevicePartTree? deviceTree,
        IResourceContextPanelService? contextPanelService,
        Action<string, object?> writeBack)
        : base(descriptor, initial, ListPoints(pointCatalog, resourceCatalog), writeBack)
    {
    }

    /// <summary>
    /// The ?? fallbacks apply only when a catalog is null. A point catalog with no points yields an
    /// empty list, not the resource catalog's items.
    /// </summary>
    private static IReadOnlyList<ResourceSelectionItem> ListPoints(IPointCatalog? pointCatalog, IResources? resourceCatalog) =>
        pointCatalog?.GetPoints()
            .Select(point => new ResourceSelectionItem
            {
                Path = point.Key,
                DisplayName = point.Name,
                GroupPath = point.Group ?? string.Empty,
            })
            .ToList()
        ?? resourceCatalog?.GetItems("Point")
        ?? [];
}
