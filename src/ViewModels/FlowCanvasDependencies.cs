/*
 * Bundles every service the flow canvas view model and its children use into one object built with
 * an object initializer. Properties marked required must be set in that initializer or the code
 * does not compile. The nullable ones may be left out, so consumers must check them for null. The
 * non-nullable ones initialized to null! are not checked by the compiler and hold null unless a
 * caller sets them.
 */
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Resources;
using SDM.Equipment.Parts;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK.ResourceContext;
using SDM.Variable.Abstractions;
using Plugin.Flow.Editor.Wpf.Services;
using Plugin.Flow.Editor.Wpf.Services.NodeSettings;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>
/// All service dependencies for FlowCanvasViewModel and its children,
/// grouped so they can be passed as a single object.
/// </summary>
public sealed class FlowCanvasDependencies
{
    // Flow core
    public required IFlowNodeRegistry NodeRegistry { get; init; }
    public required IFlowWorkspace EditorService { get; init; }

    // Infrastructure
    public required ILogService Logger { get; init; }
    /// <summary>
    /// Has the same event aggregator type as EventBus, but each property is set on its own, so the
    /// two may hold different instances.
    /// </summary>
    public required IEventAggregator Toast { get; init; }
    public required IVariableService VariableService { get; init; }
    public required FlowNodeClipboard Clipboard { get; init; }

    // Optional services
    public IPlcNodeService? PlcNodeService { get; init; }
    /// <summary>
    /// An optional service that the initializer leaves out stays null, and nothing here checks for
    /// that.
    /// </summary>
    public ICommService? CommService { get; init; }
    public INodeMetadataCatalog? MetadataCatalog { get; init; }
    public IVariableSelectionService? VariablePicker { get; init; }
    public IResources? ResourceCatalog { get; init; }

    // Motion/equipment
    public IPointCatalog? PointCatalog { get; init; }
    public IDevicePartTree? DevicePartTree { get; init; }

    // Parameters
    public IParamOptionsProviderRegistry? OptionsProviders { get; init; }

    // Machine config
    public ICfgFile MachineCfg { get; init; } = null!;
    public IHardwareHandleTable? HardwareHandles { get; init; }

    // Station data
    public FlowStation Station { get; init; } = null!;

    // Event bus
    public IEventAggregator EventBus { get; init; } = null!;

    // Node settings dialog
    public FlowNodeSettingsUi NodeSettingsDialog { get; init; } = null!;

    // Resource context
    public IResourceContextPanelService ContextPanel { get; init; } = null!;
}
