/*
 * Looks up localized parameter texts by keys derived from the parameter name, falling back to the
 * descriptor's own text. Labels fall back to the name, and a blank group falls back to a shared
 * default group. Description and empty-label texts stay null when the descriptor has none.
 */
using SDM.Flow.Abstractions.Metadata;
using SDM.UI.Foundation.Localization;

namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

/// <summary>
/// 参数描述的本地化文本：键为 Flow.Param.*，缺省时回退为描述自带的文本。
/// </summary>
public static class FlowLocalization
{
    public static string ParamLabel(ParamDescriptor descriptor) =>
        Loc.T($"Flow.Param.{descriptor.Name}", descriptor.DisplayLabel ?? descriptor.Name);

    public static string ParamGroup(ParamDescriptor descriptor) => string.IsNullOrWhiteSpace(descriptor.Group)
        ? Loc.T("Flow.ParamGroup.Default", "参数")
        : Loc.T($"Flow.ParamGroup.{descriptor.Group}", descriptor.Group);

    public static string? ParamDescription(ParamDescriptor descriptor) => descriptor.Description is null
        ? null
        : Loc.T($"Flow.Param.{descriptor.Name}.Description", descriptor.Description);

    public static string? ParamEmptyLabel(ParamDescriptor descriptor) => descriptor.EmptyLabel is null
        ? null
        : Loc.T($"Flow.Param.{descriptor.Name}.Empty", descriptor.EmptyLabel);

    /// <summary>
    /// Returns a new option whose label is localized by parameter name and option value, e.g.
    /// Flow.Param.Mode.Option.Fast. Value, description and metadata are carried over unchanged.
    /// </summary>
    public static ParamOptionInfo LocalizeParamOption(ParamDescriptor descriptor, ParamOptionInfo option) => new()
    {
        Value = option.Value,
        Label = Loc.T($"Flow.Param.{descriptor.Name}.Option.{option.Value}", option.DisplayLabel),
        Description = option.Description,
        Metadata = option.Metadata,
    };
}
