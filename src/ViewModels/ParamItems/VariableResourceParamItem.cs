/*
 * Implements a WPF parameter item that stores a reference to a global or flow variable and shows
 * the variable's name, type and live value. The reference is persisted as a ResourceValue:
 * ResourceId "Variable" for a global variable or "FlowVariable" for a flow variable, plus the
 * path. The Path, Source and VarType setters cascade property notifications and call NotifyChange
 * to write the value back. Browsing gathers candidates from the global service, the station's
 * local variables and the flow's local variables, keeps those matching the current source, and
 * hands them to the picker extensions. Those extensions map between PickedVariable and
 * ResourceSelectionItem. A conflated change subscription exists only for a non-empty global
 * reference; it is rebuilt after reference or source changes and released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SDM.Core.Resources;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

/// <summary>
/// 变量引用参数项：仅持久化变量路径，运行时按路径读取变量。
/// </summary>
public sealed class VariableResourceParamItem : ParamItemBase, IDisposable
{
    private readonly IVariableService? _variableService;
    private readonly IVariableSelectionService? _picker;
    private readonly SDM.Flow.Models.FlowStation? _station;  // 当前站点（查本地变量）
    private readonly Func<FlowDef?>? _flowAccessor;
    private readonly Func<IReadOnlyDictionary<string, object?>>? _runtimeVariablesAccessor;
    private IDisposable? _variableSubscription;
    /// <summary>
    /// Persisted reference that IsEmpty and GetCurrentValue read; kept equal to _path by the Path
    /// setter and by OnBrowse.
    /// </summary>
    private string _ref;
    private string _path;
    /// <summary>
    /// Display path carried over from the last picker selection; it is cleared whenever Path
    /// changes to a different value (case-insensitively) or Source changes, and only
    /// ResolveDisplayPath reads it, for global references.
    /// </summary>
    private string _displayPath;
    private VariablePickerSource _source;
    private VarType _varType;

    /// <summary>
    /// Only Global and Flow are offered, so Auto never comes from this list.
    /// </summary>
    public IReadOnlyList<VariablePickerSourceOption> SourceOptions { get; } =
    [
        new(VariablePickerSource.Global, "全局变量"),
        new(VariablePickerSource.Flow, "流程变量")
    ];

    public VariableResourceParamItem(
        SDM.Flow.Abstractions.Metadata.ParamDescriptor descriptor,
        ResourceValue? initial,
        IVariableService? variableService,
        IVariableSelectionService? picker,
        Action<string, object?> writeBack,
        SDM.Flow.Models.FlowStation? station = null,
        Func<FlowDef?>? flowAccessor = null,
        Func<IReadOnlyDictionary<string, object?>>? runtimeVariablesAccessor = null)
        : base(descriptor, writeBack)
    {
        _variableService = variableService;
        _picker          = picker;
        _station         = station;
        _flowAccessor    = flowAccessor;
        _runtimeVariablesAccessor = runtimeVariablesAccessor;
        // A whitespace-only initial path leaves _ref as whitespace but _path empty; IsEmpty still
        // treats this as empty.
        _ref      = initial?.Path ?? string.Empty;
        _path     = ResolvePath(_ref) ?? string.Empty;
        _displayPath = string.Empty;
        _source   = ResolveInitialSource(initial);
        // Must run after _station and _flowAccessor are assigned, because a flow reference
        // resolves its type through FindFlowVariable.
        _varType  = ResolveInitialVarType(initial);
        BrowseCommand = new RelayCommand(OnBrowse);
        ClearCommand  = new RelayCommand(OnClear);
        RefreshVariableSubscription();
    }
    /// <summary>变量路径（持久化）。</summary>
    public string Path
    {
        get => _path;
        set
        {
            var v = value ?? string.Empty;
            // A change of letter case only keeps the picker's display path; any other change drops
            // it.
            if (!string.Equals(_path, v, StringComparison.OrdinalIgnoreCase))
            {
                _displayPath = string.Empty;
            }

            if (SetProperty(ref _path, v))
            {
                _ref = _path;
                // The type is looked up under the current source; when no definition or flow
                // variable matches, the previous VarType is kept.
                if (Source == VariablePickerSource.Global)
                {
                    var def = _variableService?.GetDef(_path);
                    if (def != null) VarType = def.Type;
                }
                else if (TryResolveFlowVariableType(out var varType))
                {
                    VarType = varType;
                }

                RefreshVariableSubscription();
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(VariableNameText));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(CurrentValueText));
                NotifyChange();
            }
        }
    }
    /// <summary>当前选择来源：全局变量或流程变量。</summary>
    public VariablePickerSource Source
    {
        get => _source;
        set
        {
            if (SetProperty(ref _source, value))
            {
                _displayPath = string.Empty;
                // A non-empty path is cleared through the Path setter, which already sees the new
                // source; an empty path is left as is.
                if (!string.IsNullOrWhiteSpace(_path))
                {
                    Path = string.Empty;
                }

                RefreshVariableSubscription();
                OnPropertyChanged(nameof(SourceText));
                OnPropertyChanged(nameof(VariableNameText));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(CurrentValueText));
                NotifyChange();
            }
        }
    }

    /// <summary>
    /// Any value other than Global or Flow, such as Auto, shows as "自动".
    /// </summary>
    public string SourceText => Source switch
    {
        VariablePickerSource.Global => "全局变量",
        VariablePickerSource.Flow => "流程变量",
        _ => "自动"
    };

    /// <summary>选中变量的类型（从选取器的 def 带入，而非硬编码过滤）。</summary>
    public VarType VarType
    {
        get => _varType;
        set
        {
            if (SetProperty(ref _varType, value))
            {
                OnPropertyChanged(nameof(VariableNameText));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(CurrentValueText));
                NotifyChange();
            }
        }
    }
    /// <summary>
    /// Example: a global Int variable named Speed gives DisplayText "全局变量: Speed  [Int]".
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(_ref);
    public string VariableNameText => IsEmpty ? string.Empty : ResolveDisplayPath();
    public string DisplayText => IsEmpty ? "(未选择)" : $"{SourceText}: {VariableNameText}  [{_varType}]";
    public string CurrentValueText => "当前值：" + ResolveCurrentValueText();
    public ICommand BrowseCommand { get; }
    public ICommand ClearCommand { get; }

    public IVariableService? VariableService => _variableService;
    /// <summary>
    /// A null filter becomes an empty AllowedTypes list in the picker request.
    /// </summary>
    public VarType? FilterType => null; // 不按类型过滤。

    // 以 ResourceValue(ResourceId="Variable"/"FlowVariable", Path) 形态持久化。
    public override object? GetCurrentValue() => IsEmpty ? ResourceValue.Empty : ResourceValue.Of(Source == VariablePickerSource.Flow ? "FlowVariable" : "Variable", _ref);

    /// <summary>
    /// Any non-empty ResourceId other than "FlowVariable", including "Variable", maps to Global.
    /// </summary>
    private VariablePickerSource ResolveInitialSource(ResourceValue? initial)
    {
        if (initial == null || initial.IsEmpty) return VariablePickerSource.Global;
        return initial.ResourceId == "FlowVariable"
            ? VariablePickerSource.Flow
            : VariablePickerSource.Global;
    }

    private void OnBrowse(object? _)
    {
        if (_picker != null)
        {
            // Candidates are limited to the current source, so assigning Source below normally
            // leaves it unchanged; a differing source would run the Source setter, which clears
            // the just-set path. Duplicates are removed by path case-insensitively, keeping the
            // first in BuildCandidates order, so a station variable wins over a flow variable with
            // the same name.
            var unique = BuildCandidates()
                .Where(variable => variable.Source == ResolvePickerSource())
                .GroupBy(variable => variable.Path, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

            var selected = _picker.PickFromCandidates(unique, FilterType, _path);
            if (selected != null)
            {
                _displayPath = selected.DisplayPath;
                _ref = selected.Path;
                // Writes _path directly rather than through the Path setter, so the picker's
                // _displayPath survives; that is why the subscription refresh and notifications
                // are issued by hand below.
                SetProperty(ref _path, _ref, nameof(Path));
                Source = selected.Source;
                VarType = selected.Type;
                RefreshVariableSubscription();
                NotifyChange();
                OnPropertyChanged(nameof(VariableNameText));
                OnPropertyChanged(nameof(DisplayText));
            }
        }
        else
        {
            // Without a picker service, the host is asked to browse through BrowseRequested.
            BrowseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Auto is treated as Global when filtering candidates.
    /// </summary>
    private VariablePickerSource ResolvePickerSource() =>
        Source == VariablePickerSource.Flow ? VariablePickerSource.Flow : VariablePickerSource.Global;

    /// <summary>
    /// Lazy iterator that yields global variables first, then station locals, then flow locals; a
    /// global variable without a definition is typed String.
    /// </summary>
    private IEnumerable<PickedVariable> BuildCandidates()
    {
        if (_variableService != null)
        {
            foreach (var snapshot in _variableService.GetAll())
            {
                var def = _variableService.GetDef(snapshot.Path);
                yield return new PickedVariable
                {
                    Path = snapshot.Path,
                    DisplayPath = VariableRowViewModel.CreateDisplayPath(snapshot.Path, def?.DisplayName),
                    Source = VariablePickerSource.Global,
                    Type = def?.Type ?? VarType.String,
                    ValueText = snapshot.Value?.ToString() ?? string.Empty
                };
            }
        }

        if (_station != null)
        {
            foreach (var variable in _station.LocalVariables.SelectMany(group => group.Variables))
            {
                yield return ToPickedVariable(variable);
            }
        }

        var flow = _flowAccessor?.Invoke();
        // A null flow makes the lifted comparison false, so nothing is yielded for it.
        if (flow?.LocalVariables.Count > 0)
        {
            foreach (var variable in flow.LocalVariables.Values)
            {
                yield return ToPickedVariable(variable);
            }
        }
    }

    /// <summary>
    /// 重新计算“当前值”。
    /// </summary>
    public void RefreshCurrentValue()
    {
        NotifyCurrentValueChanged();
    }

    /// <summary>
    /// Flow references show their raw path. Global references prefer the leaf of the picker's
    /// display path, then the leaf of the definition's DisplayName unless it is a 32-digit
    /// "N"-format GUID, then the leaf of the path itself.
    /// </summary>
    private string ResolveDisplayPath()
    {
        if (Source != VariablePickerSource.Global)
        {
            return _path;
        }

        if (!string.IsNullOrWhiteSpace(_displayPath))
        {
            return ExtractPathLeaf(_displayPath);
        }

        var def = _variableService?.GetDef(_ref);
        if (def != null)
        {
            var displayName = def.DisplayName?.Trim();
            if (!string.IsNullOrWhiteSpace(displayName) &&
                !Guid.TryParseExact(displayName, "N", out _))
            {
                return ExtractPathLeaf(displayName);
            }
        }

        return ExtractPathLeaf(_path);
    }

    /// <summary>
    /// Example: " \A\B\ " becomes "A/B" after normalizing, and "B" is returned; a path without
    /// separators is returned trimmed.
    /// </summary>
    private static string ExtractPathLeaf(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        var normalized = path.Trim().Replace('\\', '/').Trim('/');
        var index = normalized.LastIndexOf('/');
        return index < 0 || index >= normalized.Length - 1
            ? normalized
            : normalized[(index + 1)..];
    }

    /// <summary>
    /// Global values come from the variable service. Flow values are looked up first in the runtime
    /// dictionary by _path, then fall back to the flow variable's Value or DefaultValue. A runtime
    /// entry that exists with a null value yields "--" without falling back.
    /// </summary>
    private string ResolveCurrentValueText()
    {
        if (IsEmpty) return "--";

        object? value = null;
        if (Source == VariablePickerSource.Global)
        {
            value = _variableService?.Get(_ref)?.Value;
        }
        else
        {
            var runtimeVariables = _runtimeVariablesAccessor?.Invoke();
            if (runtimeVariables == null || !runtimeVariables.TryGetValue(_path, out value))
            {
                var variable = FindFlowVariable(_ref);
                value = variable?.Value ?? variable?.DefaultValue;
            }
        }

        return value?.ToString() ?? "--";
    }

    /// <summary>
    /// Matches Name case-insensitively, searching station locals before flow locals, and returns
    /// the first hit or null.
    /// </summary>
    private SDM.Flow.Models.FlowVariable? FindFlowVariable(string name)
    {
        var localVars = _station?.LocalVariables.SelectMany(g => g.Variables)
                        ?? Enumerable.Empty<SDM.Flow.Models.FlowVariable>();
        var workspaceVars = _flowAccessor?.Invoke()?.LocalVariables.Values
                        ?? Enumerable.Empty<SDM.Flow.Models.FlowVariable>();
        return localVars.Concat(workspaceVars)
            .FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// On a miss, returns false with String as the type.
    /// </summary>
    private bool TryResolveFlowVariableType(out VarType type)
    {
        var variable = FindFlowVariable(_ref);
        type = variable != null ? ToVarType(variable.DataType) : VarType.String;
        return variable != null;
    }

    private static PickedVariable ToPickedVariable(SDM.Flow.Models.FlowVariable variable)
        => new()
        {
            Path = variable.Name,
            DisplayPath = variable.Name,
            Source = VariablePickerSource.Flow,
            Type = ToVarType(variable.DataType),
            ValueText = (variable.Value ?? variable.DefaultValue)?.ToString() ?? string.Empty
        };

    /// <summary>
    /// Example: " Float " lowers to "float" and maps to Double; null, "string" or any unknown name
    /// maps to String.
    /// </summary>
    private static VarType ToVarType(string? dataType) => dataType?.Trim().ToLowerInvariant() switch
    {
        "bool" or "boolean" => VarType.Bool,
        "int" => VarType.Int,
        "long" => VarType.Long,
        "double" or "float" or "decimal" => VarType.Double,
        _ => VarType.String
    };

    /// <summary>
    /// Path is cleared before Source is reset, so the Source setter finds an empty path and does
    /// not clear it again; VarType is reset explicitly because the Path setter may leave the old
    /// type.
    /// </summary>
    private void OnClear(object? _)
    {
        _displayPath = string.Empty;
        _ref = string.Empty;
        Path = string.Empty;
        Source = VariablePickerSource.Global;
        VarType = VarType.String;
    }

    /// <summary>
    /// The old subscription is disposed first, so at most one is live. Flow variables are never
    /// subscribed; their values update only through RefreshCurrentValue.
    /// </summary>
    private void RefreshVariableSubscription()
    {
        _variableSubscription?.Dispose();
        _variableSubscription = null;

        if (Source != VariablePickerSource.Global || IsEmpty || _variableService == null)
        {
            return;
        }

        var variablePath = ResolvePath(_ref);
        if (string.IsNullOrWhiteSpace(variablePath))
        {
            return;
        }

        _variableSubscription = _variableService.SubscribeConflated(variablePath, _ =>
        {
            NotifyCurrentValueChanged();
        });
    }

    /// <summary>
    /// From a non-UI thread, the method re-queues itself on the dispatcher with BeginInvoke; with
    /// no Application it raises the notifications on the calling thread.
    /// </summary>
    private void NotifyCurrentValueChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(NotifyCurrentValueChanged));
            return;
        }

        OnPropertyChanged(nameof(CurrentValueText));
        OnPropertyChanged(nameof(VariableNameText));
        OnPropertyChanged(nameof(DisplayText));
    }

    public void Dispose()
    {
        _variableSubscription?.Dispose();
        _variableSubscription = null;
    }

    public event EventHandler? BrowseRequested;

    /// <summary>
    /// Whitespace-only paths become null so callers can skip subscribing.
    /// </summary>
    private string? ResolvePath(string path) => string.IsNullOrWhiteSpace(path) ? null : path;
    /// <summary>
    /// "Variable" types come from the global definition; any other non-empty ResourceId, including
    /// "FlowVariable", is typed from the matching flow variable, defaulting to String.
    /// </summary>
    private VarType ResolveInitialVarType(ResourceValue? initial)
    {
        if (initial == null || initial.IsEmpty)
        {
            return VarType.String;
        }

        if (initial.ResourceId == "Variable")
        {
            return _variableService?.GetDef(initial.Path)?.Type ?? VarType.String;
        }

        var localVariable = FindFlowVariable(initial.Path);
        return localVariable != null ? ToVarType(localVariable.DataType) : VarType.String;
    }
}

/// <summary>
/// Pairs a source with its label; ToString returns the label so list controls display it.
/// </summary>
public sealed class VariablePickerSourceOption
{
    public VariablePickerSourceOption(VariablePickerSource value, string label)
    {
        Value = value;
        Label = label;
    }

    public VariablePickerSource Value { get; }
    public string Label { get; }

    public override string ToString() => Label;
}

public static class VariableSelectionServiceExtensions
{
    /// <summary>
    /// Opens the full selection with global variables included, preselecting currentPath when it is
    /// not blank.
    /// </summary>
    public static PickedVariable? Pick(this IVariableSelectionService service, VarType? typeFilter = null, string? currentPath = null, bool includeReadOnly = true)
    {
        var result = service.Select(new VariableSelectionRequest
        {
            Title = Loc.T("Flow.VariablePicker.Title", "选择变量"),
            IncludeGlobalVariables = true,
            IncludeReadOnly = includeReadOnly,
            AllowedTypes = ToAllowedTypes(typeFilter),
            CurrentPaths = string.IsNullOrWhiteSpace(currentPath) ? Array.Empty<string>() : new[] { currentPath! }
        });

        return result?.SelectedItem == null ? null : FromSelectionItem(result.SelectedItem);
    }

    /// <summary>
    /// Shows only the given candidates, with the service's own global variables excluded. A result
    /// is matched back to its original candidate by path case-insensitively, so DisplayPath, Source
    /// and ValueText are preserved; otherwise it is rebuilt from the selection item.
    /// </summary>
    public static PickedVariable? PickFromCandidates(this IVariableSelectionService service, IEnumerable<PickedVariable> candidates, VarType? typeFilter = null, string? currentPath = null)
    {
        var candidateList = candidates.ToList();
        var result = service.Select(new VariableSelectionRequest
        {
            Title = Loc.T("Flow.VariablePicker.Title", "选择变量"),
            IncludeGlobalVariables = false,
            IncludeReadOnly = true,
            AllowedTypes = ToAllowedTypes(typeFilter),
            CurrentPaths = string.IsNullOrWhiteSpace(currentPath) ? Array.Empty<string>() : new[] { currentPath! },
            AdditionalItems = candidateList.Select(ToSelectionItem).ToList()
        });

        if (result?.SelectedItem == null)
        {
            return null;
        }

        return candidateList.FirstOrDefault(candidate => string.Equals(candidate.Path, result.SelectedItem.Path, StringComparison.OrdinalIgnoreCase))
               ?? FromSelectionItem(result.SelectedItem);
    }

    private static IReadOnlyList<VarType> ToAllowedTypes(VarType? typeFilter)
        => typeFilter is null ? Array.Empty<VarType>() : new[] { typeFilter.Value };

    /// <summary>
    /// Leaf and group path are split from DisplayPath, falling back to Path when DisplayPath is
    /// blank; the source maps to "Flow" or "Global".
    /// </summary>
    private static ResourceSelectionItem ToSelectionItem(PickedVariable variable)
    {
        var sourceId = variable.Source == VariablePickerSource.Flow ? "Flow" : "Global";

        return new ResourceSelectionItem
        {
            Path = variable.Path,
            DisplayName = VariablePath.ExtractLeaf(string.IsNullOrWhiteSpace(variable.DisplayPath) ? variable.Path : variable.DisplayPath),
            SourceId = sourceId,
            SourceDisplayName = variable.Source == VariablePickerSource.Flow
                ? Loc.T("Flow.VariablePicker.SourceFlow", "流程变量")
                : Loc.T("Flow.VariablePicker.SourceGlobal", "全局变量"),
            GroupPath = VariablePath.ExtractGroupPath(string.IsNullOrWhiteSpace(variable.DisplayPath) ? variable.Path : variable.DisplayPath) ?? string.Empty,
            TypeId = variable.Type.ToString(),
            TypeDisplayName = variable.Type.ToString(),
            ValueText = variable.ValueText
        };
    }

    /// <summary>
    /// An unparsable TypeId leaves the type at the enum's default value; any SourceId other than
    /// "Flow" maps to Global.
    /// </summary>
    private static PickedVariable FromSelectionItem(ResourceSelectionItem item)
    {
        Enum.TryParse<VarType>(item.TypeId, ignoreCase: true, out var type);
        var displayPath = VariableRowViewModel.CreateDisplayPath(item.Path, item.DisplayName);
        return new PickedVariable
        {
            Path = item.Path,
            DisplayPath = displayPath,
            Source = string.Equals(item.SourceId, "Flow", StringComparison.OrdinalIgnoreCase)
                ? VariablePickerSource.Flow
                : VariablePickerSource.Global,
            Type = type,
            ValueText = item.ValueText
        };
    }
}

/// <summary>
/// Defaults to the Auto source and String type until a builder fills it in.
/// </summary>
public sealed class PickedVariable
{
    public string Path { get; set; } = string.Empty;
    public string DisplayPath { get; set; } = string.Empty;
    public VariablePickerSource Source { get; set; } = VariablePickerSource.Auto;
    public VarType Type { get; set; } = VarType.String;
    public string ValueText { get; set; } = string.Empty;
}
