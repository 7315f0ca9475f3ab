/*
 * Holds the top-level editor state: the open project, its tree, the node toolbox and the editor
 * tabs. InitializeAsync opens the project and then the system-flows tab. Tree commands and the
 * device behaviour view call OpenFlow and the variable-editor openers, which all go through
 * OpenTab, so each key maps to at most one tab. Tab contents receive OnProjectChanged as a
 * callback, which marks the project dirty, rebuilds the tree and refreshes tab titles. Services
 * holds required services, Optional holds ones that may be absent, and one clipboard is shared by
 * every canvas.
 */
using System.Collections.ObjectModel;
using Plugin.Flow.Editor.Wpf.Cfg.Options;
using Plugin.Flow.Editor.Wpf.Services;
using Plugin.Flow.Editor.Wpf.ViewModels.Context;
using SDM.Flow.Models;
using SDM.Plugin.SDK;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>
/// 流程编辑器主视图模型：工程、工程树、节点工具箱与编辑器标签页（画布、系统流程、变量编辑器）。
/// </summary>
public sealed class FlowEditorViewModel : ObservableObject
{
    /// <summary>
    /// This is the key of the system-flows tab. CloseTab refuses to close a tab with this key, and
    /// OnProjectChanged refreshes the device behaviour view only while this tab is open.
    /// </summary>
    private const string SystemFlowsTabKey = "system-flows";

    private EditorTabViewModel? _activeTab;

    public FlowEditorViewModel(FlowEditorServices services, FlowEditorOptionalServices optionalServices, FlowNodeClipboard clipboard)
    {
        Services = services;
        Optional = optionalServices;
        Clipboard = clipboard;
        ProjectTree = new ProjectTreeViewModel(this);
        // 状态 Flow 服务未装配时由 DeviceBehaviorViewModel 自行降级显示。
        DeviceBehavior = new DeviceBehaviorViewModel(
            optionalServices.StateFlowBindingService!,
            optionalServices.StateFlowRuntimeMonitor!,
            optionalServices.DevicePartTree!,
            OpenFlow);
        // Clipboard warnings are published as warning toasts through the toast service's event
        // aggregator.
        clipboard.Warning += (_, message) =>
            services.Toast.GetEvent<ToastEvent>().Publish(new ToastMessage(message, ToastLevel.Warning));
    }

    internal FlowEditorServices Services { get; }
    internal FlowEditorOptionalServices Optional { get; }

    /// <summary>各画布共用的节点剪贴板。</summary>
    public FlowNodeClipboard Clipboard { get; }

    public FlowProject? Project { get; private set; }
    public ProjectTreeViewModel ProjectTree { get; }
    public DeviceBehaviorViewModel DeviceBehavior { get; }
    public ObservableCollection<NodeToolboxItemViewModel> ToolboxItems { get; } = [];
    public ObservableCollection<EditorTabViewModel> Tabs { get; } = [];

    public EditorTabViewModel? ActiveTab
    {
        get => _activeTab;
        set => SetProperty(ref _activeTab, value);
    }

    /// <summary>打开工程、建立工程树与工具箱，并打开系统流程标签页。</summary>
    public async Task InitializeAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, because the remaining steps update
        // collections and state bound to the view.
        await OpenProjectAsync().ConfigureAwait(true);
        // Without a project, neither the device behaviour view nor the system-flows tab is opened.
        // The toolbox has already been filled by OpenProjectAsync.
        if (Project is null) return;

