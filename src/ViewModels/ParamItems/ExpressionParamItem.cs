/*
 * Edits an expression parameter as plain text. Null text is stored as empty, and a real change
 * calls NotifyChange. The current value is a new ExpressionValue wrapping the text, so even empty
 * text yields an object rather than null.
 */
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;

namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

/// <summary>
/// 表达式参数项：以 <see cref="ExpressionValue"/> 形态持久化表达式文本。
/// </summary>
public sealed class ExpressionParamItem : ParamItemBase
{
    private string _text;

    public ExpressionParamItem(ParamDescriptor descriptor, ExpressionValue? initial, Action<string, object?> writeBack)
        : base(descriptor, writeBack)
    {
        _text = initial?.Text ?? string.Empty;
    }

    public string Text
    {
        get => _text;
        set
        {
            if (SetProperty(ref _text, value ?? string.Empty))
                NotifyChange();
        }
    }

    public override object? GetCurrentValue() => new ExpressionValue { Text = _text };
}
