/*
 * Six values naming the kinds of tab the editor can show.
 */
namespace Plugin.Flow.Editor.Wpf.ViewModels;

public enum EditorTabType
{
    SystemFlows,
    StationActions,
    VacChamberActions,
    Flow,
    GlobalVariable,
    LocalVariable,
}
