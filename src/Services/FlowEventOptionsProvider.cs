/*
 * Offers the custom event names already set on send-event nodes in the same canvas as the queried
 * node as choices for event parameters. It reads each node's Parameters dictionary and returns
 * localized labels. It returns nothing when the query's node is not a flow node view model or has
 * no owner canvas.
 */
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;
using Plugin.Flow.Editor.Wpf.ViewModels;

namespace Plugin.Flow.Editor.Wpf.Services;

[Singleton<IParamOptionsProvider>]
public sealed class FlowEventOptionsProvider : IParamOptionsProvider
{
    public string Name => "FlowEvent";

    public IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query)
    {
        if (query.NodeInstance is not FlowNodeViewModel node || node.OwnerCanvas == null)
            return Array.Empty<ParamOptionInfo>();

        // NodeType matches case-insensitively, but EventName must be exactly "Custom". Names are
        // trimmed before ordinal de-duplication, so " A" and "A" merge while "a" and "A" stay
        // separate.
        return node.OwnerCanvas.Nodes
            .Where(item => string.Equals(item.NodeType, "SendEvent", StringComparison.OrdinalIgnoreCase))
            .Where(item => item.Parameters.TryGetValue("EventName", out var raw)
                && string.Equals(raw?.ToString(), "Custom", StringComparison.Ordinal))
            .Select(item => item.Parameters.TryGetValue("CustomEventName", out var name) ? name?.ToString() : null)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.CurrentCulture)
            .Select(name => new ParamOptionInfo
            {
                Value = name,
                Label = string.Format(Loc.T("Flow.EventOptionCustom", "自定义：{0}"), name),
                Description = Loc.T("Flow.EventOptionCustomDescription", "当前流程发送事件节点中已配置的自定义事件")
            })
            .ToArray();
    }
}
