/*
 * Edits a parameter whose value is a comma-separated list of option values, shown as checkable
 * options with a search filter and bulk commands. The initial string is parsed into an ordered,
 * de-duplicated list that seeds each option's checked state. Every per-option toggle reports back
 * through a callback that appends or removes the value in that order list and then refreshes the
 * counts, the summary and the change notification. Filtering reads a separately committed search
 * text, so typing alone does not re-filter until SearchCommand runs. GetCurrentValue joins the
 * order list, so values come out in parsed order first, then in the order they were checked.
 */
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.Windows.Input;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using System.ComponentModel;
using System.Collections;

namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

public class MultiSelectParamItem : ParamItemBase
{
    /// <summary>
    /// Selected values in the order they were picked: initial values keep their parsed order, newly
    /// checked values are appended and unchecked ones are removed; entries with no checked option
    /// are skipped by GetCurrentValue.
    /// </summary>
    private readonly List<string> _selectionOrder;
    private string _searchText = string.Empty;
    // 搜索结果跟随搜索按钮、Enter 或快捷键提交，而不是每敲一个字符都立刻过滤。
    private string _appliedSearchText = string.Empty;

    public MultiSelectParamItem(
        ParamDescriptor descriptor,
        object? initial,
        IReadOnlyList<ParamOptionInfo> options,
        Action<string, object?> writeBack) : base(descriptor, writeBack)
    {
        _selectionOrder = ParseSelectedValues(initial).ToList();
        // Ordinal set, so an option starts checked only when its value matches a parsed entry
        // exactly, case included.
        var selected = _selectionOrder.ToHashSet(StringComparer.Ordinal);
        Options = new ObservableCollection<SelectableParamOption>(options.Select(option =>
            new SelectableParamOption(option, selected.Contains(option.Value), OnOptionSelectionChanged)));
        // The filter is attached to the default view over Options and is re-evaluated only when
        // Refresh is called.
        FilteredOptions = CollectionViewSource.GetDefaultView(Options);
        FilteredOptions.Filter = FilterOption;
        SearchCommand = new RelayCommand(ApplySearch);
        SelectFilteredCommand = new RelayCommand(SetFilteredSelectionToSelected);
        ClearCommand = new RelayCommand(ClearSelection);
        InvertFilteredCommand = new RelayCommand(InvertFilteredSelection);
    }

    public ObservableCollection<SelectableParamOption> Options { get; }
    public ICollectionView FilteredOptions { get; }
    public ICommand SearchCommand { get; }
    public ICommand SelectFilteredCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand InvertFilteredCommand { get; }

    public string SearchText
    {
        get => _searchText;
        // Null becomes empty; storing the text does not re-filter, only ApplySearch does.
        set => SetProperty(ref _searchText, value ?? string.Empty);
    }

    private void ApplySearch()
    {
        // Commits the typed text, then refreshes the view so FilterOption sees it.
        _appliedSearchText = _searchText;
        FilteredOptions.Refresh();
    }

    public int SelectedCount => Options.Count(x => x.IsSelected);
    public int TotalCount => Options.Count;
    /// <summary>
    /// Uses the localized format with the inline text as fallback, e.g. 2 of 5 checked fills the
    /// selected format with 2 and 5.
    /// </summary>
    public string SelectionSummary => SelectedCount == 0
        ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.T("Flow.MultiSelectNoneFormat", "未选择 / 共 {0} 项"), TotalCount)
        : string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.T("Flow.MultiSelectSelectedFormat", "已选择 {0} / {1} 项"), SelectedCount, TotalCount);

    /// <summary>
    /// Walks the order list and keeps only values whose option is currently checked, e.g. order [b,
    /// a] with both checked gives "b,a"; nothing checked gives an empty string, not null.
    /// </summary>
    public override object? GetCurrentValue()
        => string.Join(",", _selectionOrder.Where(value => Options.Any(option => option.Value == value && option.IsSelected)));

    private bool FilterOption(object item)
    {
        if (item is not SelectableParamOption option)
            return false;
        // Blank or whitespace-only applied text shows every option.
        if (string.IsNullOrWhiteSpace(_appliedSearchText))
            return true;
        // The value match is case-sensitive while the label match ignores case, so "x" matches the
        // label "X1" but not the value "X1".
        return option.Value.Contains(_appliedSearchText)
            || option.DisplayLabel.IndexOf(_appliedSearchText, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void SetFilteredSelectionToSelected()
    {
        // Iterates a snapshot of the visible options so the live view is not enumerated while each
        // change callback runs; already checked options raise no callback because SetProperty
        // reports no change.
        foreach (var option in FilteredOptions.Cast<SelectableParamOption>().ToList())
            option.SetSelected(true, notify: true);
        // Raised once more after the loop, so counts, summary and the change notification fire
        // even when no option changed.
        NotifyOptionChanged();
    }

    private void ClearSelection()
    {
        // Clears every option, including those hidden by the search.
        foreach (var option in Options)
            option.SetSelected(false, notify: true);
        NotifyOptionChanged();
    }

    private void InvertFilteredSelection()
    {
        // Only options passing the current filter are inverted; hidden ones keep their state.
        foreach (var option in FilteredOptions.Cast<SelectableParamOption>().ToList())
            option.SetSelected(!option.IsSelected, notify: true);
        NotifyOptionChanged();
    }

    private void OnOptionSelectionChanged(SelectableParamOption option)
    {
        // Selecting appends the value only if absent, keeping the order list free of duplicates;
        // deselecting removes every ordinal match.
        if (option.IsSelected)
        {
            if (!_selectionOrder.Contains(option.Value, StringComparer.Ordinal))
                _selectionOrder.Add(option.Value);
        }
        else
        {
            _selectionOrder.RemoveAll(value => string.Equals(value, option.Value, StringComparison.Ordinal));
        }

        NotifyOptionChanged();
    }

    private void NotifyOptionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionSummary));
        NotifyChange();
    }

    public override void RefreshLocalization()
    {
        base.RefreshLocalization();
        // Each option re-localizes its label, then the view is refreshed because the label filter
        // depends on the new text.
        foreach (var option in Options)
        {
            option.RefreshLocalization(Descriptor);
        }
        FilteredOptions.Refresh();
        OnPropertyChanged(nameof(SelectionSummary));
    }

    /// <summary>
    /// Splits on commas, trims, drops blanks and keeps the first of ordinal duplicates: " b, a,,b"
    /// gives [b, a]; null gives an empty sequence.
    /// </summary>
    private static IEnumerable<string> ParseSelectedValues(object? initial)
        => (initial?.ToString() ?? string.Empty)
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.Ordinal);
}

