/*
 * Ten kinds of tree node, covering variables, stations, flows and local variables.
 */
namespace Plugin.Flow.Editor.Wpf.ViewModels;

public enum TreeNodeType
{
    Root,
    VariableGroup,
    Variable,
    StationList,
    Station,
    FlowFolder,
    Flow,
    LocalVariableRoot,
    LocalVariableGroup,
    LocalVariable
}
