/*
 * Single-choice parameter editor over a fixed list of options. The selection is held as the string
 * form of the stored value, and NotifyChange is called only when the selection really changes.
 */
using SDM.Flow.Abstractions.Metadata;

namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

/// <summary>
/// 枚举参数项：从候选项中单选，写回候选项的 Value。
/// </summary>
public sealed class EnumParamItem : ParamItemBase
{
    private string? _selectedValue;

    public EnumParamItem(
        ParamDescriptor descriptor,
        object? initial,
        IReadOnlyList<ParamOptionInfo> options,
        Action<string, object?> writeBack) : base(descriptor, writeBack)
    {
        Options = options;
        // Starts from the stored value, else from the descriptor default, converted with ToString.
        // Example: a stored 3 becomes "3". It is null when both are missing.
        _selectedValue = (initial ?? descriptor.DefaultValue)?.ToString();
    }

    public IReadOnlyList<ParamOptionInfo> Options { get; }

    public string? SelectedValue
    {
        get => _selectedValue;
        set => SetSelectedValue(value);
    }

    public void SetSelectedValue(string? value)
    {
        if (SetProperty(ref _selectedValue, value, nameof(SelectedValue)))
            NotifyChange();
    }

    /// <summary>
    /// The current value is the selected string itself, or null when nothing is selected.
    /// </summary>
    public override object? GetCurrentValue() => _selectedValue;
}