public class SelectableParamOption : ObservableObject
{
    private readonly Action<SelectableParamOption> _onChanged;
    private bool _isSelected;

    public SelectableParamOption(ParamOptionInfo option, bool isSelected, Action<SelectableParamOption> onChanged)
    {
        Option = option;
        // Stores the initial state directly, so constructing an option never invokes the callback.
        _isSelected = isSelected;
        _onChanged = onChanged;
    }

    public ParamOptionInfo Option { get; private set; }
    public string Value => Option.Value;
    public string DisplayLabel => Option.DisplayLabel;
    /// <summary>
    /// Text after the first " - " in the label, e.g. "Station - X1" gives "X1"; without the
    /// separator it is the whole label.
    /// </summary>
    public string AxisName => ParseAxisName(DisplayLabel);
    public string HomeMode => GetMetadata("HomeMode");
    public string Direction => GetMetadata("HomeDirection");
    public string Velocity => GetMetadata("HomeVelocityMmPerSec", "");
    public string Acceleration => GetMetadata("AccelerationMmPerSec2", "");
    public string Deceleration => GetMetadata("DecelerationMmPerSec2", "");
    public string Offset => GetMetadata("HomeOffsetMm", "mm");

    public bool IsSelected
    {
        get => _isSelected;
        // Setting through the property always passes notify true, so the owner is told of the
        // change.
        set => SetSelected(value);
    }

    public void SetSelected(bool value, bool notify = true)
    {
        // The callback runs only when the value actually changed and notify is true.
        if (SetProperty(ref _isSelected, value) && notify)
            _onChanged(this);
    }

    public void RefreshLocalization(ParamDescriptor descriptor)
    {
        // Replaces Option with a localized copy, then announces the label-derived properties.
        Option = FlowLocalization.LocalizeParamOption(descriptor, Option);
        OnPropertyChanged(nameof(DisplayLabel));
        OnPropertyChanged(nameof(AxisName));
    }

    private string GetMetadata(string key, string? unit = null)
    {
        // A missing metadata map, an absent key or a null value all show "-".
        if (Option.Metadata is null || !Option.Metadata.TryGetValue(key, out var value) || value is null)
            return "-";
        var text = FormatMetadataValue(value);
        // A null unit returns the bare text; otherwise the unit follows a space, e.g. 5 with "mm"
        // gives "5 mm".
        return unit is null ? text : $"{text} {unit}";
    }

    /// <summary>
    /// Floating and decimal values use invariant culture with up to ten decimals and no trailing
    /// zeros, e.g. 1.50 gives "1.5"; other formattable values also use invariant culture.
    /// </summary>
    private static string FormatMetadataValue(object value)
        => value switch
        {
            double d => d.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture),
            float f => f.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture),
            decimal m => m.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            _ => value.ToString() ?? string.Empty
        };

    private static string ParseAxisName(string displayLabel)
    {
        var dash = displayLabel.IndexOf(" - ", StringComparison.Ordinal);
        return dash >= 0 ? displayLabel[(dash + 3)..] : displayLabel;
    }
}
