/*
 * Edits a literal parameter converted with the invariant culture to a boolean, integer, long,
 * double or string. Numbers are checked against the descriptor's Min and Max. Rejected input
 * leaves the stored value as it was and re-raises Value, so the bound view shows the stored value
 * again.
 */
using System.Globalization;
using SDM.Flow.Abstractions.Metadata;
using SDM.Variable.Models;

namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

/// <summary>
/// 字面量参数项：按目标类型（布尔/数值/字符串）转换后写回；无法转换的输入保留原值。
/// </summary>
public sealed class LiteralParamItem : ParamItemBase
{
    private object? _value;

    public LiteralParamItem(
        ParamDescriptor descriptor,
        object? initial,
        VarType targetVarType,
        Action<string, object?> writeBack) : base(descriptor, writeBack)
    {
        TargetVarType = targetVarType;
        // An initial value that throws during conversion leaves the field null, because TryConvert
        // clears its out value first and the result is not checked here.
        TryConvert(initial ?? descriptor.DefaultValue, out _value);
    }

    public VarType TargetVarType { get; }

    public object? Value
    {
        get => _value;
        set => SetValue(value);
    }

    public double? Min => Descriptor.Min;
    public double? Max => Descriptor.Max;
    public double? Step => Descriptor.Step;
    public string? Unit => Descriptor.Unit;

    public void SetValue(object? value)
    {
        // A value equal to the current one does not notify. When the conversion is rejected, the
        // else branch re-raises Value so a bound text box reverts to the stored value.
        if (TryConvert(value, out var converted) && SetProperty(ref _value, converted, nameof(Value)))
            NotifyChange();
        else
            OnPropertyChanged(nameof(Value));
    }

    public override object? GetCurrentValue() => _value;

    private bool TryConvert(object? value, out object? converted)
    {
        converted = null;
        // Null, and an empty string for non-string types, mean "no value" and are accepted as
        // null.
        if (value is null || value is string { Length: 0 } && TargetVarType != VarType.String)
            return true;
        try
        {
            // Any type other than Bool, Int, Long and Double is stored as a string. Example for
            // Int: "42" gives 42, while "4.2" throws FormatException and is rejected.
            converted = TargetVarType switch
            {
                VarType.Bool => Convert.ToBoolean(value, CultureInfo.InvariantCulture),
                VarType.Int => Convert.ToInt32(value, CultureInfo.InvariantCulture),
                VarType.Long => Convert.ToInt64(value, CultureInfo.InvariantCulture),
                VarType.Double => Convert.ToDouble(value, CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture),
            };
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return false;
        }

        // The range check applies to numbers only, not to bools or strings, and a missing bound is
        // skipped. Example: with Min 0 and Max 10, 12 is rejected.
        if (converted is IComparable number and not bool and not string
            && (Min is { } min && Convert.ToDouble(number) < min || Max is { } max && Convert.ToDouble(number) > max))
            return false;
        return true;
    }
}
