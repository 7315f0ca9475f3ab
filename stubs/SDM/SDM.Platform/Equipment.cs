// Stand-in for the SDM equipment and motion SDK: equipment states, state machine definition, device tree, points.
using SDM.Equipment.StateMachines;
using SDM.Equipment.States;

namespace SDM.Equipment.States
{
    public enum EquipmentState
    {
        Idle,
        Running,
        Paused,
        Aborted,
        Resetting,
    }
}

namespace SDM.Equipment.StateMachines
{
    public sealed record EqpTransition(EquipmentState From, EquipmentState To, string Trigger);

    public interface IEquipmentStateMachine
    {
        EquipmentState CurrentState { get; }
    }

    /// <summary>The equipment state machine: its transitions and the states that run an entry flow.</summary>
    public static class EqpStateMachineDef
    {
        public static readonly IReadOnlyList<EqpTransition> Transitions =
        [
            new(EquipmentState.Idle, EquipmentState.Running, "Start"),
            new(EquipmentState.Running, EquipmentState.Idle, "Complete"),
            new(EquipmentState.Running, EquipmentState.Idle, "Stop"),
            new(EquipmentState.Running, EquipmentState.Paused, "Pause"),
            new(EquipmentState.Paused, EquipmentState.Running, "Resume"),
            new(EquipmentState.Running, EquipmentState.Aborted, "Fault"),
            new(EquipmentState.Paused, EquipmentState.Aborted, "Abort"),
            new(EquipmentState.Idle, EquipmentState.Aborted, "EmergencyStop"),
            new(EquipmentState.Aborted, EquipmentState.Resetting, "Reset"),
            new(EquipmentState.Resetting, EquipmentState.Idle, "ResetDone"),
            new(EquipmentState.Resetting, EquipmentState.Aborted, "Fault"),
        ];

        public static bool IsFlowState(EquipmentState state) =>
            state is EquipmentState.Running or EquipmentState.Resetting;
    }
}

namespace SDM.Equipment.Parts
{
    public interface IDevicePart
    {
        IEquipmentStateMachine StateMachine { get; }
    }

    public interface IDevicePartTree
    {
        /// <summary>The device in use; throws <see cref="InvalidOperationException"/> before it is built.</summary>
        IDevicePart Current { get; }
    }
}

namespace SDM.Motion.Abstractions
{
    public sealed class PointInfo
    {
        public string Key { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string? Group { get; init; }
    }

    public interface IPointCatalog
    {
        IReadOnlyList<PointInfo> GetPoints();
    }
}
