/*
 * Shows a modal window for editing one variable row through a private binding model built from the
 * row and a variable type registry. The model keeps the type category and the data type consistent
 * in both directions: choosing a category re-normalises the type, and choosing a type moves the
 * category. Save rejects a blank name and otherwise closes with a true result. The caller then
 * calls GetEditedRow, which merges identity fields kept from the original row with the edited
 * fields from the model into a new row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Prism.Dialogs;
using Plugin.Flow.Editor.Wpf.ViewModels;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace Plugin.Flow.Editor.Wpf.Views;

/// <summary>
/// VariableRowEditDialog.xaml 的交互逻辑。
/// <para>
/// 变量行编辑对话框，用于编辑单个变量的属性。
/// </para>
/// </summary>
public partial class VariableRowEditDialog : ThemedWindow
{
    /// <summary>
    /// Source row; its Key, Group, Path and IsReadOnly are copied unchanged into the result of
    /// GetEditedRow.
    /// </summary>
    private readonly VariableRowViewModel _editedRow;
    /// <summary>
    /// May be null; in that case validation warnings are skipped silently.
    /// </summary>
    private readonly IDialogService? _dialogService;

    /// <summary>
    /// 初始化变量行编辑对话框。
    /// </summary>
    /// <param name="editedRow">要编辑的变量行视图模型。</param>
    /// <param name="showCurrentValue">是否显示当前值。</param>
    /// <param name="variableTypeRegistry">变量类型注册表。</param>
    /// <param name="dialogService">对话框服务（可选）。</param>
    /// <exception cref="ArgumentNullException">当关键参数为null时抛出。</exception>
    public VariableRowEditDialog(
        VariableRowViewModel editedRow,
        bool showCurrentValue,
        IVariableTypeRegistry variableTypeRegistry,
        IDialogService? dialogService)
    {
        // Both null checks run before InitializeComponent, so a bad argument throws before any UI
        // is built.
        _editedRow = editedRow ?? throw new ArgumentNullException(nameof(editedRow));
        _dialogService = dialogService;
        ArgumentNullException.ThrowIfNull(variableTypeRegistry);

        InitializeComponent();
        // The model gets its values once, here; edits in the window never write back to
        // _editedRow.
        DataContext = new VariableRowEditDialogModel(_editedRow, showCurrentValue, variableTypeRegistry);
    }
    
    /// <summary>
    /// 获取编辑后的变量行。
    /// <para>
    /// 从数据上下文中提取编辑后的值，创建一个新的变量行视图模型。
    /// </para>
    /// </summary>
    /// <returns>编辑后的变量行视图模型。</returns>
    public VariableRowViewModel GetEditedRow()
    {
        // The cast assumes DataContext is still the model set in the constructor. The name is
        // trimmed, so "  Speed " becomes "Speed"; the other text fields are kept as typed, and
        // Path comes from the original row, not from the model.
        var model = (VariableRowEditDialogModel)DataContext;
        return new VariableRowViewModel
        {
            Key = _editedRow.Key,
            Group = _editedRow.Group,
            Path = _editedRow.Path,
            IsReadOnly = _editedRow.IsReadOnly,
            Name = model.Name.Trim(),
            DataType = model.DataType,
            DefaultValue = model.DefaultValue,
            CurrentValue = model.CurrentValue,
            Description = model.Description,
        };
    }

    /// <summary>
    /// OnSaveClick 保存按钮单击事件处理。
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
        => AsyncUi.FireAndForget(TrySaveAsync, "Flow.VariableEditor.SaveRow");

    /// <summary>
    /// TrySaveAsync 异步尝试保存。
    /// 名称为空时提示警告；否则以确认结果关闭对话框。
    /// </summary>
    private async System.Threading.Tasks.Task TrySaveAsync()
    {
        if (DataContext is not VariableRowEditDialogModel model)
        {
            return;
        }

        // A whitespace-only name is rejected here, so the trim in GetEditedRow never yields an
        // empty name from a saved dialog.
        if (string.IsNullOrWhiteSpace(model.Name))
        {
            if (_dialogService is not null)
            {
                await _dialogService.ShowWarningAsync(Loc.T("Variable.ErrNameRequired", "名称不能为空。"), Loc.T("Variable.ValidationTitle", "校验"));
            }
            return;
        }

        // A true DialogResult makes the caller's ShowDialog return true, which leads it to read
        // GetEditedRow.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// OnCancelClick 取消按钮单击事件处理。
    /// 以取消结果关闭对话框。
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // A false result makes the caller return without reading the edited row.
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// VariableRowEditDialogModel 变量行编辑对话框模型。
    /// <para>
    /// 封装变量编辑对话框的数据绑定模型。
    /// </para>
    /// </summary>
    private sealed class VariableRowEditDialogModel : INotifyPropertyChanged
    {
        /// <summary>
        /// 变量类型注册表。
        /// </summary>
        private readonly IVariableTypeRegistry _registry;
        /// <summary>
        /// 当前选中的变量类型类别ID。
        /// </summary>
        private string _typeCategoryId;
        /// <summary>
        /// 当前选中的变量数据类型。
        /// </summary>
        private string _dataType;

        /// <summary>
        /// 初始化变量编辑对话框模型。
        /// </summary>
        /// <param name="row">变量行视图模型。</param>
        /// <param name="showCurrentValue">是否显示当前值。</param>
        /// <param name="registry">变量类型注册表。</param>
        public VariableRowEditDialogModel(VariableRowViewModel row, bool showCurrentValue, IVariableTypeRegistry registry)
        {
            _registry = registry;
            // Passing a null category makes NormalizeSelection derive the category from the row's
            // data type; the pair is stored in the backing fields without raising change events.
            TypeCategories = registry.GetCategories();
            (string categoryId, string dataType) = _registry.NormalizeSelection(null, row.DataType);

            _typeCategoryId = categoryId;
            _dataType = dataType;
            Name = row.Name;
            Path = row.Path;
            DefaultValue = row.DefaultValue;
            CurrentValue = row.CurrentValue;
            Description = row.Description;
            IsReadOnly = row.IsReadOnly;
            ShowCurrentValue = showCurrentValue;
        }

        /// <summary>
        /// 属性变化事件。
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// 变量名称。
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// 变量路径。
        /// </summary>
        public string Path { get; set; } = string.Empty;
        /// <summary>
        /// 可用的变量类型类别列表。
        /// </summary>
        public IReadOnlyList<VariableTypeCategoryInfo> TypeCategories { get; }

        /// <summary>
        /// 变量类型类别ID。
        /// </summary>
        public string TypeCategoryId
        {
            get => _typeCategoryId;
            set
            {
                // The comparison ignores case, so setting "numeric" over "Numeric" changes nothing
                // and raises nothing.
                if (string.Equals(_typeCategoryId, value, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _typeCategoryId = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TypeCategoryId)));
                // AvailableTypeItems is computed from the category, so raising its change makes
                // the binding re-read the type list.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvailableTypeItems)));

                // The data type is re-normalised to fit the new category. If the DataType setter
                // then resolves a category that differs, ignoring case, from the one just set, it
                // overwrites it.
                DataType = _registry.NormalizeSelection(value, DataType).DataType;
            }
        }

        /// <summary>
        /// 可用的类型列表（基于当前类别）。
        /// </summary>
        public IReadOnlyList<VariableTypeListItem> AvailableTypeItems => _registry.GetTypeItemsByCategory(TypeCategoryId);

        /// <summary>
        /// 变量数据类型。
        /// </summary>
        public string DataType
        {
            get => _dataType;
            set
            {
                if (string.Equals(_dataType, value, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _dataType = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DataType)));

                // Reverse sync: picking a type from another category moves the category and list.
                // The field is written directly, so the TypeCategoryId setter, and its
                // re-normalising of the data type, is bypassed.
                string normalizedCategory = _registry.ResolveCategoryId(value);
                if (!string.Equals(_typeCategoryId, normalizedCategory, StringComparison.OrdinalIgnoreCase))
                {
                    _typeCategoryId = normalizedCategory;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TypeCategoryId)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvailableTypeItems)));
                }
            }
        }

        /// <summary>
        /// 默认值。
        /// </summary>
        public string DefaultValue { get; set; } = string.Empty;
        /// <summary>
        /// 当前值。
        /// </summary>
        public string CurrentValue { get; set; } = string.Empty;
        /// <summary>
        /// 描述说明。
        /// </summary>
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// 是否只读。
        /// </summary>
        public bool IsReadOnly { get; }
        /// <summary>
        /// 是否显示当前值。
        /// </summary>
        public bool ShowCurrentValue { get; }
        /// <summary>
        /// 是否可编辑（非只读）。
        /// </summary>
        public bool CanEdit => !IsReadOnly;
        /// <summary>
        /// 是否可编辑主值（非只读）。
        /// </summary>
        public bool CanEditPrimaryValue => !IsReadOnly;
        /// <summary>
        /// 主值标签（显示当前值时为"默认值"，否则为"值"）。
        /// </summary>
        public string PrimaryValueLabel => ShowCurrentValue ? Loc.T("Variable.ColDefault", "默认值") : Loc.T("Variable.ColValue", "值");
    }
}
