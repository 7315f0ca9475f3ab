/*
 * Builds and edits the project tree shown beside the canvases. Build recreates every node from the
 * project and the variable service, then reselects a node by stable key. A key queued by delete,
 * paste or duplicate takes priority over the current selection. Rename, delete, paste and
 * duplicate change the project model and then call the editor's OnProjectChanged, which rebuilds
 * the tree. Copy only remembers the flow, and paste or duplicate deep-copy it when run.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>
/// 工程树：全局变量（按范围与分组）、工站与流程、各流程的局部变量；
/// 流程的重命名、删除、复制、粘贴与创建副本写入工程后重建树。
/// </summary>
public sealed class ProjectTreeViewModel
{
    private readonly FlowEditorViewModel _editor;
    /// <summary>
    /// Holds the live flow model chosen by Copy, so edits made to it before pasting appear in the
    /// pasted copy. It stays set after a paste, which allows repeated pastes.
    /// </summary>
    private FlowDef? _copiedFlow;
    /// <summary>
    /// Stable key to select after the next Build, overriding the current selection. That Build
    /// consumes it and clears it.
    /// </summary>
    private string? _selectKey;

    public ProjectTreeViewModel(FlowEditorViewModel editor)
    {
        _editor = editor;
        RenameCommand = new RelayCommand(Rename, () => SelectedNode?.CanRename == true);
        // The async delete is started and its task is not awaited.
        DeleteCommand = new RelayCommand(() => _ = DeleteSelectedFlowAsync(), () => SelectedFlow is not null);
        CopyCommand = new RelayCommand(() => _copiedFlow = SelectedFlow, () => SelectedFlow is not null);
        // Paste targets the selected station, the selected flow folder, or the station of the
        // selected flow.
        PasteCommand = new RelayCommand(() => AddCopy(_copiedFlow!, SelectedStation!), () => _copiedFlow is not null && SelectedStation is not null);
        DuplicateCommand = new RelayCommand(() => AddCopy(SelectedFlow!, SelectedStation!), () => SelectedFlow is not null);
    }

    public ObservableCollection<TreeNodeViewModel> Roots { get; } = [];

    /// <summary>树重建后触发。</summary>
    public event Action? TreeUpdated;

    public TreeNodeViewModel? SelectedNode { get; private set; }

    public ICommand RenameCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand CopyCommand { get; }
    public ICommand PasteCommand { get; }
    public ICommand DuplicateCommand { get; }

    /// <summary>
    /// Yields null when the selected flow's id no longer exists in the project.
    /// </summary>
    private FlowDef? SelectedFlow =>
        SelectedNode is { NodeType: TreeNodeType.Flow, ModelId: { } flowId } ? _editor.Project?.FindFlow(flowId) : null;

    /// <summary>选中的工站、流程文件夹或流程所在的工站。</summary>
    private FlowStation? SelectedStation => SelectedNode switch
    {
        { NodeType: TreeNodeType.Station or TreeNodeType.FlowFolder, ModelId: { } stationId } =>
            _editor.Project?.Stations.FirstOrDefault(station => station.Id == stationId),
        { NodeType: TreeNodeType.Flow, ModelId: { } flowId } =>
            _editor.Project?.Stations.FirstOrDefault(station => station.Flows.Any(flow => flow.Id == flowId)),
        _ => null,
    };

    /// <summary>选中节点；流程节点打开（或激活）其画布标签页。</summary>
    public void OnNodeSelected(TreeNodeViewModel? node)
    {
        // Non-flow nodes only change the selection. A flow node opens its canvas tab, or focuses
        // it if already open.
        SelectedNode = node;
        if (node is { NodeType: TreeNodeType.Flow, ModelId: { } flowId })
            _editor.OpenFlow(flowId);
    }

    /// <summary>重建树；之后再选中原来的节点（按 <see cref="TreeNodeViewModel.StableKey"/>，粘贴与创建副本后为新流程）。</summary>
    public void Build(FlowProject project, IVariableService variableService)
    {
        // A queued key wins over the current selection. It is cleared here, so it applies to this
        // build only.
        var selectKey = _selectKey ?? SelectedNode?.StableKey;
        _selectKey = null;
        var root = new TreeNodeViewModel(TreeNodeType.Root, project.Name, "project");
        var globals = root.Add(new(TreeNodeType.VariableGroup, Loc.T("Flow.Tree.GlobalVariables", "全局变量"), "variables/root"));
        // Snapshots whose definition cannot be found produce null and are dropped by OfType.
        var defs = variableService.GetAll().Select(snapshot => variableService.GetDef(snapshot.Path)).OfType<VariableDef>().ToList();
        AddVariableScope(globals, "editable", Loc.T("Flow.Tree.EditableVariables", "可编辑变量"), defs.Where(def => !def.IsReadOnly));
        AddVariableScope(globals, "system", Loc.T("Flow.Tree.SystemVariables", "系统变量"), defs.Where(def => def.IsReadOnly));

        var stations = root.Add(new(TreeNodeType.StationList, Loc.T("Flow.Tree.Stations", "工站"), "stations"));
        // The local-variable root is filled alongside the stations and appended last, so it sits
        // after them.
        var locals = new TreeNodeViewModel(TreeNodeType.LocalVariableRoot, Loc.T("Flow.Tree.LocalVariables", "流程变量"), "locals");
        foreach (var station in project.Stations)
        {
            var stationNode = stations.Add(new(TreeNodeType.Station, station.Name, $"station/{station.Id}", station.Id));
            var folder = stationNode.Add(new(TreeNodeType.FlowFolder, Loc.T("Flow.Tree.Flows", "流程"), $"station/{station.Id}/flows", station.Id));
            foreach (var flow in station.Flows)
            {
                folder.Add(new(TreeNodeType.Flow, flow.Name, $"flow/{flow.Id}", flow.Id));
                // Each flow gets a local-variable group even when it has no variables. The group
                // uses the key locals/{flowId}, the same as the local editor tab.
                var group = locals.Add(new(TreeNodeType.LocalVariableGroup, flow.Name, $"locals/{flow.Id}", flow.Id));
                foreach (var variable in flow.LocalVariables.Values)
                    group.Add(new(TreeNodeType.LocalVariable, variable.Name, $"locals/{flow.Id}/{variable.Name}", flow.Id));
            }
        }
        root.Add(locals);

        Roots.Clear();
        Roots.Add(root);
        // Descendants walks from the root through every node. If no node has the key, nothing is
        // selected.
        SelectedNode = Descendants(root).FirstOrDefault(node => node.StableKey == selectKey);
        if (SelectedNode is not null) SelectedNode.IsSelected = true;
        TreeUpdated?.Invoke();
    }

    /// <summary>
    /// Yields the node first, then each child's subtree depth first.
    /// </summary>
    private static IEnumerable<TreeNodeViewModel> Descendants(TreeNodeViewModel node) => node.Children.SelectMany(Descendants).Prepend(node);

    private static void AddVariableScope(TreeNodeViewModel parent, string scope, string name, IEnumerable<VariableDef> defs)
    {
        var scopeNode = parent.Add(new(TreeNodeType.VariableGroup, name, $"variables/{scope}"));
        // Blank categories form one ungrouped bucket, placed after the named groups because false
        // sorts before true. Named groups sort by current-culture comparison.
        foreach (var group in defs.GroupBy(def => string.IsNullOrWhiteSpace(def.Category) ? null : def.Category)
                     .OrderBy(group => group.Key is null).ThenBy(group => group.Key, StringComparer.CurrentCulture))
        {
            var key = $"variables/group/{scope}/{group.Key ?? "ungrouped"}";
            var groupNode = scopeNode.Add(new(TreeNodeType.VariableGroup, group.Key ?? Loc.T("Flow.Ungrouped", "未分组"), key));
            foreach (var def in group)
            {
                // Each leaf shows the last segment of its display path and uses its group's key
                // rather than one of its own.
                var leaf = VariablePath.ExtractLeaf(VariableRowViewModel.CreateDisplayPath(def.Path, def.DisplayName));
                groupNode.Add(new(TreeNodeType.Variable, leaf, key));
            }
        }
    }

    private void Rename()
    {
        var node = SelectedNode;
        if (node is null || _editor.Project is not { } project) return;
        // Without an input dialog service the prompt yields null and the rename stops. The answer
        // is trimmed before it is compared with the old name.
        var name = _editor.Optional.InputDialog?.Prompt(Loc.T("Flow.Tree.RenameTitle", "重命名"), Loc.T("Flow.Tree.RenameLabel", "名称"), node.Name)?.Trim();
        if (string.IsNullOrWhiteSpace(name) || name == node.Name) return;

        // A station is renamed by its id. Any other selected node takes the new name only when it
        // resolves to a flow.
        if (node.NodeType == TreeNodeType.Station)
            project.Stations.First(station => station.Id == node.ModelId).Name = name;
        else if (SelectedFlow is { } flow)
            flow.Name = name;
        _editor.OnProjectChanged();
    }

    private async Task DeleteSelectedFlowAsync()
    {
        // Needs both the flow and its station. The confirmation text shows the flow name.
        if (SelectedFlow is not { } flow || SelectedStation is not { } station) return;
        var confirmed = await _editor.Optional.MessageDialog.ShowConfirmAsync(
            string.Format(Loc.T("Flow.Tree.DeleteFlowConfirm", "确定删除流程“{0}”？"), flow.Name),
            Loc.T("Flow.Tree.DeleteTitle", "删除"));
        if (!confirmed) return;

        // The flow is removed from the model first, then its canvas and local-variable tabs close.
        // The station's flow folder is queued for selection after the rebuild.
        station.Flows.Remove(flow);
        _editor.CloseFlowTabs(flow.Id);
        _selectKey = $"station/{station.Id}/flows";
        _editor.OnProjectChanged();
    }

    private void AddCopy(FlowDef source, FlowStation station)
    {
        var copy = CloneFlow(source);
        // The copy is named with the localized copy pattern around the source name.
        copy.Name = string.Format(Loc.T("Flow.Tree.CopyName", "{0} - 副本"), source.Name);
        station.Flows.Add(copy);
        // Queues the new flow for selection after the rebuild.
        _selectKey = $"flow/{copy.Id}";
        _editor.OnProjectChanged();
    }

    /// <summary>复制流程：内容取自画布的撤销快照，再换新流程、节点与分组 Id，连线与流程内节点输出引用随之改指新节点。</summary>
    private static FlowDef CloneFlow(FlowDef source)
    {
        var copy = new FlowDef { Name = source.Name, Description = source.Description };
        // Nodes, connections and groups come from the source through the canvas snapshot round
        // trip. The loops below rewrite ids on the copy's objects.
        FlowCanvasViewModel.FlowSnapshot.Capture(source).RestoreInto(copy);
        // Maps each old node id to a new id, and every rewrite below uses this map. Duplicate node
        // ids would make ToDictionary throw.
        var ids = copy.Nodes.ToDictionary(node => node.Id, _ => Guid.NewGuid());
        foreach (var node in copy.Nodes)
        {
            node.Id = ids[node.Id];
            // ToList takes a snapshot of the entries, because the dictionary is written during the
            // loop. Output references to nodes inside this flow are pointed at the new ids, and
            // references to other nodes are kept.
            foreach (var (key, value) in node.Parameters.ToList())
            {
                if (value is NodeOutRef reference && ids.TryGetValue(reference.NodeId, out var id))
                    node.Parameters[key] = new NodeOutRef { NodeId = id, PortName = reference.PortName };
            }
        }
        // Connections with an end outside the node set are dropped before remapping, so the id
        // lookups below cannot miss.
        copy.Connections.RemoveAll(connection => !ids.ContainsKey(connection.SourceNodeId) || !ids.ContainsKey(connection.TargetNodeId));
        foreach (var connection in copy.Connections)
        {
            connection.SourceNodeId = ids[connection.SourceNodeId];
            connection.TargetNodeId = ids[connection.TargetNodeId];
        }
        // Groups get fresh ids.
        copy.Groups.ForEach(group => group.Id = Guid.NewGuid());
        // Local variables are rebuilt from the source as new objects. Value and DefaultValue are
        // assigned as they are, so reference-typed values are shared with the source.
        foreach (var variable in source.LocalVariables.Values)
        {
            copy.LocalVariables[variable.Name] = new FlowVariable
            {
                Name = variable.Name,
                DataType = variable.DataType,
                Value = variable.Value,
                DefaultValue = variable.DefaultValue,
                Description = variable.Description,
            };
        }
        return copy;
    }
}
