using System.Windows.Input;

namespace Plugin.Flow.Editor.Wpf.Interactions.Gestures;

/// <summary>A canvas action id bound to a key with modifiers.</summary>
public sealed record GestureBinding(string Id, Key Key, ModifierKeys Modifiers);
