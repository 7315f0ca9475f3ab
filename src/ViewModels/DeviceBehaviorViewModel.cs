/*
 * Backs an editor that shows five equipment states as a diagram and binds a flow from the loaded
 * project to each action state. LoadProject builds the fixed node and connection graph once, then
 * Refresh rebuilds each node's flow choices, draft binding, errors and live highlighting from the
 * binding service, device tree and runtime monitor. Edits are stored as per-state overrides in the
 * binding service and take effect only when Apply is run. Editing is locked while a state flow run
 * is preparing, running or paused, and runtime-monitor events refresh the view on the UI
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SDM.Equipment.Parts;
using SDM.Equipment.StateMachines;
using SDM.Equipment.States;
using SDM.Flow.Models;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Behavior;
using SDM.UI.Foundation.Mvvm;
using Loc = SDM.UI.Foundation.Localization.Loc;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

public sealed class DeviceBehaviorViewModel : ObservableObject, IDisposable
{
    private readonly IStateFlowBindingService _bindingService;
    private readonly IStateFlowRuntimeMonitor _runtimeMonitor;
    private readonly IDevicePartTree _deviceTree;
    private readonly Action<Guid> _openFlow;
    /// <summary>
    /// Remains unset until LoadProject runs; Refresh and the command handlers return early while it
    /// is null.
    /// </summary>
    private FlowProject _project = null!;
    /// <summary>
    /// Assigned on each Refresh; ApplyCommand reads it with a null check because it can run before
    /// the first Refresh.
    /// </summary>
    private StateFlowBindingValidationResult _validation = null!;
    private string _validationSummary = "尚未加载流程工程";
    private string _runtimeSummary = "设备运行状态不可用";
    private bool _isEditingAllowed = true;

    public ObservableCollection<DeviceStateNodeViewModel> Nodes { get; } = [];
    public ObservableCollection<DeviceStateConnectionViewModel> Connections { get; } = [];

    public DeviceBehaviorViewModel(
        IStateFlowBindingService bindingService,
        IStateFlowRuntimeMonitor runtimeMonitor,
        IDevicePartTree deviceTree,
        Action<Guid> openFlow)
    {
        _bindingService = bindingService;
        _runtimeMonitor = runtimeMonitor;
        _deviceTree = deviceTree;
        _openFlow = openFlow;
        // Apply can only run when the last validation passed and no run is active; Revert needs an
        // action-state node, and OpenFlow only needs a selected flow.
        ApplyCommand = new RelayCommand(Apply, () => _validation?.IsValid == true && IsEditingAllowed);
        RevertCommand = new RelayCommand<DeviceStateNodeViewModel>(Revert, node => node?.IsActionState == true && IsEditingAllowed);
        OpenFlowCommand = new RelayCommand<DeviceStateNodeViewModel>(OpenFlow, node => node?.SelectedFlowId is not null);
        if (_runtimeMonitor is not null) _runtimeMonitor.Changed += OnRuntimeChanged;
    }

    public ICommand ApplyCommand { get; }
    public ICommand RevertCommand { get; }
    public ICommand OpenFlowCommand { get; }
    public string ValidationSummary { get => _validationSummary; private set => SetProperty(ref _validationSummary, value); }
    public string RuntimeSummary { get => _runtimeSummary; private set => SetProperty(ref _runtimeSummary, value); }
    public bool IsEditingAllowed
    {
        get => _isEditingAllowed;
        private set
        {
            // SetProperty returns false when the value did not change, so nodes and command states
            // are only touched on a real switch.
            if (!SetProperty(ref _isEditingAllowed, value)) return;
            // Only action states ever become editable, even when editing is unlocked.
            foreach (var node in Nodes) node.IsBindingEditable = value && node.IsActionState;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public void LoadProject(FlowProject project)
    {
        // The graph is built before Refresh because Refresh only updates the nodes that already
        // exist.
        _project = project ?? throw new ArgumentNullException(nameof(project));
        BuildGraph();
        Refresh();
    }

    public void RefreshProject(FlowProject? project = null)
    {
        // A different project instance rebuilds the whole graph; a null or identical instance only
        // recomputes bindings and status.
        if (project is not null && !ReferenceEquals(project, _project)) LoadProject(project);
        else Refresh();
    }

    public bool TrySetBinding(DeviceStateNodeViewModel node, Guid flowId)
    {
        // Rejects flow ids that the current project cannot resolve, so the binding service never
        // receives an unknown flow.
        if (!IsEditingAllowed || !node.IsActionState || _project?.FindFlow(flowId) is null) return false;
        OnFlowSelectionChanged(node, flowId);
        return true;
    }

    private void BuildGraph()
    {
        Nodes.Clear();
        Connections.Clear();
        // Canvas coordinates for the five drawn states; any other state gets no node.
        var positions = new Dictionary<EquipmentState, Point>
        {
            [EquipmentState.Idle] = new(360, 300),
            [EquipmentState.Running] = new(760, 70),
            [EquipmentState.Paused] = new(960, 420),
            [EquipmentState.Aborted] = new(360, 560),
            [EquipmentState.Resetting] = new(40, 560)
        };
        foreach (var (state, point) in positions)
        {
            Nodes.Add(new(state, point, Semantics(state), EqpStateMachineDef.IsFlowState(state), OnFlowSelectionChanged, OpenFlowCommand, RevertCommand));
        }
        // Transitions with the same From and To share one arrow, and their triggers are joined
        // with " / ".
        var pairs = EqpStateMachineDef.Transitions.GroupBy(transition => (transition.From, transition.To)).Select(group => (
            group.Key.From, group.Key.To, Trigger: string.Join(" / ", group.Select(transition => transition.Trigger)))).ToArray();
        foreach (var transition in pairs)
        {
            // Every transition endpoint must be one of the laid-out states, or Single throws.
            var source = Nodes.Single(node => node.State == transition.From);
            var target = Nodes.Single(node => node.State == transition.To);
            // When arrows run both ways between two states, they are pushed apart by ordering on
            // the enum values. For example, the lower-to-higher arrow gets -18 and the reverse
            // arrow gets +18.
            var offset = pairs.Any(candidate => candidate.From == transition.To && candidate.To == transition.From)
                ? (transition.From < transition.To ? -18 : 18) : 0;
            Connections.Add(new(source, target, transition.Trigger, offset));
        }
    }

    private void Refresh()
    {
        if (_project is null) return;
        var descriptor = CreateDescriptor(_project);
        var flowOptions = descriptor.Flows
            .OrderBy(item => item.Value, StringComparer.CurrentCulture)
            .Select(item => new StateFlowOption(item.Key, item.Value))
            .ToArray();
        var bindings = _bindingService?.GetDraftBindings() ?? new Dictionary<EquipmentState, StateFlowBindingDef>();
        _validation = _bindingService?.Validate(descriptor) ?? new()
        {
            Errors = ["状态 Flow 绑定服务未装配。"]
        };
        // If the device tree cannot supply a current device and throws InvalidOperationException,
        // the state stays null and is shown as uninitialized or unknown.
        EquipmentState? currentState = null;
        try
        {
            currentState = _deviceTree?.Current.StateMachine.CurrentState;
        }
        catch (InvalidOperationException)
        {
        }
        var run = _runtimeMonitor?.Current;
        // With no run record the Status pattern sees null, so editing is allowed.
        IsEditingAllowed = run?.Status is not (StateFlowRunStatus.Preparing or StateFlowRunStatus.Running or StateFlowRunStatus.Paused);
        foreach (var node in Nodes)
        {
            bindings.TryGetValue(node.State, out var binding);
            // Errors are assigned to a node when the state name appears in the message, compared
            // as exact case-sensitive text.
            var errors = _validation.Errors.Where(error => error.Contains(node.State.ToString(), StringComparison.Ordinal)).ToArray();
            // An action state with no errors of its own still shows project-level errors when
            // validation failed overall, so the reason Apply is blocked stays visible on the node.
            if (node.IsActionState && errors.Length == 0 && !_validation.IsValid)
            {
                errors = _validation.Errors.Where(error => error.Contains("Project", StringComparison.OrdinalIgnoreCase) || error.Contains("流程项目", StringComparison.Ordinal)).ToArray();
            }
            // A node is marked as running only if the run targets it and is preparing, running or
            // paused.
            node.Update(flowOptions, binding, errors, currentState == node.State, run?.State == node.State && run.Status is StateFlowRunStatus.Preparing or StateFlowRunStatus.Running or StateFlowRunStatus.Paused, IsEditingAllowed);
        }
        foreach (var connection in Connections)
        {
            connection.IsRecentTransition = IsRecentTransition(connection, currentState, run);
        }
        // Shows the first 12 characters of the active snapshot id, or up to three errors when
        // validation failed.
        ValidationSummary = _validation.IsValid
            ? $"绑定有效 · {(_bindingService?.ActiveSnapshot is null ? "尚未应用" : $"活动快照 {_bindingService.ActiveSnapshot.SnapshotId[..12]}")}"
            : $"阻止应用 · {string.Join("；", _validation.Errors.Take(3))}";
        string? flowName = null;
        // A code-channel binding shows its handler key; otherwise the flow name is used, falling
        // back to the flow id when the project no longer has that flow.
        if (run is not null) flowName = run.Binding.Channel == StateFlowChannel.Code
            ? $"{Loc.T("Flow.DeviceBehavior.CodeChannel", "代码通道")} {run.Binding.CodeHandlerKey}"
            : _project.FindFlow(run.Binding.FlowId)?.Name ?? run.Binding.FlowId.ToString("D");
        RuntimeSummary = run is null ? $"当前状态：{currentState?.ToString() ?? "未初始化"} · 无状态 FlowRun"
            : $"当前状态：{currentState?.ToString() ?? "未知"} · Flow {flowName} · {run.Status} · {run.Reason} · Run {run.FlowRunId.ToString("N")[..8]}";
        CommandManager.InvalidateRequerySuggested();
    }

    private void OnFlowSelectionChanged(DeviceStateNodeViewModel node, Guid flowId)
    {
        if (_project is null || _bindingService is null) return;
        if (!IsEditingAllowed) return;
        // Only records a draft override marked as required; nothing is active until Apply.
        _bindingService.SetOverride(node.State, new()
        {
            ProjectId = _project.Id,
            ProjectVersion = _project.Version,
            FlowId = flowId,
            Required = true,
            Source = StateFlowBindingSource.GlobalFallback
        });
        Refresh();
    }

    private void Apply()
    {
        if (_project is null || _bindingService is null) return;
        if (!IsEditingAllowed) return;
        _bindingService.Apply(CreateDescriptor(_project));
        Refresh();
    }

    private void Revert(DeviceStateNodeViewModel? node)
    {
        if (node is null || _bindingService is null) return;
        if (!IsEditingAllowed) return;
        _bindingService.RevertOverride(node.State);
        Refresh();
    }

    private void OpenFlow(DeviceStateNodeViewModel? node)
    {
        if (node?.SelectedFlowId is { } flowId) _openFlow(flowId);
    }

    /// <summary>
    /// The monitor may raise this event off the UI thread; Invoke runs Refresh synchronously on the
    /// dispatcher, and nothing happens when no application exists.
    /// </summary>
    private void OnRuntimeChanged(object? sender, EventArgs e)
        => Application.Current?.Dispatcher.Invoke(Refresh);

    /// <summary>
    /// Flows are collected across all stations and de-duplicated by id, and the first name found
    /// for an id is kept.
    /// </summary>
    private static StateFlowProjectDescriptor CreateDescriptor(FlowProject project) => new()
    {
        ProjectId = project.Id,
        ProjectVersion = project.Version,
        Flows = project.Stations.SelectMany(station => station.Flows)
            .GroupBy(flow => flow.Id)
            .ToDictionary(group => group.Key, group => group.First().Name),
        RawEndpointFlowIds = FlowRawEndpointPolicy.FindUnsafeFlowIds(project)
    };

    private static string Semantics(EquipmentState state) => state switch
    {
        EquipmentState.Idle => Loc.T("Flow.DeviceBehavior.SemanticsIdle", "设备就绪待命，等待启动。不绑定入口流程。"),
        EquipmentState.Running => Loc.T("Flow.DeviceBehavior.SemanticsRunning", "生产入口；请在下方选择要启动的流程。"),
        EquipmentState.Paused => Loc.T("Flow.DeviceBehavior.SemanticsPaused", "暂停并保留当前 Running 流程，不另开新流程。"),
        EquipmentState.Aborted => Loc.T("Flow.DeviceBehavior.SemanticsAborted", "故障、急停或未知终态。不绑定入口流程，需显式复位。"),
        EquipmentState.Resetting => Loc.T("Flow.DeviceBehavior.SemanticsResetting", "清错与复位；请在下方选择复位流程。"),
        _ => state.ToString()
    };

    private static bool IsRecentTransition(DeviceStateConnectionViewModel connection, EquipmentState? currentState, StateFlowRunRecord? run)
    {
        if (run is null) return false;
        // A paused run highlights only the Running-to-Paused arrow.
        if (run.Status == StateFlowRunStatus.Paused)
            return connection.From == EquipmentState.Running && connection.To == EquipmentState.Paused;
        // An active run highlights every arrow that enters the run's state.
        if (run.Status is StateFlowRunStatus.Preparing or StateFlowRunStatus.Running)
            return connection.To == run.State;
        // A run that ended highlights the arrow from its state to the device's current state. For
        // example, a faulted run in Running with the device now Aborted highlights Running to
        // Aborted.
        return currentState is not null && run.Status is (StateFlowRunStatus.Faulted
            or StateFlowRunStatus.Aborted or StateFlowRunStatus.Cancelled or StateFlowRunStatus.Skipped)
            && connection.From == run.State && connection.To == currentState;
    }

    public void Dispose()
    {
        // Detaching from the monitor stops further refreshes of a view model that has been
        // discarded.
        if (_runtimeMonitor is not null) _runtimeMonitor.Changed -= OnRuntimeChanged;
    }
}
