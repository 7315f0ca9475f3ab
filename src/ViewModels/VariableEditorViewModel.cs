/*
 * Backs a variable table in one of two modes, chosen by which constructor runs. In global mode,
 * definitions come from IVariableService, filtered by scope and category, and are shown read-only.
 * In local mode, one flow's LocalVariables are shown and can be edited. RefreshVariables rebuilds
 * the Variables rows from the model and sorts them by group, then by name. An edit is made on a
 * copy from CreateEditableCopy, checked by CanApplyRowEdits and copied back by ApplyRowEdits.
 * SyncToModel then rewrites the flow's dictionary from all rows, invokes the change callback and
 * reloads the rows.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Prism.Dialogs;
using SDM.Flow.Models;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>
/// 变量表编辑器：全局变量（按范围或分组，只读表格，编辑交给宿主的变量编辑器），
/// 或一个流程的局部变量（表格与对话框编辑，校验后写回流程）。
/// </summary>
public sealed class VariableEditorViewModel : ObservableObject
{
    private readonly IVariableTypeRegistry _typeRegistry;
    /// <summary>
    /// Set only by the global constructor; CreateGlobalRows dereferences it with !, so global mode
    /// needs a non-null service.
    /// </summary>
    private readonly IVariableService? _variableService;
    private readonly IVariableDetailEditorService? _detailEditor;
    private readonly GlobalVariableScope _scope;
    private readonly string? _groupId;
    /// <summary>
    /// Doubles as the mode switch: null means global mode (IsGlobalVariableTarget), and non-null
    /// means local-variable editing that is written back to this flow.
    /// </summary>
    private readonly FlowDef? _flow;
    private readonly Action? _flowChanged;
    private VariableRowViewModel? _selectedVariable;

    /// <summary>全局变量编辑器；<paramref name="groupId"/> 为 null 时显示整个范围。</summary>
    public VariableEditorViewModel(
        IVariableService variableService,
        IVariableTypeRegistry typeRegistry,
        IDialogService? dialogService,
        IVariableDetailEditorService? detailEditor,
        GlobalVariableScope scope,
        string? groupId)
    {
        _variableService = variableService;
        _typeRegistry = typeRegistry;
        DialogService = dialogService;
        _detailEditor = detailEditor;
        _scope = scope;
        _groupId = groupId;
        // Runs last because it reads the fields assigned above to decide which rows to build.
        RefreshVariables();
    }

    /// <summary>流程局部变量编辑器；修改写回 <paramref name="flow"/> 后调用 <paramref name="flowChanged"/>。</summary>
    public VariableEditorViewModel(FlowDef flow, IVariableTypeRegistry typeRegistry, IDialogService? dialogService, Action flowChanged)
    {
        _flow = flow;
        _typeRegistry = typeRegistry;
        DialogService = dialogService;
        _flowChanged = flowChanged;
        RefreshVariables();
    }

    public ObservableCollection<VariableRowViewModel> Variables { get; } = [];

    public IDialogService? DialogService { get; }

    /// <summary>局部变量所属的流程；全局变量编辑器为 null。</summary>
    internal FlowDef? Flow => _flow;

    public bool IsGlobalVariableTarget => _flow is null;

    /// <summary>全局变量同时显示当前值列。</summary>
    public bool ShowCurrentValueColumn => IsGlobalVariableTarget;

    /// <summary>
    /// In global mode the current value has its own column, so this column is labelled as the
    /// default value; flow variables get a plain value header.
    /// </summary>
    public string PrimaryValueHeader => ShowCurrentValueColumn
        ? Loc.T("Variable.ColDefault", "默认值")
        : Loc.T("Variable.ColValue", "值");

    public VariableRowViewModel? SelectedVariable
    {
        get => _selectedVariable;
        set => SetProperty(ref _selectedVariable, value);
    }

    public IVariableTypeRegistry GetTypeRegistry() => _typeRegistry;

    public void RefreshVariables()
    {
        // Clears and refills the get-only collection rather than replacing it, so bound views keep
        // observing the same instance.
        Variables.Clear();
        var rows = _flow is not null ? _flow.LocalVariables.Values.Select(CreateFlowRow) : CreateGlobalRows();
        foreach (var row in rows)
            Variables.Add(row);
        ApplyDefaultSort();
    }

    public void ApplyDefaultSort()
    {
        // Moves rows in place instead of re-adding them, so every row keeps its identity. Example:
        // [B/x, A/y] sorts to [A/y, B/x]; at index 0, A/y moves from 1 to 0; at index 1, B/x is
        // already at 1.
        var sorted = Variables
            .OrderBy(row => row.Group, StringComparer.CurrentCulture)
            .ThenBy(row => row.Name, StringComparer.CurrentCulture)
            .ToList();
        for (var index = 0; index < sorted.Count; index++)
            Variables.Move(Variables.IndexOf(sorted[index]), index);
    }

    /// <summary>
    /// Copies every field so an edit can be made and validated away from the bound row; Key, Group,
    /// Path and IsReadOnly are carried along unchanged.
    /// </summary>
    public VariableRowViewModel CreateEditableCopy(VariableRowViewModel row) => new()
    {
        Key = row.Key,
        Group = row.Group,
        Path = row.Path,
        IsReadOnly = row.IsReadOnly,
        Name = row.Name,
        DataType = row.DataType,
        DefaultValue = row.DefaultValue,
        CurrentValue = row.CurrentValue,
        Description = row.Description,
    };

    /// <summary>校验 <paramref name="edited"/> 能否应用到 <paramref name="row"/>：名称必填且不重复，值符合类型。</summary>
    public bool CanApplyRowEdits(VariableRowViewModel row, VariableRowViewModel edited, out string? errorMessage)
    {
        // Checks in order and stops at the first failure: global mode or a read-only row, an empty
        // trimmed name, a duplicate of another row's trimmed name ignoring case, then a default
        // value TryParseValue rejects. The edited row is excluded by reference, so keeping its own
        // name passes. Example: ' Speed ' when another row is 'speed' reports a duplicate of
        // 'Speed'.
        var name = edited.Name.Trim();
        errorMessage = IsGlobalVariableTarget || row.IsReadOnly
            ? Loc.T("Variable.ErrReadOnly", "该变量只读。")
            : name.Length == 0
                ? Loc.T("Variable.ErrNameRequired", "名称不能为空。")
                : Variables.Any(other => other != row && string.Equals(other.Name.Trim(), name, StringComparison.OrdinalIgnoreCase))
                    ? string.Format(Loc.T("Variable.ErrNameDuplicate", "变量名称重复：{0}"), name)
                    : !TryParseValue(edited.DefaultValue, edited.DataType, out _)
                        ? string.Format(Loc.T("Variable.ErrValueType", "值“{0}”不是 {1} 类型。"), edited.DefaultValue, edited.DataType)
                        : null;
        return errorMessage is null;
    }

    public void ApplyRowEdits(VariableRowViewModel row, VariableRowViewModel edited)
    {
        // Stored trimmed, matching the duplicate check; nothing is validated here, so callers run
        // CanApplyRowEdits first.
        row.Name = edited.Name.Trim();
        row.DataType = edited.DataType;
        row.DefaultValue = edited.DefaultValue;
        row.Description = edited.Description;
        SyncToModel(refreshView: true);
    }

    /// <summary>把局部变量行写回流程（按行重建变量字典，保留运行值）。</summary>
    public void SyncToModel(bool refreshView)
    {
        if (_flow is null) return;
        // Case-insensitive copy of the old dictionary, looked up by each row's previous name
        // (Key), so a renamed variable keeps its runtime Value. Example: a row renamed from
        // 'count' to 'total' still has Key 'count' here and picks up that old Value.
        var previous = new Dictionary<string, FlowVariable>(_flow.LocalVariables, StringComparer.OrdinalIgnoreCase);
        _flow.LocalVariables.Clear();
        foreach (var row in Variables)
        {
            // The success flag is ignored; because TryParseValue assigns the out value before
            // returning, unparsable text still stores the type's default, such as 0 for int or
            // false for bool.
            TryParseValue(row.DefaultValue, row.DataType, out var defaultValue);
            // Rows with equal names would overwrite one another here; CanApplyRowEdits rejects
            // such names before an edit arrives.
            _flow.LocalVariables[row.Name] = new FlowVariable
            {
                Name = row.Name,
                DataType = row.DataType,
                DefaultValue = defaultValue,
                Value = previous.GetValueOrDefault(row.Key)?.Value,
                Description = string.IsNullOrEmpty(row.Description) ? null : row.Description,
            };
            // Advances the key to the new name, so the next sync finds this variable's value under
            // it.
            row.Key = row.Name;
        }
        // The callback runs before the optional reload; reloading replaces every row object with a
        // fresh one built from the rewritten dictionary.
        _flowChanged?.Invoke();
        if (refreshView) RefreshVariables();
    }

    /// <summary>打开宿主的全局变量编辑器；不可用时返回 false。</summary>
    public bool OpenGlobalVariableDetailEditor(VariableRowViewModel row) => _detailEditor?.Open(row.Path) == true;

    private IEnumerable<VariableRowViewModel> CreateGlobalRows()
    {
        // An iterator, so the filters below run lazily while RefreshVariables enumerates the rows.
        foreach (var snapshot in _variableService!.GetAll())
        {
            if (_variableService.GetDef(snapshot.Path) is not { } def) continue;
            // Writable scope drops read-only definitions and ReadOnly scope drops writable ones;
            // any other scope keeps both (&& binds tighter than ||).
            if (_scope == GlobalVariableScope.Writable && def.IsReadOnly || _scope == GlobalVariableScope.ReadOnly && !def.IsReadOnly) continue;
            // A blank category matches the Ungrouped key, so that groupId selects uncategorized
            // variables, while the row's Group keeps the raw category (empty when null).
            var category = string.IsNullOrWhiteSpace(def.Category) ? GlobalVariableGroupKeys.Ungrouped : def.Category;
            if (_groupId is not null && category != _groupId) continue;

            yield return new VariableRowViewModel
            {
                Key = def.Path,
                Group = def.Category ?? string.Empty,
                Path = def.Path,
                IsReadOnly = true,
                Name = VariablePath.ExtractLeaf(VariableRowViewModel.CreateDisplayPath(def.Path, def.DisplayName)),
                DataType = def.Type.ToString(),
                DefaultValue = ToText(def.DefaultValue),
                CurrentValue = ToText(snapshot.Value),
                Description = def.Description ?? string.Empty,
            };
        }
    }

    /// <summary>
    /// Local rows use the variable name as Key, Path and Name, and the flow's name as Group, so
    /// they all sort into one group.
    /// </summary>
    private VariableRowViewModel CreateFlowRow(FlowVariable variable) => new()
    {
        Key = variable.Name,
        Group = _flow!.Name,
        Path = variable.Name,
        Name = variable.Name,
        DataType = variable.DataType,
        DefaultValue = ToText(variable.DefaultValue),
        CurrentValue = ToText(variable.Value),
        Description = variable.Description ?? string.Empty,
    };

    /// <summary>
    /// Formats invariantly to match TryParseValue's invariant parsing; 1.5 becomes '1.5' whatever
    /// the UI culture.
    /// </summary>
    private static string ToText(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>按数据类型解析文本值；空文本为 null。</summary>
    private static bool TryParseValue(string text, string dataType, out object? value)
    {
        value = null;
        // Blank text is valid for every type and yields null.
        if (string.IsNullOrWhiteSpace(text)) return true;
        var invariant = CultureInfo.InvariantCulture;
        // Type names match after trimming and lower-casing; any other type name, including
        // 'string', accepts the text unchanged.
        switch (dataType.Trim().ToLowerInvariant())
        {
            case "bool" or "boolean":
                var isBool = bool.TryParse(text, out var boolValue);
                value = boolValue;
                return isBool;
            case "int":
                var isInt = int.TryParse(text, NumberStyles.Integer, invariant, out var intValue);
                value = intValue;
                return isInt;
            case "long":
                var isLong = long.TryParse(text, NumberStyles.Integer, invariant, out var longValue);
                value = longValue;
                return isLong;
            // All three floating types parse to double, so a float or decimal variable stores a
            // double.
            case "double" or "float" or "decimal":
                var isDouble = double.TryParse(text, NumberStyles.Float, invariant, out var doubleValue);
                value = doubleValue;
                return isDouble;
            default:
                value = text;
                return true;
        }
    }
}
