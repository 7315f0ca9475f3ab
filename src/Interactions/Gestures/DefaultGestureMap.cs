/*
 * Gives each editor command id one key and modifier combination, and publishes that table as the
 * single "Default" entry in a lookup of shortcut schemes available at startup.
 */
using System.Windows.Input;

namespace Plugin.Flow.Editor.Wpf.Interactions.Gestures;

/// <summary>
/// Some keys are bound twice and are told apart only by their modifiers: Ctrl+F is flow.search
/// while bare F is flow.focusOnSelected, and Ctrl+V is paste while Alt+V is flow.align.centerV.
/// </summary>
public static class DefaultGestureMap
{
    /// <summary>Built-in default gesture bindings.</summary>
    public static readonly IReadOnlyList<GestureBinding> Bindings = new GestureBinding[]
    {
        new("flow.copy",         Key.C,       ModifierKeys.Control),
        new("flow.paste",        Key.V,       ModifierKeys.Control),
        new("flow.cut",          Key.X,       ModifierKeys.Control),
        new("flow.duplicate",    Key.D,       ModifierKeys.Control),
        new("flow.delete",       Key.Delete,  ModifierKeys.None),
        new("flow.selectAll",    Key.A,       ModifierKeys.Control),
        new("flow.undo",         Key.Z,       ModifierKeys.Control),
        new("flow.redo",         Key.Y,       ModifierKeys.Control),
        new("flow.search",       Key.F,       ModifierKeys.Control),
        new("flow.group",        Key.G,       ModifierKeys.Control),
        new("flow.cancel",       Key.Escape,  ModifierKeys.None),
        new("flow.toggleBreakpoint", Key.F9,  ModifierKeys.None),
        new("flow.focusOnSelected", Key.F,    ModifierKeys.None),
        new("flow.align.centerH", Key.H,      ModifierKeys.Alt),
        new("flow.align.centerV", Key.V,      ModifierKeys.Alt),
    };
}

/// <summary>
/// The "Default" entry stores a reference to the same list instance as DefaultGestureMap.Bindings,
/// not a copy. It is the only scheme here, so looking up any other name, including a different
/// letter case under the default string comparer, finds nothing.
/// </summary>
public static class ShortcutSchemes
{
    /// <summary>Named scheme bundles available at startup.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<GestureBinding>> All =
        new Dictionary<string, IReadOnlyList<GestureBinding>>
        {
            ["Default"] = DefaultGestureMap.Bindings,
        };
}
