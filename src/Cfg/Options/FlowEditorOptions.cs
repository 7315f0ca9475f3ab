/*
 * Options class tied to the "Flow" configuration path by CfgPath; LastProjectPath defaults to
 * null.
 */
using SDM.Core.Cfg;

namespace Plugin.Flow.Editor.Wpf.Cfg.Options;

[CfgPath("Flow")]
public sealed class FlowEditorOptions
{
    public string? LastProjectPath { get; set; }
}
