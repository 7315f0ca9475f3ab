/*
 * Plugs the flow editor into a host's dependency injection container and builds its main view.
 * Register adds the assembly's marked singletons. CreateViewModel resolves a bag of required
 * services and a bag of optional ones from the provider, then hands both, with a new node
 * clipboard, to the editor view model. CreateView wraps that view model in the main view, so each
 * CreateView call builds a fresh view model and a fresh clipboard. The debugger is resolved once
 * and passed both to the editor and to the node settings helper.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Flow.Editor.Wpf.Services;
using Plugin.Flow.Editor.Wpf.Services.NodeSettings;
using Plugin.Flow.Editor.Wpf.ViewModels;
using Plugin.Flow.Editor.Wpf.ViewModels.Context;
using Plugin.Flow.Editor.Wpf.Views;
using Prism.Dialogs;
using Prism.Events;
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
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.ResourceContext;
using SDM.Variable.Abstractions;

namespace Plugin.Flow.Editor.Wpf.Plugin;

/// <summary>
/// 流程编辑器插件：向宿主注册本程序集的单例服务，并以宿主服务组装编辑器主视图。
/// </summary>
public sealed class FlowEditorPlugin
{
    /// <summary>注册本程序集中标记 [Singleton] / [Singleton&lt;T&gt;] 的类。</summary>
    public void Register(IServiceCollection services) => services.AddSingletonsFrom(typeof(FlowEditorPlugin).Assembly);

    /// <summary>以宿主服务组装编辑器视图模型（各画布共用一个节点剪贴板）。</summary>
    public FlowEditorViewModel CreateViewModel(IServiceProvider provider)
    {
        // Every entry here uses GetRequiredService or GetRequiredKeyedService, which throw when
        // the service is not registered, so the editor cannot be built without all of them. The
        // two configuration files share one interface and are told apart only by the keys
        // CfgFileKeys.Machine and CfgFileKeys.App.
        var services = new FlowEditorServices
        {
            EditorService = provider.GetRequiredService<IFlowWorkspace>(),
            NodeRegistry = provider.GetRequiredService<IFlowNodeRegistry>(),
            Logger = provider.GetRequiredService<ILogService>(),
            FlowStoragePath = provider.GetRequiredService<IFlowStoragePathService>(),
            MachineCfg = provider.GetRequiredKeyedService<ICfgFile>(CfgFileKeys.Machine),
            AppCfg = provider.GetRequiredKeyedService<ICfgFile>(CfgFileKeys.App),
            Toast = provider.GetRequiredService<IEventAggregator>(),
            VariableService = provider.GetRequiredService<IVariableService>(),
            VariableTypeRegistry = provider.GetRequiredService<IVariableTypeRegistry>(),
        };
        // Resolved once, so the optional bag and the node settings helper below get the same
        // instance, or both get null when no debugger is registered.
        var debugger = provider.GetService<IFlowDebugger>();
        // GetService returns null for an unregistered service, so any member here except
        // MessageDialog and NodeSettingsDialog may be null. MessageDialog is resolved as required
        // and throws when absent, and NodeSettingsDialog is constructed here. The event aggregator
        // is resolved twice: once as the required Toast and once as the optional EventBus.
        var optionalServices = new FlowEditorOptionalServices
        {
            Debugger = debugger,
            Camera = provider.GetService<FlowCanvasCamera>(),
            CommService = provider.GetService<ICommService>(),
            PlcNodeService = provider.GetService<IPlcNodeService>(),
            HardwareHandles = provider.GetService<IHardwareHandleTable>(),
            VariablePicker = provider.GetService<IVariableSelectionService>(),
            DetailEditor = provider.GetService<IVariableDetailEditorService>(),
            ResourceCatalog = provider.GetService<IResources>(),
            PointCatalog = provider.GetService<IPointCatalog>(),
            OptionsProviders = provider.GetService<IParamOptionsProviderRegistry>(),
            MessageDialog = provider.GetRequiredService<IDialogService>(),
            InputDialog = provider.GetService<IInputDialogService>(),
            FileDialog = provider.GetService<IFileDialogService>(),
            EventBus = provider.GetService<IEventAggregator>(),
            MetadataCatalog = provider.GetService<INodeMetadataCatalog>(),
            NodeSettingsDialog = new FlowNodeSettingsUi(services.NodeRegistry, debugger, provider.GetService<IConditionGroupCatalog>()),
            UnsavedChanges = provider.GetService<IUnsavedChangesTracker>(),
            ContextPanel = provider.GetService<IResourceContextPanelService>(),
            DevicePartTree = provider.GetService<IDevicePartTree>(),
            ActionProjectState = provider.GetService<EquipmentActionProjectState>(),
            StateFlowBindingService = provider.GetService<IStateFlowBindingService>(),
            StateFlowRuntimeMonitor = provider.GetService<IStateFlowRuntimeMonitor>(),
            ProjectActivation = provider.GetService<IFlowProjectActivationService>(),
            Orchestration = provider.GetService<IStateFlowRunner>(),
        };
        // One clipboard per view model, so copy and paste cannot cross between editors built by
        // separate calls.
        return new FlowEditorViewModel(services, optionalServices, new FlowNodeClipboard());
    }

    /// <summary>宿主显示的编辑器主视图。</summary>
    public FrameworkElement CreateView(IServiceProvider provider) =>
        new FlowEditorMainView { DataContext = CreateViewModel(provider) };
}
