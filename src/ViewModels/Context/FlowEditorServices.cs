/*
 * Bundles the services the flow canvas editor depends on into two init-only property bags.
 * FlowEditorServices holds services marked required, so an object initializer that leaves one out
 * does not compile. FlowEditorOptionalServices holds services that stay null when not set, so
 * consumers must check them before use. None of these properties can be reassigned after the
 * object is built.
 */
using Plugin.Flow.Editor.Wpf.Services.NodeSettings;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Resources;
using SDM.Equipment.Parts;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Debugging;
using SDM.Flow.Runtime;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Behavior;
using SDM.Plugin.SDK.ResourceContext;
using SDM.Variable.Abstractions;
using Prism.Dialogs;
using Prism.Events;

namespace Plugin.Flow.Editor.Wpf.ViewModels.Context;

/// <summary>
/// 画布编辑器的核心（必选）依赖，把 FlowEditorViewModel 构造参数的「必选」段收口。
/// </summary>
public sealed class FlowEditorServices
{
    /// <summary>
    /// Like every member of this class, it must be supplied in the object initializer and is fixed
    /// from then on.
    /// </summary>
    public required IFlowWorkspace EditorService { get; init; }
    public required IFlowNodeRegistry NodeRegistry { get; init; }
    public required ILogService Logger { get; init; }
    public required IFlowStoragePathService FlowStoragePath { get; init; }
    public required ICfgFile MachineCfg { get; init; }
    public required ICfgFile AppCfg { get; init; }
    /// <summary>
    /// Uses the same IEventAggregator type as the optional EventBus, but the two are separate
    /// properties and may hold different instances.
    /// </summary>
    public required IEventAggregator Toast { get; init; }
    public required IVariableService VariableService { get; init; }
    public required IVariableTypeRegistry VariableTypeRegistry { get; init; }
}

/// <summary>
/// 画布编辑器的可选依赖。全部走 init，未装配时为 null。
/// </summary>
public sealed class FlowEditorOptionalServices
{
    /// <summary>
    /// Stays null unless assigned, so every optional member here needs a null check at the point of
    /// use.
    /// </summary>
    public IFlowDebugger? Debugger { get; init; }

    /// <summary>
    /// Written with a global:: prefix so the name resolves from the root namespace rather than
    /// relative to the enclosing namespace.
    /// </summary>
    public global::Plugin.Flow.Editor.Wpf.Services.FlowCanvasCamera? Camera { get; init; }

    public ICommService? CommService { get; init; }

    public IPlcNodeService? PlcNodeService { get; init; }

    public IHardwareHandleTable? HardwareHandles { get; init; }

    public IVariableSelectionService? VariablePicker { get; init; }

    public IVariableDetailEditorService? DetailEditor { get; init; }

    public IResources? ResourceCatalog { get; init; }

    public IPointCatalog? PointCatalog { get; init; }

    public IParamOptionsProviderRegistry? OptionsProviders { get; init; }

    /// <summary>
    /// Unlike the other members of this class, this one is required, so even the optional bag
    /// cannot be built without a dialog service.
    /// </summary>
    public required IDialogService MessageDialog { get; init; }

    public IInputDialogService? InputDialog { get; init; }

    public IFileDialogService? FileDialog { get; init; }

    public IEventAggregator? EventBus { get; init; }

    public SDM.Flow.Abstractions.Metadata.INodeMetadataCatalog? MetadataCatalog { get; init; }

    public FlowNodeSettingsUi? NodeSettingsDialog { get; init; }

    public IUnsavedChangesTracker? UnsavedChanges { get; init; }

    public IResourceContextPanelService? ContextPanel { get; init; }

    public IDevicePartTree? DevicePartTree { get; init; }

    public EquipmentActionProjectState? ActionProjectState { get; init; }

    public IStateFlowBindingService? StateFlowBindingService { get; init; }

    public IStateFlowRuntimeMonitor? StateFlowRuntimeMonitor { get; init; }

    public IFlowProjectActivationService? ProjectActivation { get; init; }

    public IStateFlowRunner? Orchestration { get; init; }
}
