/*
 * Supplies the action choices for station action parameters. The list is always
 * StationActionKeys.TransferSixPhaseAndReset. The node's station only changes the description
 * text, which names the station when its key matches one in the current project.
 */
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Flow.Editor.Wpf.Services;

/// <summary>
/// 注册 "StationAction"：流程回调节点的动作参数。
/// </summary>
[Singleton<IParamOptionsProvider>]
public sealed class StationActionOptionsProvider : IParamOptionsProvider
{
    private readonly IFlowWorkspace _editorService;

    public StationActionOptionsProvider(IFlowWorkspace editorService) => _editorService = editorService;

    public string Name => "StationAction";

    public IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query)
    {
        var stationKey = StationParamResolver.ResolveStationKey(query.NodeInstance);
        // A missing key, no current project or no matching station leaves station null, and the
        // description then falls back to a fixed text.
        var station = FindStation(stationKey);
        var actions = StationActionKeys.TransferSixPhaseAndReset;
        return actions
            .Select(action => new ParamOptionInfo
            {
                Value = action.ToString(),
                Label = StationParamResolver.GetActionLabel(action),
                Description = station is null ? "固定工站动作" : $"{station.Name} · {StationParamResolver.GetActionLabel(action)}"
            })
            .ToArray();
    }

    private FlowStation? FindStation(string? stationKey)
    {
        if (string.IsNullOrWhiteSpace(stationKey)) return null;
        // Keys compare case-insensitively, and the first matching station is used.
        return _editorService.CurrentProject?.Stations.FirstOrDefault(station =>
            string.Equals(station.StationKey, stationKey, StringComparison.OrdinalIgnoreCase));
    }
}
