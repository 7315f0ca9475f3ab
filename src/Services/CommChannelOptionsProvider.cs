/*
 * Builds the option list for communication-channel parameters by merging channels from the PLC
 * node service and the comm node service, either of which may be absent. Entries are filtered,
 * de-duplicated by key, sorted and turned into labelled options, and only the channel key becomes
 * the option value.
 */
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Flow.Editor.Wpf.Services;

[Singleton<IParamOptionsProvider>]
public sealed class CommChannelOptionsProvider : IParamOptionsProvider
{
    private readonly IPlcNodeService? _plcNodeService;
    private readonly ICommNodeService? _commNodeService;

    public CommChannelOptionsProvider(
        IPlcNodeService? plcNodeService = null,
        ICommNodeService? commNodeService = null)
    {
        _plcNodeService = plcNodeService;
        _commNodeService = commNodeService;
    }

    public string Name => "CommChannel";

    public IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query)
    {
        var channels = new List<(string Value, string Label)>();
        // Each service is optional, so with neither one injected the result is an empty array.
        if (_plcNodeService != null)
        {
            channels.AddRange(_plcNodeService.GetChannels()
                .Select(channel => (Value: channel.ChannelKey, Label: channel.Name)));
        }

        if (_commNodeService != null)
        {
            channels.AddRange(_commNodeService.GetChannels()
                .Select(channel => (Value: channel.ChannelKey, Label: channel.Name)));
        }

        // Blank keys are dropped, and keys compare case-insensitively with the first entry kept,
        // so a PLC channel shadows a comm channel with the same key (COM1 wins over com1). A
        // channel named Port A with key COM1 is labelled "Port A [COM1]".
        return channels
            .Where(channel => !string.IsNullOrWhiteSpace(channel.Value))
            .GroupBy(channel => channel.Value, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            // 标签相同时按通道键兜底排序。
            .OrderBy(channel => channel.Label, StringComparer.CurrentCulture)
            .ThenBy(channel => channel.Value, StringComparer.OrdinalIgnoreCase)
            .Select(channel => new ParamOptionInfo
            {
                Value = channel.Value,
                // 选择器需要同时保留可读名称与完整身份，避免两个端口共用显示名时无法区分；
                // 持久化仍只写入 Value，不影响运行时语义。
                Label = string.IsNullOrWhiteSpace(channel.Label) ? channel.Value : $"{channel.Label} [{channel.Value}]",
            })
            .ToArray();
    }
}
