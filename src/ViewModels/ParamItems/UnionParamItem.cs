/*
 * Edits one parameter that may hold a literal, a variable resource, a node output reference, an
 * expression, or, when the descriptor has an empty label, no value at all. The constructor
 * inspects the initial value to pick a mode and builds only that mode's child editor. Switching
 * modes builds the other children on first use and keeps them, so a mode visited earlier keeps its
 * edits. Every child reports changes through NotifyChange. The base write-back then receives
 * whatever GetCurrentValue returns for the active mode.
 */
#region 模块引用

using System.Collections.Generic;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

#endregion

namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

/// <summary>
/// 联合体编辑项。
/// <para>模式选择（字面量/变量/引用/表达式/空值）切换子编辑器。</para>
/// <para>"空值" 模式仅在 <see cref="ParamDescriptor.EmptyLabel"/> 非空时可用。</para>
/// <para>子编辑器按模式惰性创建并缓存；任一子编辑器变化时通知写回（与其他 ParamItem 相同的简单粒度）。</para>
/// </summary>
public class UnionParamItem : ParamItemBase
{
    private readonly IVariableService _variableService;
    private readonly IVariableSelectionService _variablePicker;
    /// <summary>编辑目标流程站（联合项“变量”子模式构造嵌入的 <see cref="VariableResourceParamItem"/> 用）。</summary>
    private readonly FlowStation? _station;
    /// <summary>编辑目标流程定义访问器（联合项嵌入的子编辑器用）。</summary>
    private readonly System.Func<FlowDef>? _flowAccessor;
    /// <summary>
    /// Only handed to the Variable child, together with the station and the variable services.
    /// </summary>
    private readonly System.Func<IReadOnlyDictionary<string, object?>>? _runtimeVariablesAccessor;
    private UnionMode _currentMode;
    private ParamItemBase? _childItem;
    private LiteralParamItem? _literal;
    private VariableResourceParamItem? _variable;
    private NodeOutRefParamItem? _nodeOut;
    /// <summary>
    /// One cached child per mode; each stays null until that mode is first chosen.
    /// </summary>
    private ExpressionParamItem? _expression;

    public UnionParamItem(
        ParamDescriptor descriptor,
        object? initial,
        VarType targetVarType,
        IVariableService variableService,
        IVariableSelectionService variablePicker,
        System.Action<string, object?> writeBack,
        FlowStation? station = null,
        System.Func<FlowDef>? flowAccessor = null,
        System.Func<IReadOnlyDictionary<string, object?>>? runtimeVariablesAccessor = null)
        : base(descriptor, writeBack)
    {
        _variableService = variableService;
        _variablePicker = variablePicker;
        _station = station;
        _flowAccessor = flowAccessor;
        _runtimeVariablesAccessor = runtimeVariablesAccessor;
        TargetVarType = targetVarType;
        // The "N" format gives 32 hex digits with no hyphens, so two union items on one form never
        // share a radio group.
        ModeGroupName = $"UnionMode_{System.Guid.NewGuid():N}";
        DetectModeAndInit(initial);
    }

    /// <summary>联合体要求的数据类型（联合模式按此过滤引用/变量候选）。</summary>
    public VarType TargetVarType { get; set; }

    /// <summary>RadioButton GroupName，每个 UnionParamItem 唯一。</summary>
    public string ModeGroupName { get; }

    /// <summary>有空值模式（EmptyLabel 非空）。</summary>
    public bool HasEmptyMode =>
        !string.IsNullOrWhiteSpace(Descriptor.EmptyLabel);

    /// <summary>本地化后的 EmptyLabel；"空值"选项显示名。</summary>
    public string EmptyModeLabel => FlowLocalization.ParamEmptyLabel(Descriptor) ?? string.Empty;

    /// <summary>当前模式。</summary>
    public UnionMode CurrentMode
    {
        get => _currentMode;
        set
        {
            // Re-choosing the active mode is a no-op once its child exists; re-choosing Unset is
            // always a no-op.
            if (_currentMode == value && (_childItem != null || value == UnionMode.Unset)) return;
            _currentMode = value;
            // Unset must be handled here, because ResolveChildForMode throws for it.
            ChildItem = value == UnionMode.Unset ? null : ResolveChildForMode(_currentMode);
            OnPropertyChanged(nameof(CurrentMode));
            OnPropertyChanged(nameof(ShowsChildEditor));
            // Pushes the new mode's value outward, e.g. ParamValue.None after switching to Unset.
            NotifyChange();
        }
    }

