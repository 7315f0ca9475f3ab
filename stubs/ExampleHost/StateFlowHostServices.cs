// Part of the example host stand-in: in-memory state-flow bindings (draft, validation, apply) and the state-flow runtime monitor.
using System.Security.Cryptography;
using System.Text;
using SDM.Equipment.StateMachines;
using SDM.Equipment.States;
using SDM.Plugin.SDK.Behavior;

namespace ExampleHost;

/// <summary>
/// Active state-flow bindings plus unapplied overrides. The draft is the active bindings overlaid with the overrides;
/// applying a valid draft makes it active, clears the overrides and takes a new snapshot.
/// </summary>
public sealed class InMemoryStateFlowBindingService : IStateFlowBindingService
{
    private readonly object _gate = new();
    private readonly Dictionary<EquipmentState, StateFlowBindingDef> _active = [];
    private readonly Dictionary<EquipmentState, StateFlowBindingDef> _overrides = [];
    private StateFlowBindingSnapshot? _activeSnapshot;

    public StateFlowBindingSnapshot? ActiveSnapshot
    {
        get { lock (_gate) return _activeSnapshot; }
    }

    public IReadOnlyDictionary<EquipmentState, StateFlowBindingDef> GetDraftBindings()
    {
        lock (_gate)
        {
            var draft = new Dictionary<EquipmentState, StateFlowBindingDef>(_active);
            foreach (var (state, binding) in _overrides) draft[state] = binding;
            return draft;
        }
    }

    public void SetOverride(EquipmentState state, StateFlowBindingDef binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        lock (_gate) _overrides[state] = binding;
    }

    public void RevertOverride(EquipmentState state)
    {
        lock (_gate) _overrides.Remove(state);
    }

    /// <summary>
    /// Every flow state (<see cref="EqpStateMachineDef.IsFlowState"/>) needs a draft binding to a flow of the project that writes
    /// to no raw endpoint (or, on the code channel, a handler key); every binding must belong to the project. Each error starts with
    /// the state's name.
    /// </summary>
    public StateFlowBindingValidationResult Validate(StateFlowProjectDescriptor project)
    {
        ArgumentNullException.ThrowIfNull(project);
        var draft = GetDraftBindings();
        var errors = new List<string>();
        foreach (var state in Enum.GetValues<EquipmentState>())
        {
            var isFlowState = EqpStateMachineDef.IsFlowState(state);
            if (!draft.TryGetValue(state, out var binding))
            {
                if (isFlowState) errors.Add($"{state}: no flow is bound.");
                continue;
            }

            if (binding.ProjectId != project.ProjectId)
                errors.Add($"{state}: the binding belongs to Project {binding.ProjectId:D}, not to the open Project {project.ProjectId:D}.");

            if (!isFlowState) continue;
            if (binding.Channel == StateFlowChannel.Code)
            {
                if (string.IsNullOrWhiteSpace(binding.CodeHandlerKey))
                    errors.Add($"{state}: the code channel binding names no handler.");
            }
            else if (!project.Flows.ContainsKey(binding.FlowId))
            {
                errors.Add($"{state}: the bound flow {binding.FlowId:D} does not exist.");
            }
            else if (project.RawEndpointFlowIds.Contains(binding.FlowId))
            {
                errors.Add($"{state}: the bound flow '{project.Flows[binding.FlowId]}' writes to raw device endpoints and may not be bound.");
            }
        }

        return new StateFlowBindingValidationResult { Errors = errors };
    }

    /// <summary>Makes the draft active; throws <see cref="InvalidOperationException"/> when it does not validate.</summary>
    public void Apply(StateFlowProjectDescriptor project)
    {
        lock (_gate)
        {
            var validation = Validate(project);
            if (!validation.IsValid)
                throw new InvalidOperationException("State-flow bindings are not valid: " + string.Join("; ", validation.Errors));

            var draft = GetDraftBindings();
            _active.Clear();
            foreach (var (state, binding) in draft) _active[state] = binding;
            _overrides.Clear();
            _activeSnapshot = new StateFlowBindingSnapshot
            {
                SnapshotId = ComputeSnapshotId(draft),
                Bindings = new Dictionary<EquipmentState, StateFlowBindingDef>(draft),
            };
        }
    }

    /// <summary>Hex SHA-256 over the bindings in state order.</summary>
    private static string ComputeSnapshotId(IReadOnlyDictionary<EquipmentState, StateFlowBindingDef> bindings)
    {
        var text = new StringBuilder();
        foreach (var (state, binding) in bindings.OrderBy(pair => pair.Key))
        {
            text.Append(state).Append('|')
                .Append(binding.ProjectId.ToString("N")).Append('|')
                .Append(binding.ProjectVersion).Append('|')
                .Append(binding.FlowId.ToString("N")).Append('|')
                .Append(binding.Required).Append('|')
                .Append(binding.Source).Append('|')
                .Append(binding.Channel).Append('|')
                .Append(binding.CodeHandlerKey).Append('\n');
        }

        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}

/// <summary>The state-flow runtime monitor of a host that runs no state flow: there is no current run.</summary>
public sealed class InMemoryStateFlowRuntimeMonitor : IStateFlowRuntimeMonitor
{
    public StateFlowRunRecord? Current => null;

    public event EventHandler? Changed
    {
        add { }
        remove { }
    }
}
