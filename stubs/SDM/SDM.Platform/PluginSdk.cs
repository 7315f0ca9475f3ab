// Stand-in for the SDM plug-in SDK: host dialogs, toasts, service registration, state-flow binding and runtime contracts.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using SDM.Equipment.States;
using SDM.Flow.Models;

namespace SDM.Plugin.SDK
{
    /// <summary>The host's single-line text prompt; null when cancelled.</summary>
    public interface IInputDialogService
    {
        string? Prompt(string title, string label, string initialValue);
    }

    public interface IFileDialogService
    {
    }

    public interface IUnsavedChangesTracker
    {
    }

    public interface IFlowProjectActivationService
    {
    }

    public sealed class EquipmentActionProjectState
    {
    }

    public enum ToastLevel
    {
        Info,
        Warning,
        Error,
    }

    public sealed record ToastMessage(string Text, ToastLevel Level = ToastLevel.Info);

    /// <summary>A short notice the host shows over its window.</summary>
    public sealed class ToastEvent : PubSubEvent<ToastMessage>
    {
    }
}

namespace SDM.Plugin.SDK.ResourceContext
{
    public interface IResourceContextPanelService
    {
    }
}

namespace SDM.Plugin.SDK.Registration
{
    /// <summary>Registers the class as a singleton of its own type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SingletonAttribute : Attribute
    {
        public virtual Type? ServiceType => null;
    }

    /// <summary>Registers the class as a singleton of <typeparamref name="TService"/>.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class SingletonAttribute<TService> : SingletonAttribute
    {
        public override Type? ServiceType => typeof(TService);
    }

    public static class SingletonRegistration
    {
        /// <summary>Adds every class of <paramref name="assembly"/> marked [Singleton] or [Singleton&lt;T&gt;].</summary>
        public static IServiceCollection AddSingletonsFrom(this IServiceCollection services, Assembly assembly)
        {
            foreach (var type in LoadableTypes(assembly).Where(type => type is { IsClass: true, IsAbstract: false }))
            {
                foreach (var attribute in type.GetCustomAttributes<SingletonAttribute>())
                    services.AddSingleton(attribute.ServiceType ?? type, type);
            }

            return services;
        }

        // A type whose base lives in a UI framework that this process cannot load is skipped, not fatal.
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.OfType<Type>();
            }
        }
    }
}

namespace SDM.Plugin.SDK.Behavior
{
    public enum StateFlowChannel
    {
        Flow,
        Code,
    }

    public enum StateFlowBindingSource
    {
        Project,
        GlobalFallback,
    }

    /// <summary>Which flow (or code handler) an equipment state runs.</summary>
    public sealed class StateFlowBindingDef
    {
        public Guid ProjectId { get; init; }
        public int ProjectVersion { get; init; }
        public Guid FlowId { get; init; }
        public bool Required { get; init; }
        public StateFlowBindingSource Source { get; init; }
        public StateFlowChannel Channel { get; init; }
        public string? CodeHandlerKey { get; init; }
    }

    public sealed class StateFlowProjectDescriptor
    {
        public Guid ProjectId { get; init; }
        public int ProjectVersion { get; init; }
        public IReadOnlyDictionary<Guid, string> Flows { get; init; } = new Dictionary<Guid, string>();
        public IReadOnlyCollection<Guid> RawEndpointFlowIds { get; init; } = [];
    }

    public sealed class StateFlowBindingValidationResult
    {
        public IReadOnlyList<string> Errors { get; init; } = [];
        public bool IsValid => Errors.Count == 0;
    }

    public sealed class StateFlowBindingSnapshot
    {
        public required string SnapshotId { get; init; }
        public required IReadOnlyDictionary<EquipmentState, StateFlowBindingDef> Bindings { get; init; }
    }

    /// <summary>The draft (active bindings plus unapplied overrides) and the applied snapshot of state-flow bindings.</summary>
    public interface IStateFlowBindingService
    {
        StateFlowBindingSnapshot? ActiveSnapshot { get; }
        IReadOnlyDictionary<EquipmentState, StateFlowBindingDef> GetDraftBindings();
        void SetOverride(EquipmentState state, StateFlowBindingDef binding);
        void RevertOverride(EquipmentState state);
        StateFlowBindingValidationResult Validate(StateFlowProjectDescriptor project);
        void Apply(StateFlowProjectDescriptor project);
    }

    public enum StateFlowRunStatus
    {
        Preparing,
        Running,
        Paused,
        Completed,
        Faulted,
        Aborted,
        Cancelled,
        Skipped,
    }

    public sealed class StateFlowRunRecord
    {
        public Guid FlowRunId { get; init; }
        public EquipmentState State { get; init; }
        public StateFlowRunStatus Status { get; init; }
        public string Reason { get; init; } = string.Empty;
        public required StateFlowBindingDef Binding { get; init; }
    }

    public interface IStateFlowRuntimeMonitor
    {
        StateFlowRunRecord? Current { get; }
        event EventHandler? Changed;
    }

    /// <summary>Flows that write to raw device endpoints may not be bound to an equipment state.</summary>
    public static class FlowRawEndpointPolicy
    {
        public static IReadOnlyCollection<Guid> FindUnsafeFlowIds(FlowProject project) =>
            project.Stations.SelectMany(station => station.Flows)
                .Where(flow => flow.Nodes.Any(node => node.NodeType.StartsWith("Raw", StringComparison.Ordinal)))
                .Select(flow => flow.Id)
                .ToHashSet();
    }
}