        DeviceBehavior.LoadProject(Project);
        OpenTab(SystemFlowsTabKey, Loc.T("Flow.Tab.SystemFlows", "系统流程"), () => DeviceBehavior);
    }

    /// <summary>打开配置中的上次工程（未配置时为工作区当前工程），建立工具箱与工程树。</summary>
    public async Task OpenProjectAsync()
    {
        // An empty or whitespace LastProjectPath takes the workspace's current project, which may
        // be null. Otherwise the file at that path is opened.
        var options = Services.AppCfg.Get<FlowEditorOptions>();
        Project = string.IsNullOrWhiteSpace(options.LastProjectPath)
            ? Services.EditorService.CurrentProject
            : await Services.EditorService.OpenProjectAsync(options.LastProjectPath).ConfigureAwait(true);

        // The toolbox is rebuilt from scratch on each call, sorted by category and then by display
        // name. A blank display name falls back to the node type.
        ToolboxItems.Clear();
        foreach (var descriptor in Services.NodeRegistry.GetAll().OrderBy(item => item.Category).ThenBy(item => item.DisplayName))
        {
            var name = string.IsNullOrWhiteSpace(descriptor.DisplayName) ? descriptor.NodeType : descriptor.DisplayName;
            ToolboxItems.Add(new(descriptor.NodeType, name));
        }

        // A missing project is only logged, and the tree is left as it was.
        if (Project is null)
            Services.Logger.Info("FlowEditor: no flow project is open.");
        else
            ProjectTree.Build(Project, Services.VariableService);
    }

    public void OpenFlow(Guid flowId)
    {
        // Flow ids are searched across all stations, and the first station holding the id owns the
        // canvas. An unknown id does nothing.
        var station = Project?.Stations.FirstOrDefault(item => item.Flows.Any(flow => flow.Id == flowId));
        // First cannot fail here, because the station was picked for containing the id. A null
        // station makes the pattern fail, and the method returns.
        if (station?.Flows.First(flow => flow.Id == flowId) is not { } flow) return;
        // The key format flow/{id} is also matched by CloseFlowTabs. The canvas is built only on
        // the first open; later calls just activate the existing tab.
        OpenTab($"flow/{flowId}", flow.Name,
            () => new FlowCanvasViewModel(CreateCanvasDependencies(station), flow, OnProjectChanged, Optional.Camera, Optional.Debugger));
    }

    /// <summary>
    /// The key is variables/{scope}. Writable and ReadOnly get their own titles, and any other
    /// scope gets the generic global-variables title. No group filter is passed.
    /// </summary>
    public void OpenGlobalVariableEditor(GlobalVariableScope scope) =>
        OpenTab($"variables/{scope}", scope switch
        {
            GlobalVariableScope.Writable => Loc.T("Flow.Tree.EditableVariables", "可编辑变量"),
            GlobalVariableScope.ReadOnly => Loc.T("Flow.Tree.SystemVariables", "系统变量"),
            _ => Loc.T("Flow.Tree.GlobalVariables", "全局变量"),
        }, () => CreateGlobalVariableEditor(scope, null));

    /// <summary>
    /// The group id is added to the key, so each group gets its own tab, separate from the
    /// whole-scope tab.
    /// </summary>
    public void OpenGlobalVariableEditorForGroup(string groupId, string groupName, GlobalVariableScope scope) =>
        OpenTab($"variables/{scope}/{groupId}", groupName, () => CreateGlobalVariableEditor(scope, groupId));

    public void OpenLocalVariableEditor(Guid flowId)
    {
        if (Project?.FindFlow(flowId) is not { } flow) return;
        OpenTab($"locals/{flowId}", LocalVariablesTitle(flow),
            () => new VariableEditorViewModel(flow, Services.VariableTypeRegistry, Optional.MessageDialog, OnProjectChanged));
    }

    /// <summary>关闭标签页；系统流程标签页不关闭（只有初始化时打开它）。</summary>
    public void CloseTab(EditorTabViewModel tab)
    {
        var index = Tabs.IndexOf(tab);
        // Tabs not in the list, and the system-flows tab, are ignored.
        if (index < 0 || tab.Key == SystemFlowsTabKey) return;
        Tabs.RemoveAt(index);
        // When the active tab closes, the tab that slides into its index becomes active, or the
        // new last tab if the closed one was last. Example: closing index 2 of 3 tabs activates
        // index 1.
        if (ActiveTab == tab)
            ActiveTab = Tabs.Count == 0 ? null : Tabs[Math.Min(index, Tabs.Count - 1)];
    }

    internal void CloseFlowTabs(Guid flowId)
    {
        // ToList takes a snapshot first, because CloseTab removes from Tabs during the loop. Both
        // the flow's canvas tab and its local-variable tab are closed.
        foreach (var tab in Tabs.Where(tab => tab.Key == $"flow/{flowId}" || tab.Key == $"locals/{flowId}").ToList())
            CloseTab(tab);
    }

    /// <summary>工程被修改：标记未保存，重建工程树，刷新系统流程与画布、局部变量标签标题。</summary>
    internal void OnProjectChanged()
    {
        // The project is marked dirty before the null check, so the editor service is told even
        // when no project is open.
        Services.EditorService.MarkDirty();
        if (Project is null) return;
        ProjectTree.Build(Project, Services.VariableService);
        if (Tabs.Any(tab => tab.Key == SystemFlowsTabKey))
            DeviceBehavior.RefreshProject(Project);
        // Titles are recomputed for canvas and local-variable tabs, so renames made anywhere show
        // up. Global-variable tabs keep their titles.
        foreach (var tab in Tabs)
        {
            if (tab.Content is FlowCanvasViewModel canvas) tab.Title = canvas.Flow.Name;
            else if (tab.Content is VariableEditorViewModel { Flow: { } flow }) tab.Title = LocalVariablesTitle(flow);
        }
    }

    private static string LocalVariablesTitle(FlowDef flow) => string.Format(Loc.T("Flow.Tab.LocalVariables", "{0} 变量"), flow.Name);

    /// <summary>
    /// createContent runs only when no tab has the key. Content is therefore built lazily, and only
    /// once per key until that tab is closed.
    /// </summary>
    private void OpenTab(string key, string title, Func<object> createContent)
    {
        var tab = Tabs.FirstOrDefault(item => item.Key == key);
        if (tab is null)
        {
            tab = new EditorTabViewModel(key, title, createContent());
            Tabs.Add(tab);
        }
        ActiveTab = tab;
    }

    private VariableEditorViewModel CreateGlobalVariableEditor(GlobalVariableScope scope, string? groupId) => new(
        Services.VariableService, Services.VariableTypeRegistry, Optional.MessageDialog, Optional.DetailEditor, scope, groupId);

    /// <summary>
    /// Gathers the services one canvas needs for one station. NodeSettingsDialog and ContextPanel
    /// are passed with the null-forgiving operator, without a check here. The event bus falls back
    /// to the toast service when absent.
    /// </summary>
    private FlowCanvasDependencies CreateCanvasDependencies(FlowStation station) => new()
    {
        NodeRegistry = Services.NodeRegistry,
        EditorService = Services.EditorService,
        Logger = Services.Logger,
        Toast = Services.Toast,
        VariableService = Services.VariableService,
        Clipboard = Clipboard,
        PlcNodeService = Optional.PlcNodeService,
        CommService = Optional.CommService,
        MetadataCatalog = Optional.MetadataCatalog,
        VariablePicker = Optional.VariablePicker,
        ResourceCatalog = Optional.ResourceCatalog,
        PointCatalog = Optional.PointCatalog,
        DevicePartTree = Optional.DevicePartTree,
        OptionsProviders = Optional.OptionsProviders,
        MachineCfg = Services.MachineCfg,
        HardwareHandles = Optional.HardwareHandles,
        Station = station,
        EventBus = Optional.EventBus ?? Services.Toast,
        NodeSettingsDialog = Optional.NodeSettingsDialog!,
        ContextPanel = Optional.ContextPanel!,
    };
}
