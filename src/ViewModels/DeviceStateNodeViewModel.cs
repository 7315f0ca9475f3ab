/*
 * Holds one state's display data for the state diagram. Identity, position and commands are fixed
 * by the constructor, while flow options, binding, errors and status flags are pushed in through
 * Update. A flow pick goes out through the callback, and the chosen flow only shows once Update
 * runs with the new binding.
 */
using System.Windows;
using System.Windows.Input;
using SDM.Equipment.States;
using SDM.Plugin.SDK.Behavior;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>
/// 设备状态图中的一个状态：语义说明，动作状态的流程选择，校验错误与当前/运行标记。
/// </summary>
public sealed class DeviceStateNodeViewModel : ObservableObject
{
    /// <summary>
    /// The node size, also used by the connection lines to place their ends at each node's centre.
    /// </summary>
    public const double Width = 240;
    public const double Height = 150;

    private readonly Action<DeviceStateNodeViewModel, Guid> _onFlowSelectionChanged;
    private IReadOnlyList<StateFlowOption> _flowOptions = [];
    private StateFlowOption? _selectedFlow;
    private IReadOnlyList<string> _errors = [];
    private bool _isCurrent;
    private bool _isRunning;
    private bool _isBindingEditable;

    public DeviceStateNodeViewModel(
        EquipmentState state,
        Point location,
        string semantics,
        bool isActionState,
        Action<DeviceStateNodeViewModel, Guid> onFlowSelectionChanged,
        ICommand openFlowCommand,
        ICommand revertCommand)
    {
        State = state;
        X = location.X;
        Y = location.Y;
        Semantics = semantics;
        IsActionState = isActionState;
        _onFlowSelectionChanged = onFlowSelectionChanged;
        OpenFlowCommand = openFlowCommand;
        RevertCommand = revertCommand;
    }

    public EquipmentState State { get; }
    public double X { get; }
    public double Y { get; }
    public string Semantics { get; }
    public bool IsActionState { get; }
    public ICommand OpenFlowCommand { get; }
    public ICommand RevertCommand { get; }

    public IReadOnlyList<StateFlowOption> FlowOptions
    {
        get => _flowOptions;
        private set => SetProperty(ref _flowOptions, value);
    }

    /// <summary>选中的流程；用户选择时交给设备行为视图模型写入绑定草稿。</summary>
    public StateFlowOption? SelectedFlow
    {
        get => _selectedFlow;
        set
        {
            // The setter never stores the value. A null or unchanged pick is ignored, anything
            // else only passes the flow id to the callback, and the getter keeps returning the old
            // option until Update runs.
            if (value is not null && value != _selectedFlow)
                _onFlowSelectionChanged(this, value.FlowId);
        }
    }

    public Guid? SelectedFlowId => _selectedFlow?.FlowId;

    public IReadOnlyList<string> Errors
    {
        get => _errors;
        private set => SetProperty(ref _errors, value);
    }

    public bool IsCurrent
    {
        get => _isCurrent;
        private set => SetProperty(ref _isCurrent, value);
    }

    public bool IsRunning
    {
        get => _isRunning;
        private set => SetProperty(ref _isRunning, value);
    }

    public bool IsBindingEditable
    {
        get => _isBindingEditable;
        set => SetProperty(ref _isBindingEditable, value);
    }

    public void Update(
        IReadOnlyList<StateFlowOption> flowOptions,
        StateFlowBindingDef? binding,
        IReadOnlyList<string> errors,
        bool isCurrent,
        bool isRunning,
        bool isEditingAllowed)
    {
        FlowOptions = flowOptions;
        // The option is found by flow id in the new list. A missing binding, or an id absent from
        // the options, leaves no selection.
        _selectedFlow = binding is null ? null : flowOptions.FirstOrDefault(option => option.FlowId == binding.FlowId);
        // The field is set directly because the setter only forwards to the callback, so both
        // selection properties have to be raised by hand.
        OnPropertyChanged(nameof(SelectedFlow));
        OnPropertyChanged(nameof(SelectedFlowId));
        Errors = errors;
        IsCurrent = isCurrent;
        IsRunning = isRunning;
        // A flow binding is editable only on an action state, and only while editing is allowed.
        IsBindingEditable = isEditingAllowed && IsActionState;
    }
}
