/*
 * Keeps an SfDataGrid of variable rows in step with a VariableEditorViewModel and routes every
 * edit back through that view model. When the DataContext changes, the view moves its
 * PropertyChanged subscription to the new view model and applies the primary value column title
 * and the visibility of the current value column. Cell edits are blocked for the global-variable
 * target and for read-only rows. Committed cell edits are queued to run later, then validated and
 * synced. Dialog edits work on a copy and are applied only after validation. Header clicks apply
 * the view model's default sort instead of the grid's own sorting.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Prism.Dialogs;
using Plugin.Flow.Editor.Wpf.ViewModels;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;
using Syncfusion.UI.Xaml.Grid;

namespace Plugin.Flow.Editor.Wpf.Views;

/// <summary>
/// VariableEditorView.xaml 的交互逻辑。
/// <para>
/// 系统/配方级变量表编辑视图。
/// </para>
/// </summary>
public partial class VariableEditorView : ThemedUserControl
{
    /// <summary>
    /// 初始化变量编辑器视图。
    /// </summary>
    public VariableEditorView()
    {
        InitializeComponent();
        // Subscribed after InitializeComponent so the named columns exist by the time the handler
        // calls UpdateDynamicColumns.
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// DataContextChanged 事件处理。
    /// 解除旧 ViewModel 的属性变更订阅，订阅新 ViewModel 并刷新动态列。
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is VariableEditorViewModel oldVm)
        {
            // Detaching from the old view model stops it from retitling this grid's columns after
            // it has been replaced.
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        }

        if (e.NewValue is VariableEditorViewModel newVm)
        {
            newVm.PropertyChanged += OnViewModelPropertyChanged;
            // Applied at once because no PropertyChanged will arrive for values the new view model
            // already holds.
            UpdateDynamicColumns(newVm);
        }
    }

    /// <summary>
    /// ViewModel 属性变更事件处理。
    /// 主值列标题或当前值列可见性变化时刷新动态列。
    /// </summary>
    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is not VariableEditorViewModel vm)
        {
            return;
        }

        // Only these two properties affect the columns; all other notifications are ignored.
        if (e.PropertyName is nameof(VariableEditorViewModel.PrimaryValueHeader)
            or nameof(VariableEditorViewModel.ShowCurrentValueColumn))
        {
            UpdateDynamicColumns(vm);
        }
    }

    /// <summary>
    /// 更新动态列。
    /// 设置主值列标题及当前值列的可见性。
    /// </summary>
    private void UpdateDynamicColumns(VariableEditorViewModel vm)
    {
        DefaultValueColumn.HeaderText = vm.PrimaryValueHeader;
        CurrentValueColumn.IsHidden = !vm.ShowCurrentValueColumn;
    }

    /// <summary>
    /// CurrentCellBeginEdit 事件处理。
    /// 全局变量目标禁止单元格编辑；只读行禁止编辑。
    /// </summary>
    private void OnCurrentCellBeginEdit(object sender, CurrentCellBeginEditEventArgs e)
    {
        // For the global-variable target every in-grid edit is cancelled, so changes can only go
        // through OpenEditDialogAsync, which opens the global editor.
        if (DataContext is VariableEditorViewModel { IsGlobalVariableTarget: true })
        {
            e.Cancel = true;
            return;
        }

        // Read-only is judged from the grid's selected item.
        if (VariableGrid.SelectedItem is VariableRowViewModel row && row.IsReadOnly)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// PreviewMouseLeftButtonDown 事件处理。
    /// 单击列头时拦截表格自带排序，改为应用默认排序。
    /// </summary>
    private void OnGridPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // 仅处理列头单击；拖动调整列宽时不拦截。
        if (FindParent<GridHeaderCellControl>(e.OriginalSource as DependencyObject) is null)
        {
            // A press outside any header cell, such as on a data row, passes through untouched.
            return;
        }
        // A Thumb inside the header is the resize grip, so dragging a column width keeps its
        // normal behaviour.
        if (FindParent<Thumb>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        // Marking the press handled keeps the grid from running its built-in sort on this click.
        e.Handled = true;
        if (DataContext is VariableEditorViewModel vm)
        {
            vm.ApplyDefaultSort();
        }
    }

    /// <summary>
    /// FindParent 查找父元素。
    /// 沿可视树向上查找指定类型的元素（含自身）。
    /// </summary>
    private static T? FindParent<T>(DependencyObject? child)
        where T : DependencyObject
    {
        // The walk starts at the element itself and returns null if no ancestor matches, including
        // when OriginalSource is not a DependencyObject.
        while (child is not null)
        {
            if (child is T typed)
            {
                return typed;
            }
            child = VisualTreeHelper.GetParent(child);
        }
        return null;
    }

    /// <summary>
    /// CurrentCellEndEdit 事件处理。
    /// 在后台优先级异步应用当前单元格的编辑。
    /// </summary>
    private void OnCurrentCellEndEdit(object sender, CurrentCellEndEditEventArgs e)
    {
        if (DataContext is not VariableEditorViewModel vm
            || VariableGrid.CurrentItem is not VariableRowViewModel row)
        {
            return;
        }

        // The work is posted at Background priority, so it runs only after the dispatcher has
        // finished the higher-priority work already queued behind this end-edit event. vm and row
        // are captured now, not when the posted work runs.
        _ = Dispatcher.BeginInvoke(
            new Action(() => AsyncUi.FireAndForget(
                () => ApplyCurrentCellEditAsync(vm, row),
                "Flow.VariableEditor.ApplyCellEdit")),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// ApplyCurrentCellEditAsync 异步应用单元格编辑。
    /// 校验失败时提示警告并刷新变量列表；校验通过时同步到模型。
    /// </summary>
    private static async Task ApplyCurrentCellEditAsync(VariableEditorViewModel vm, VariableRowViewModel row)
    {
        // The row is passed as both original and edited, so its current in-grid values are checked
        // on their own.
        if (!vm.CanApplyRowEdits(row, row, out string? errorMessage))
        {
            var dialogService = vm.DialogService;
            if (dialogService is not null)
            {
                await dialogService.ShowWarningAsync(errorMessage ?? Loc.T("Variable.ErrValidationFailed", "校验失败。"), Loc.T("Variable.ValidationTitle", "校验"));
            }
            // On failure the model is not synced; the variable list is refreshed instead.
            vm.RefreshVariables();
            return;
        }

        vm.SyncToModel(refreshView: true);
    }

    /// <summary>
    /// OnEditSelectedVariableClick 编辑选中变量单击事件处理。
    /// 为当前选中的变量打开编辑对话框。
    /// </summary>
    private void OnEditSelectedVariableClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not VariableEditorViewModel vm || vm.SelectedVariable is null)
        {
            return;
        }

        // SelectedVariable is read inside the lambda, when FireAndForget invokes it.
        AsyncUi.FireAndForget(
            () => OpenEditDialogAsync(vm, vm.SelectedVariable),
            "Flow.VariableEditor.EditSelected");
    }

    /// <summary>
    /// OnEditRowClick 编辑行单击事件处理。
    /// 选中按钮所在行并打开编辑对话框。
    /// </summary>
    private void OnEditRowClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not VariableEditorViewModel vm ||
            sender is not FrameworkElement { Tag: VariableRowViewModel row })
        {
            return;
        }

        // The clicked row is selected first, so the selection matches the row being edited.
        vm.SelectedVariable = row;
        AsyncUi.FireAndForget(
            () => OpenEditDialogAsync(vm, row),
            "Flow.VariableEditor.EditRow");
    }

    /// <summary>
    /// OpenEditDialogAsync 打开编辑对话框（异步）。
    /// 全局变量目标打开全局变量编辑器，不可用时提示警告；
    /// 否则打开变量行编辑对话框，校验通过后应用编辑结果。
    /// </summary>
    private async Task OpenEditDialogAsync(VariableEditorViewModel vm, VariableRowViewModel row)
    {
        if (vm.IsGlobalVariableTarget)
        {
            // A false return means no global editor could be opened; a warning is shown if a
            // dialog service exists.
            if (!vm.OpenGlobalVariableDetailEditor(row))
            {
                var dialogService = vm.DialogService;
                if (dialogService is not null)
                {
                    await dialogService.ShowWarningAsync(Loc.T("Variable.ErrGlobalEditorUnavailable", "全局变量编辑器不可用。"), Loc.T("Variable.EditDialogTitle", "变量编辑"));
                }
            }
            return;
        }

        // The dialog edits a copy from CreateEditableCopy, so cancelling leaves the grid row
        // untouched. Owner ties the modal window to this view's window.
        var dialog = new VariableRowEditDialog(
            vm.CreateEditableCopy(row),
            vm.ShowCurrentValueColumn,
            vm.GetTypeRegistry(),
            vm.DialogService)
        {
            Owner = Window.GetWindow(this),
        };

        // ShowDialog blocks until the window closes; a false or null result both abort without
        // changes.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        VariableRowViewModel editedRow = dialog.GetEditedRow();
        // Validation compares the original row with the edited one, and on failure nothing is
        // applied.
        if (!vm.CanApplyRowEdits(row, editedRow, out string? errorMessage))
        {
            var dialogService = vm.DialogService;
            if (dialogService is not null)
            {
                await dialogService.ShowWarningAsync(errorMessage ?? Loc.T("Variable.ErrValidationFailed", "校验失败。"), Loc.T("Variable.ValidationTitle", "校验"));
            }
            return;
        }

        vm.ApplyRowEdits(row, editedRow);
    }

    /// <summary>
    /// PreviewMouseRightButtonDown 事件处理。
    /// 右键单击时选中鼠标下方的行，以便上下文菜单作用于该行。
    /// </summary>
    private void OnGridPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not SfDataGrid grid)
        {
            return;
        }

        // Hit-tests at the pointer, then walks up the visual tree to the first element whose
        // DataContext is a row. Both grid and view model selection are set, so a context menu acts
        // on that row. If no row is found, the selection stays as it was and the event is not
        // marked handled.
        HitTestResult? hit = VisualTreeHelper.HitTest(grid, e.GetPosition(grid));
        DependencyObject? current = hit?.VisualHit;
        while (current is not null)
        {
            if (current is FrameworkElement { DataContext: VariableRowViewModel row })
            {
                grid.SelectedItem = row;
                if (DataContext is VariableEditorViewModel vm)
                {
                    vm.SelectedVariable = row;
                }
                return;
            }
            current = VisualTreeHelper.GetParent(current);
        }
    }
}
