/*
 * Backs the node settings dialog that edits the safety condition groups of a flow node's working
 * copy. On construction, it reads the group IDs stored under the ConditionGroupIds parameter and
 * merges them with the groups listed by the optional catalog. It builds one
 * ConditionGroupSelectionItem per group and adds orphan items for stored IDs the catalog no longer
 * lists. OK validates against the engine state, writes the selected IDs back into the working copy
 * and asks the view to close; Cancel only asks to close. Nothing is loaded or written while the
 * node's safety policy is None.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Plugin.Flow.Editor.Wpf.Services.NodeSettings;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Flow.Editor.Wpf.ViewModels.NodeSettings;

/// <summary>
/// 条件组多选项。
/// </summary>
public sealed class ConditionGroupSelectionItem : ObservableObject
{
    private bool _isSelected;

    public ConditionGroupSelectionItem(string groupId, string name, string message, bool isEnabled)
    {
        GroupId = groupId;
        Name = name;
        Message = message;
        IsEnabled = isEnabled;
    }

    /// <summary>规则组 ID。</summary>
    public string GroupId { get; }

    /// <summary>规则组名称。</summary>
    public string Name { get; }

    /// <summary>规则组消息。</summary>
    public string Message { get; }

    /// <summary>规则组是否启用。</summary>
    public bool IsEnabled { get; }

    /// <summary>是否选中。</summary>
    public bool IsSelected
    {
        get => _isSelected;
        // Goes through SetProperty so bound checkboxes are told about changes.
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>孤儿条目：仅出现在参数中但目录里已不存在（已删除的规则组）。</summary>
    public bool IsOrphan { get; init; }
}

/// <summary>
/// 当前仅用于自动化流程安全属性保存。
/// </summary>
public sealed class FlowNodeSettingsDialogViewModel : ObservableObject
{
    /// <summary>
    /// The working-copy parameter under which the selected group IDs are both read and written.
    /// </summary>
    public const string ConditionGroupIdsParameterKey = "ConditionGroupIds";

    private readonly FlowNodeSettingsContext _context;
    private readonly IConditionGroupCatalog? _conditionGroupCatalog;
    private string? _validationMessage;

    public FlowNodeSettingsDialogViewModel(FlowNodeSettingsContext context)
        : this(context, null)
    {
    }

    public FlowNodeSettingsDialogViewModel(FlowNodeSettingsContext context, IConditionGroupCatalog? conditionGroupCatalog)
    {
        _context = context;
        _conditionGroupCatalog = conditionGroupCatalog;
        // Must exist before LoadConditionGroupSelections runs, because that method fills it.
        ConditionGroupSelections = new ObservableCollection<ConditionGroupSelectionItem>();
        LoadConditionGroupSelections();
        OkCommand = new RelayCommand(Ok);
        CancelCommand = new RelayCommand(Cancel);
    }

    public ICommand OkCommand { get; }
    public ICommand CancelCommand { get; }
    public Action<bool>? RequestClose { get; set; }

    public string? ValidationMessage
    {
        get => _validationMessage;
        private set => SetProperty(ref _validationMessage, value);
    }

    public FlowNodeEditSession Session => _context.Session;
    public FlowNodeViewModel WorkingCopy => _context.Session.WorkingCopy;
    /// <summary>
    /// Only a stopped or faulted engine allows edits, and Validate passes at once in these states.
    /// </summary>
    public bool IsEditable => _context.EngineState is FlowEngineState.Stopped or FlowEngineState.Faulted;
    public string NodeTypeText => WorkingCopy.NodeType;
    public string GroupText => WorkingCopy.Group;
    public string SafetyPolicyText => WorkingCopy.SafetyPolicy.ToString();
    public string EngineStateText => _context.EngineState.ToString();

    /// <summary>
    /// 未设置安全策略的节点不展示安全属性区域。
    /// </summary>
    public bool IsSafetySectionVisible => WorkingCopy.SafetyPolicy != FlowNodeSafetyPolicy.None;

    /// <summary>
    /// 是否要求至少选择一个条件组（供 XAML 校验提示使用）。
    /// </summary>
    public bool IsConditionGroupRequired =>
        WorkingCopy.SafetyPolicy == FlowNodeSafetyPolicy.ApplyOnlyIfLast;

    /// <summary>
    /// 当前无任何可选条件组时为 true，供 XAML 展示空状态占位。
    /// </summary>
    public bool HasNoConditionGroups =>
        ConditionGroupSelections.All(item => item.IsOrphan);

    /// <summary>
    /// 条件组多选列表。
    /// </summary>
    public ObservableCollection<ConditionGroupSelectionItem> ConditionGroupSelections { get; }

    /// <summary>
    /// Leaves the parameter untouched when the safety section is hidden. Otherwise it stores the
    /// selected IDs, orphans included, as a List&lt;string&gt; in catalog-then-orphan order.
    /// </summary>
    public void ApplyToWorkingCopy()
    {
        if (!IsSafetySectionVisible)
        {
            return;
        }

        var selectedIds = ConditionGroupSelections
            .Where(item => item.IsSelected)
            .Select(item => item.GroupId)
            .ToList();
        // 未选中时移除参数键，而不是写入空列表。
        if (selectedIds.Count == 0)
        {
            WorkingCopy.Parameters.Remove(ConditionGroupIdsParameterKey);
        }
        else
        {
            WorkingCopy.Parameters[ConditionGroupIdsParameterKey] = selectedIds;
        }
    }

    private void Ok()
    {
        // Validation comes first. On failure the errors are shown one per line, and the working
        // copy and dialog stay as they are.
        var validation = Validate();
        if (!validation.IsValid)
        {
            ValidationMessage = string.Join(Environment.NewLine, validation.Errors);
            return;
        }

        // Clears a message left by an earlier failed attempt before applying and closing with
        // true.
        ValidationMessage = null;
        ApplyToWorkingCopy();
        RequestClose?.Invoke(true);
    }

    private void Cancel()
    {
        RequestClose?.Invoke(false);
    }

    public FlowNodeSettingsValidationResult Validate()
    {
        // 停止态与启动异常态可编辑。
        if (IsEditable)
        {
            return FlowNodeSettingsValidationResult.Success;
        }

        // While the engine runs, a node with any safety policy is rejected, and so is a node whose
        // descriptor settings require a stopped engine; other nodes pass. For example, a running
        // engine with policy None and no descriptor gives Success.
        var policyChangedWhileRunning = WorkingCopy.SafetyPolicy != FlowNodeSafetyPolicy.None
            || _context.Descriptor?.Settings?.RequiresStoppedEngine == true;

        return policyChangedWhileRunning
            ? FlowNodeSettingsValidationResult.Failure(Loc.T(
                "Flow.NodeSettingsRunningReadOnly",
                "流程运行中不可提交该节点设置。"))
            : FlowNodeSettingsValidationResult.Success;
    }

    private void LoadConditionGroupSelections()
    {
        if (!IsSafetySectionVisible)
        {
            return;
        }

        var selectedIds = ReadSelectedIdsFromParameters();
        // Without a catalog, the list holds only orphans, so every stored ID still shows as
        // selected.
        var catalogGroups = _conditionGroupCatalog?.ListGroups()
            ?? Array.Empty<SDM.Core.Models.SafetyRuleOption>();

        var knownIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in catalogGroups)
        {
            // Blank IDs are skipped, and a repeated ID, compared ignoring case, keeps only its
            // first entry.
            if (string.IsNullOrWhiteSpace(group.RuleId) || !knownIds.Add(group.RuleId))
            {
                continue;
            }

            // A group without a name is shown under its ID.
            var name = string.IsNullOrWhiteSpace(group.Name) ? group.RuleId : group.Name;
            var item = new ConditionGroupSelectionItem(group.RuleId, name, group.Message ?? string.Empty, group.Enabled)
            {
                IsSelected = selectedIds.Contains(group.RuleId),
            };
            ConditionGroupSelections.Add(item);
        }

        // 参数中存在但目录已被删除的条件组 ID 作为孤儿条目保留
        foreach (var orphanId in selectedIds)
        {
            if (knownIds.Contains(orphanId))
            {
                continue;
            }

            // Orphans use the ID as their name, have no message, show as disabled and start
            // selected, so pressing OK keeps them unless the user unticks them.
            ConditionGroupSelections.Add(new ConditionGroupSelectionItem(orphanId, orphanId, string.Empty, false)
            {
                IsSelected = true,
                IsOrphan = true,
            });
        }
    }

    /// <summary>
    /// 从工作副本参数中读取已选条件组 ID 集合。
    /// 参数值兼容分隔字符串、字符串集合、IEnumerable 对象三种形态。
    /// </summary>
    private HashSet<string> ReadSelectedIdsFromParameters()
    {
        // Case-insensitive, matching the known-ID set, so "Ab" and "aB" count as one ID.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!WorkingCopy.Parameters.TryGetValue(ConditionGroupIdsParameterKey, out var value) || value == null)
        {
            return ids;
        }

        switch (value)
        {
            // Strings must be matched before the enumerable cases, because a string is also a
            // sequence of characters. For example, "A; b|,A" splits into "A", " b" and "A" and
            // yields {A, b}.
            case string text:
                foreach (var item in text.Split([',', ';', '|'], StringSplitOptions.RemoveEmptyEntries))
                {
                    var trimmed = item.Trim();
                    if (!string.IsNullOrWhiteSpace(trimmed))
                    {
                        ids.Add(trimmed);
                    }
                }

                break;
            case IEnumerable<string> values:
                foreach (var item in values)
                {
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        ids.Add(item.Trim());
                    }
                }

                break;
            // Any other sequence, such as a list of objects, is read through ToString. Values of
            // any other type fall through and give an empty set.
            case System.Collections.IEnumerable enumerable:
                foreach (var item in enumerable)
                {
                    var itemText = item?.ToString();
                    if (!string.IsNullOrWhiteSpace(itemText))
                    {
                        ids.Add(itemText.Trim());
                    }
                }

                break;
        }

        return ids;
    }
}