    /// <summary>空值模式不显示子编辑器；其他模式显示。</summary>
    public bool ShowsChildEditor => CurrentMode != UnionMode.Unset && ChildItem != null;

    /// <summary>当前子编辑器（由外层 XAML DataTemplate 渲染）。</summary>
    public ParamItemBase? ChildItem
    {
        get => _childItem;
        private set
        {
            if (SetProperty(ref _childItem, value))
                OnPropertyChanged(nameof(ShowsChildEditor));
        }
    }

    /// <summary>
    /// EmptyModeLabel depends on the current culture, so it must be re-raised along with the base
    /// labels.
    /// </summary>
    public override void RefreshLocalization()
    {
        base.RefreshLocalization();
        OnPropertyChanged(nameof(EmptyModeLabel));
    }

    public override object? GetCurrentValue()
    {
        // Gives ParamValue.None for Unset and also if no child exists or the child returns null.
        return CurrentMode == UnionMode.Unset ? ParamValue.None : _childItem?.GetCurrentValue() ?? ParamValue.None;
    }

    private void DetectModeAndInit(object? initial)
    {
        // Without an empty label, a null or empty initial value falls through to Literal mode and
        // seeds the literal editor.
        if (HasEmptyMode && IsEmptyValue(initial))
        {
            // Fields are set directly rather than through the properties, so construction raises
            // no change events and no write-back.
            _currentMode = UnionMode.Unset;
            _childItem = null;
            return;
        }

        // Example: a non-empty ResourceValue whose ResourceId is "Variable" selects Variable mode.
        // Any other ResourceValue becomes the literal editor's initial value.
        var mode = initial switch
        {
            // 仅内置变量资源（Variable / FlowVariable）走 Variable 子模式；其他值按字面量处理。
            ResourceValue rv when rv.ResourceId is ("Variable" or "FlowVariable") && !rv.IsEmpty => UnionMode.Variable,
            NodeOutRef nr when !nr.IsEmpty => UnionMode.NodeOut,
            ExpressionValue ev when !ev.IsEmpty => UnionMode.Expression,
            _ => UnionMode.Literal
        };
        switch (mode)
        {
            case UnionMode.Variable:
                _variable = CreateVariable(initial as ResourceValue);
                break;
            case UnionMode.NodeOut:
                _nodeOut = CreateNodeOut(initial as NodeOutRef);
                break;
            case UnionMode.Expression:
                _expression = CreateExpression(initial as ExpressionValue);
                break;
            default:
                _literal = CreateLiteral(initial);
                break;
        }
        _currentMode = mode;
        // The child was just stored in its field, so the ??= in ResolveChildForMode returns it
        // instead of building a second one.
        _childItem = ResolveChildForMode(mode);
    }

    /// <summary>
    /// The ??= creates a child with no initial value only on the first visit to a mode.
    /// </summary>
    private ParamItemBase ResolveChildForMode(UnionMode mode) => mode switch
    {
        UnionMode.Literal => _literal ??= CreateLiteral(null),
        UnionMode.Variable => _variable ??= CreateVariable(null),
        UnionMode.NodeOut => _nodeOut ??= CreateNodeOut(null),
        UnionMode.Expression => _expression ??= CreateExpression(null),
        UnionMode.Unset => throw new System.InvalidOperationException("空值模式没有子编辑器。"),
        _ => throw new System.InvalidOperationException()
    };

    /// <summary>
    /// Null counts as empty, as does any ParamValue reporting IsEmpty; other objects are never
    /// empty.
    /// </summary>
    private static bool IsEmptyValue(object? initial) => initial is null || (initial is ParamValue pv && pv.IsEmpty);

    /// <summary>
    /// The child's key and value are discarded; the parent recomputes its whole value through
    /// GetCurrentValue.
    /// </summary>
    private LiteralParamItem CreateLiteral(object? initial) =>
        new(Descriptor, initial, TargetVarType, (_, _) => NotifyChange());

    private VariableResourceParamItem CreateVariable(ResourceValue? initial) =>
        new(Descriptor, initial, _variableService, _variablePicker, (_, _) => NotifyChange(), _station, _flowAccessor, _runtimeVariablesAccessor);

    /// <summary>
    /// Only the flow accessor is passed, to resolve node outputs; the station and variable services
    /// are not needed here.
    /// </summary>
    private NodeOutRefParamItem CreateNodeOut(NodeOutRef? initial) =>
        new(Descriptor, initial, (_, _) => NotifyChange(), _flowAccessor);

    private ExpressionParamItem CreateExpression(ExpressionValue? initial) =>
        new(Descriptor, initial, (_, _) => NotifyChange());
}
