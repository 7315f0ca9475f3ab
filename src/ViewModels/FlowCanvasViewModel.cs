/*
 * Edits one flow as a WPF canvas, keeping the flow model and the visible items in step. Most edits
 * change the FlowDef lists and the matching view model collections together, take an undo snapshot
 * first and mark the workspace dirty afterwards. Undo and redo swap whole-flow snapshots and
 * rebuild every view model through Load, so node view models are replaced rather than reused, and
 * anything holding one must look it up again by Id. Gesture ids from the shortcut scheme dispatch
 * to copy, paste, delete, grouping, alignment, breakpoints and search.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Plugin.Flow.Editor.Wpf.Algorithms;
using Plugin.Flow.Editor.Wpf.Services;
using Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Debugging;
using SDM.Flow.Models;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.UI.Foundation.Settings;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>
/// 一个工站中一个流程的画布：节点、连线、分组与选择，画布动作（快捷键）、撤销/重做、搜索与拖放。
/// 每次修改都写回流程模型并标记工程未保存。
/// </summary>
public sealed class FlowCanvasViewModel : ObservableObject
{
    /// <summary>
    /// Paste adds 40 to the copied X and Y. Because the selection then moves to the pasted nodes,
    /// each repeated duplicate lands 40 further on, while pasting one clipboard twice puts both
    /// copies at the same spot.
    /// </summary>
    private const double PasteOffset = 40;
    /// <summary>
    /// The margin kept around grouped nodes; the group's top margin is twice this value.
    /// </summary>
    private const double GroupPadding = 24;

    /// <summary>
    /// Both stacks hold whole-flow snapshots. The undo stack keeps the state before each edit, and
    /// the redo stack keeps the states that undo replaced.
    /// </summary>
    private readonly Stack<FlowSnapshot> _undo = new();
    private readonly Stack<FlowSnapshot> _redo = new();
    private readonly ParamItemFactory _paramFactory;
    private readonly IFlowDebugger? _debugger;
    private FlowNodeViewModel? _selectedNode;
    private DropPreviewViewModel? _dropPreview;
    private bool _isDragActive;
    private bool _isSearchVisible;
    private string _searchText = string.Empty;
    /// <summary>
    /// Ids, not view models, of the nodes matching the last search, ordered top to bottom and then
    /// left to right; _searchIndex points into this list.
    /// </summary>
    private List<Guid> _searchHits = [];
    private int _searchIndex = -1;
    // Held as Delegate: checking for a subscriber then loads no WPF type (Point), so search also runs without WPF.
    private Delegate? _navigateToRequested;

    /// <param name="flowRenamed">流程在属性面板中改名后调用。</param>
    public FlowCanvasViewModel(
        FlowCanvasDependencies dependencies, FlowDef flow, Action flowRenamed, FlowCanvasCamera? camera = null, IFlowDebugger? debugger = null)
    {
        Dependencies = dependencies;
        Flow = flow;
        Camera = camera;
        _debugger = debugger;
        FlowProperty = new FlowPropertyViewModel(flow, MarkChanged, flowRenamed);
        _paramFactory = new ParamItemFactory(
            dependencies.VariableService,
            dependencies.VariablePicker,
            dependencies.ResourceCatalog,
            dependencies.PointCatalog,
            dependencies.DevicePartTree,
            dependencies.ContextPanel,
            dependencies.OptionsProviders,
            dependencies.Station,
            () => Flow);
        // Only a tuple of two node view models makes a connection; any other parameter does
        // nothing.
        ConnectCommand = new RelayCommand(parameter =>
        {
            if (parameter is (FlowNodeViewModel source, FlowNodeViewModel target)) Connect(source, target);
        });
        // One snapshot taken as the drag starts is the undo step for the whole move.
        DragStartedCommand = new RelayCommand(RecordUndo);
        // Load runs last because creating node view models reads _debugger and the registry, which
        // must already be set.
        Load();
    }

    public FlowCanvasDependencies Dependencies { get; }
    public FlowDef Flow { get; }
    public FlowStation Station => Dependencies.Station;
    public FlowCanvasCamera? Camera { get; }

    /// <summary>编辑器中的项：分组、节点与拖放预览。</summary>
    public ObservableCollection<object> Items { get; } = [];

    public ObservableCollection<FlowConnectionViewModel> Connections { get; } = [];

    public IEnumerable<FlowNodeViewModel> Nodes => Items.OfType<FlowNodeViewModel>();

    /// <summary>编辑器中选中的连线（由视图提供）。</summary>
    public IList? SelectedConnections { get; set; }

    public FlowPropertyViewModel FlowProperty { get; }

    /// <summary>从输出端口拖到输入端口完成连线（参数为源节点与目标节点）。</summary>
    public ICommand ConnectCommand { get; }

    /// <summary>开始拖动节点或分组：整个拖动记一步撤销。</summary>
    public ICommand DragStartedCommand { get; }

    public FlowNodeViewModel? SelectedNode
    {
        get => _selectedNode;
        set
        {
            if (SetProperty(ref _selectedNode, value))
                OnPropertyChanged(nameof(PropertyTarget));
        }
    }

    /// <summary>属性面板的对象：选中的节点，否则流程属性。</summary>
    public object PropertyTarget => (object?)SelectedNode ?? FlowProperty;

    public bool IsDragActive
    {
        get => _isDragActive;
        set => SetProperty(ref _isDragActive, value);
    }

    public event Action<Point>? NavigateToRequested
    {
        add => _navigateToRequested = Delegate.Combine(_navigateToRequested, value);
        remove => _navigateToRequested = Delegate.Remove(_navigateToRequested, value);
    }

    private IEnumerable<FlowNodeViewModel> SelectedNodes => Nodes.Where(node => node.IsSelected);

    #region Model

    internal void MarkChanged() => Dependencies.EditorService.MarkDirty();

    /// <summary>
    /// The snapshot is taken before the edit so that it holds the prior state. Any new edit clears
    /// redo, because those states no longer follow from the current one.
    /// </summary>
    internal void RecordUndo()
    {
        _undo.Push(FlowSnapshot.Capture(Flow));
        _redo.Clear();
    }

    private void Undo() => Restore(_undo, _redo);

    private void Redo() => Restore(_redo, _undo);

    /// <summary>
    /// Example: after one edit, undo pushes the current flow onto redo, restores the popped
    /// snapshot and reloads; redo then makes the mirror move. An empty stack returns without
    /// marking anything changed.
    /// </summary>
    private void Restore(Stack<FlowSnapshot> from, Stack<FlowSnapshot> to)
    {
        if (from.Count == 0) return;
        to.Push(FlowSnapshot.Capture(Flow));
        from.Pop().RestoreInto(Flow);
        Load();
        MarkChanged();
    }

    private void Load()
    {
        // Items and connections are rebuilt from scratch: groups first, so they come before nodes
        // in Items, then nodes, then connections whose two end nodes both exist. A connection def
        // naming a missing node stays in the model but gets no line.
        Items.Clear();
        Connections.Clear();
        foreach (var group in Flow.Groups)
            Items.Add(new FlowGroupViewModel(group, MarkChanged));
        foreach (var def in Flow.Nodes)
            Items.Add(CreateNode(def));
        foreach (var def in Flow.Connections)
        {
            if (FindNode(def.SourceNodeId) is { } source && FindNode(def.TargetNodeId) is { } target)
                Connections.Add(new FlowConnectionViewModel(def, source, target));
        }
        // The old selected view model is no longer in Items after a rebuild, so the selection is
        // cleared.
        SelectedNode = null;
    }

    private FlowNodeViewModel? FindNode(Guid id) => Nodes.FirstOrDefault(node => node.Id == id);

    /// <summary>节点视图模型；断点标记取自调试器。</summary>
    private FlowNodeViewModel CreateNode(FlowNodeDef def) => new(def, Dependencies.NodeRegistry.Find(def.NodeType), this)
    {
        HasBreakpoint = _debugger?.HasBreakpoint(Flow.Id, def.Id) == true,
    };

    /// <summary>
    /// Adds the node to the model and to Items, but neither records undo nor marks the flow
    /// changed; both callers do that themselves.
    /// </summary>
    private FlowNodeViewModel AddNodeDef(FlowNodeDef def)
    {
        Flow.Nodes.Add(def);
        var node = CreateNode(def);
        Items.Add(node);
        return node;
    }

    /// <summary>
    /// Like AddNodeDef, this method and RemoveConnection only keep the model and the view in step;
    /// undo and the dirty mark are left to the caller.
    /// </summary>
    private void AddConnection(FlowNodeViewModel source, string sourcePort, FlowNodeViewModel target, string targetPort)
    {
        var def = new FlowConnectionDef
        {
            SourceNodeId = source.Id,
            SourcePort = sourcePort,
            TargetNodeId = target.Id,
            TargetPort = targetPort,
        };
        Flow.Connections.Add(def);
        Connections.Add(new FlowConnectionViewModel(def, source, target));
    }

    private void RemoveConnection(FlowConnectionViewModel connection)
    {
        Flow.Connections.Remove(connection.Def);
        Connections.Remove(connection);
        connection.Detach();
    }

    /// <summary>
    /// Builds one field per parameter in the node's descriptor, or none when the node has no
    /// descriptor. Each field reads current values from the node's parameters, and each edit goes
    /// through SetNodeParameter, so every change is its own undo step.
    /// </summary>
    internal IReadOnlyList<DynamicPropertyField> CreatePropertyFields(FlowNodeViewModel node) =>
        (node.Descriptor?.Parameters ?? [])
        .Select(descriptor => _paramFactory.CreateField(
            descriptor,
            node.Parameters.GetValueOrDefault(descriptor.Name),
            (key, value) => SetNodeParameter(node, key, value),
            key => node.Parameters.GetValueOrDefault(key),
            node,
            out _))
        .ToList();

    private void SetNodeParameter(FlowNodeViewModel node, string key, object? value)
    {
        RecordUndo();
        node.Parameters[key] = value;
        MarkChanged();
    }

    /// <summary>以设置对话框确认后的参数替换节点参数（一步撤销）。</summary>
    internal void ReplaceParameters(FlowNodeViewModel node, IReadOnlyDictionary<string, object?> parameters)
    {
        // The dictionary is cleared and refilled, so keys missing from the dialog's parameters are
        // removed from the node.
        RecordUndo();
        node.Parameters.Clear();
        foreach (var (key, value) in parameters)
            node.Parameters[key] = value;
        node.RefreshParameters();
        MarkChanged();
    }

    #endregion

    #region Drop

    /// <summary>
    /// An unknown node type returns null without recording undo. The name falls back to the type
    /// when the display name is blank, and only parameters with a non-null default are stored.
    /// </summary>
    public FlowNodeViewModel? AddNode(string nodeType, double x, double y)
    {
        if (Dependencies.NodeRegistry.Find(nodeType) is not { } descriptor)
            return null;

        RecordUndo();
        var def = new FlowNodeDef
        {
            NodeType = descriptor.NodeType,
            Name = string.IsNullOrWhiteSpace(descriptor.DisplayName) ? descriptor.NodeType : descriptor.DisplayName,
            X = x,
            Y = y,
        };
        foreach (var parameter in descriptor.Parameters.Where(parameter => parameter.DefaultValue is not null))
            def.Parameters[parameter.Name] = parameter.DefaultValue;
        var node = AddNodeDef(def);
        MarkChanged();
        return node;
    }

    /// <summary>
    /// Returns the nearest connection within maxDistance, or null. On equal distances the earlier
    /// connection in Connections wins, because OrderBy keeps input order for ties.
    /// </summary>
    public FlowConnectionViewModel? FindConnectionNear(Point location, double maxDistance) => Connections
        .Select(connection => (Connection: connection, Distance: connection.DistanceTo(location.X, location.Y)))
        .Where(item => item.Distance <= maxDistance)
        .OrderBy(item => item.Distance)
        .Select(item => item.Connection)
        .FirstOrDefault();

    /// <summary>把刚放下的节点插入连线：源 → 节点 → 目标（与 <see cref="AddNode"/> 同一步撤销）。</summary>
    public void InsertNodeOnConnection(FlowNodeViewModel node, FlowConnectionViewModel connection)
    {
        // Dropping a node onto its own connection does nothing. The outer ends keep the original
        // ports, while the node is joined through fixed In and Out ports.
        if (connection.Source == node || connection.Target == node) return;
        RemoveConnection(connection);
        AddConnection(connection.Source, connection.Def.SourcePort, node, "In");
        AddConnection(node, "Out", connection.Target, connection.Def.TargetPort);
        MarkChanged();
    }

    /// <summary>连接源节点的输出端口与目标节点的输入端口（一步撤销）；自连与重复连线忽略。</summary>
    public void Connect(FlowNodeViewModel source, FlowNodeViewModel target)
    {
        // The duplicate check compares only the two nodes, not the ports, so a second line between
        // the same pair in the same direction is never added; the reverse direction is allowed.
        if (source == target || Connections.Any(c => c.Source == source && c.Target == target)) return;
        RecordUndo();
        AddConnection(source, "Out", target, "In");
        MarkChanged();
    }

    /// <summary>
    /// The preview item is created and added to Items on the first call and only moved after that,
    /// until ClearDropPreview removes it.
    /// </summary>
    public void UpdateDropPreview(Point location)
    {
        if (_dropPreview is null)
        {
            _dropPreview = new DropPreviewViewModel();
            Items.Add(_dropPreview);
        }
        _dropPreview.Location = location;
    }

    public void ClearDropPreview()
    {
        if (_dropPreview is null) return;
        Items.Remove(_dropPreview);
        _dropPreview = null;
    }

    #endregion

    #region Canvas actions

    /// <summary>执行快捷键方案中的画布动作；未知 id 返回 false。</summary>
    public bool ExecuteGesture(string gestureId)
    {
        switch (gestureId)
        {
            case "flow.copy": Copy(); break;
            // Cut is copy followed by delete. Duplicate is copy followed by paste, so it replaces
            // the clipboard with the current selection.
            case "flow.cut": Copy(); DeleteSelection(); break;
            case "flow.paste": Paste(); break;
            case "flow.duplicate": Copy(); Paste(); break;
            case "flow.delete": DeleteSelection(); break;
            case "flow.selectAll": SetSelection(Nodes); break;
            case "flow.undo": Undo(); break;
            case "flow.redo": Redo(); break;
            case "flow.search": IsSearchVisible = true; break;
            case "flow.group": GroupSelection(); break;
            case "flow.cancel": Cancel(); break;
            case "flow.toggleBreakpoint": ToggleBreakpoint(); break;
            case "flow.focusOnSelected":
                // Focus goes to the current node, else to the first selected one; without a camera
                // nothing happens.
                Camera?.FocusOnNode(SelectedNode ?? SelectedNodes.FirstOrDefault(), TimeSpan.FromMilliseconds(250));
                break;
            case "flow.align.centerH": AlignCenters(GuideAxis.Horizontal); break;
            case "flow.align.centerV": AlignCenters(GuideAxis.Vertical); break;
            default: return false;
        }
        return true;
    }

    private void SetSelection(IEnumerable<FlowNodeViewModel> nodes)
    {
        // Every node is set explicitly, so nodes not passed in are deselected, and an empty set
        // clears the selection.
        var selected = nodes.ToHashSet();
        foreach (var node in Nodes)
            node.IsSelected = selected.Contains(node);
    }

    private void Copy()
    {
        var nodes = SelectedNodes.ToList();
        if (nodes.Count == 0) return;

        var ids = nodes.Select(node => node.Id).ToHashSet();
        // Maps each flow variable name that the copied nodes refer to onto its data type, falling
        // back to "string" when no variable of that name is found; the keys ignore case.
        var flowVariableRefs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in nodes.SelectMany(node => node.Parameters.Values))
        {
            if (value is ResourceValue { ResourceId: "FlowVariable", IsEmpty: false } reference)
                flowVariableRefs[reference.Path] = FindFlowVariable(reference.Path)?.DataType ?? "string";
        }

        // Parameter dictionaries are copied, so later edits to the nodes do not change the
        // clipboard, though the values themselves are shared. Only connections with both ends
        // among the copied nodes are kept.
        Dependencies.Clipboard.SetContent(
            nodes.Select(node => new NodeSnapshot(node.Id, node.NodeType, node.Name, node.X, node.Y,
                new Dictionary<string, object?>(node.Parameters, StringComparer.Ordinal))).ToList(),
            Flow.Connections.Where(c => ids.Contains(c.SourceNodeId) && ids.Contains(c.TargetNodeId))
                .Select(c => new ConnectionSnapshot(c.SourceNodeId, c.SourcePort, c.TargetNodeId, c.TargetPort)).ToList(),
            Station?.Id,
            flowVariableRefs);
    }

    /// <summary>
    /// Looks in the flow's own variables first, then by name, ignoring case, through every group of
    /// the station's variables. Returns null when neither has the name.
    /// </summary>
    private FlowVariable? FindFlowVariable(string name) =>
        Flow.LocalVariables.GetValueOrDefault(name)
        ?? Station?.LocalVariables.SelectMany(group => group.Variables)
            .FirstOrDefault(variable => string.Equals(variable.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>粘贴剪贴板节点（新 Id、偏移位置）；跨工站时清除目标缺少的流程变量引用并提示。</summary>
    private void Paste()
    {
        var clipboard = Dependencies.Clipboard;
        if (!clipboard.HasContent) return;

        RecordUndo();
        // Two null ids, with no station on either side, count as the same station.
        var crossStation = clipboard.SourceStationId != Station?.Id;
        // A sorted, case-insensitive set, so each dropped name appears once, in order, in the
        // warning.
        var dropped = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keyed by the copied node's old Id, so clipboard connections can be remapped onto the new
        // nodes.
        var pasted = new Dictionary<Guid, FlowNodeViewModel>();
        foreach (var snapshot in clipboard.Nodes)
        {
            var def = new FlowNodeDef
            {
                NodeType = snapshot.NodeType,
                Name = snapshot.Name,
                X = snapshot.X + PasteOffset,
                Y = snapshot.Y + PasteOffset,
            };
            foreach (var (key, value) in snapshot.Parameters)
            {
                // A reference is dropped only when all three hold: the paste goes into another
                // station, the copy recorded that reference, and neither this flow nor this
                // station has a variable of that name. Same-station pastes keep every parameter.
                if (crossStation
                    && value is ResourceValue { ResourceId: "FlowVariable" } reference
                    && clipboard.FlowVariableRefs.ContainsKey(reference.Path)
                    && FindFlowVariable(reference.Path) is null)
                {
                    dropped.Add(reference.Path);
                    continue;
                }
                def.Parameters[key] = value;
            }
            pasted[snapshot.OriginalId] = AddNodeDef(def);
        }

        foreach (var connection in clipboard.Connections)
        {
            if (pasted.TryGetValue(connection.SourceId, out var source) && pasted.TryGetValue(connection.TargetId, out var target))
                AddConnection(source, connection.SourcePort, target, connection.TargetPort);
        }

        // The pasted nodes become the selection, so a following copy or duplicate works on them.
        SetSelection(pasted.Values);
        MarkChanged();
        if (dropped.Count > 0)
        {
            clipboard.RaiseWarning(string.Format(
                Loc.T("Flow.PasteDroppedVariables", "目标工站缺少流程变量，已清除引用：{0}"),
                string.Join("、", dropped)));
        }
    }

    private void DeleteSelection()
    {
        var nodes = SelectedNodes.ToHashSet();
        var groups = Items.OfType<FlowGroupViewModel>().Where(group => group.IsSelected).ToList();
        // A connection is removed when either end is a deleted node or when the view has it
        // selected; a null SelectedConnections means none are selected.
        var connections = Connections
            .Where(c => nodes.Contains(c.Source) || nodes.Contains(c.Target) || SelectedConnections?.Contains(c) == true)
            .ToList();
        // When nothing is selected there is no undo step and no dirty mark.
        if (nodes.Count == 0 && groups.Count == 0 && connections.Count == 0) return;

        RecordUndo();
        connections.ForEach(RemoveConnection);
        foreach (var node in nodes)
        {
            Flow.Nodes.Remove(node.Def);
            Items.Remove(node);
        }
        foreach (var group in groups)
        {
            Flow.Groups.Remove(group.Def);
            Items.Remove(group);
        }
        SelectedNode = null;
        MarkChanged();
    }

    private void GroupSelection()
    {
        var nodes = SelectedNodes.ToList();
        if (nodes.Count == 0) return;

        RecordUndo();
        // Example with padding 24: nodes at (100, 50) and (300, 80) give left 76 and top 2. Width
        // and height then reach 24 past the right and bottom edges of the farthest nodes.
        var left = nodes.Min(node => node.X) - GroupPadding;
        var top = nodes.Min(node => node.Y) - GroupPadding * 2;
        var def = new FlowGroupDef
        {
            Title = Loc.T("Flow.GroupDefaultTitle", "分组"),
            X = left,
            Y = top,
            Width = nodes.Max(node => node.X + FlowNodeViewModel.Width) + GroupPadding - left,
            Height = nodes.Max(node => node.Y + FlowNodeViewModel.Height) + GroupPadding - top,
        };
        Flow.Groups.Add(def);
        // Inserted at index 0, so the new group comes before all nodes in Items, the same order
        // Load builds.
        Items.Insert(0, new FlowGroupViewModel(def, MarkChanged));
        MarkChanged();
    }

    private void Cancel()
    {
        // Cancel first closes an open search, and clears the selection only when search is already
        // closed.
        if (IsSearchVisible) CloseSearch();
        else SetSelection([]);
    }

    private void ToggleBreakpoint()
    {
        // Without a debugger nothing is toggled. Each node's flag is set from the debugger's reply
        // rather than flipped locally.
        if (_debugger is null) return;
        foreach (var node in SelectedNodes)
            node.HasBreakpoint = _debugger.ToggleBreakpoint(Flow.Id, node.Id);
    }

    /// <summary>以当前节点（否则首个选中节点）为基准，对齐其余选中节点的中心。</summary>
    private void AlignCenters(GuideAxis axis)
    {
        var selected = SelectedNodes.ToList();
        // The current node is the anchor only while it is still selected; fewer than two selected
        // nodes leave nothing to align.
        var anchor = SelectedNode is { IsSelected: true } current ? current : selected.FirstOrDefault();
        if (anchor is null || selected.Count < 2) return;

        RecordUndo();
        foreach (var node in selected.Where(node => node != anchor))
        {
            // All nodes share the one static size, so matching Y puts their centres on one
            // horizontal line, and matching X puts them on one vertical line.
            if (axis == GuideAxis.Horizontal) node.Y = anchor.Y;
            else node.X = anchor.X;
        }
    }

    /// <summary>当前节点中心与其他节点中心对齐处的参考线（画布坐标）。</summary>
    public IReadOnlyList<(GuideAxis Axis, double Position)> GetAlignmentGuides()
    {
        // Guides appear only for the current node, and positions within 0.5 count as aligned.
        // Example: a current node at Y 100 and another node at Y 100.3 give one horizontal guide
        // at 100 plus half the node height.
        if (SelectedNode is not { } node) return [];
        var others = Nodes.Where(other => other != node).ToList();
        var guides = new List<(GuideAxis, double)>();
        if (others.Any(other => Math.Abs(other.Y - node.Y) < 0.5))
            guides.Add((GuideAxis.Horizontal, node.Y + FlowNodeViewModel.Height / 2));
        if (others.Any(other => Math.Abs(other.X - node.X) < 0.5))
            guides.Add((GuideAxis.Vertical, node.X + FlowNodeViewModel.Width / 2));
        return guides;
    }

    /// <summary>打开节点设置对话框。</summary>
    public void OpenNodeSettings(FlowNodeViewModel node) => Dependencies.NodeSettingsDialog?.Open(this, node);

    #endregion

    #region Search

    public bool IsSearchVisible
    {
        get => _isSearchVisible;
        set => SetProperty(ref _isSearchVisible, value);
    }

    public string SearchText
    {
        get => _searchText;
        set => SetProperty(ref _searchText, value ?? string.Empty);
    }

    /// <summary>按名称或类型查找节点，并定位到第一个结果。</summary>
    public void ApplySearch()
    {
        // Blank text clears the hits. Otherwise nodes match on name, type or display name,
        // ignoring case, and the first hit is selected and shown.
        var text = SearchText.Trim();
        _searchHits = text.Length == 0 ? [] : Nodes.Where(node =>
                node.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                || node.NodeType.Contains(text, StringComparison.OrdinalIgnoreCase)
                || node.DisplayName.Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(node => node.Y).ThenBy(node => node.X)
            .Select(node => node.Id)
            .ToList();
        _searchIndex = 0;
        NavigateToHit();
    }

    public void SearchNext() => MoveSearch(1);

    public void SearchPrev() => MoveSearch(-1);

    public void CloseSearch() => IsSearchVisible = false;

    private void MoveSearch(int step)
    {
        if (_searchHits.Count == 0) return;
        // The index wraps around in both directions, and adding the count keeps it non-negative.
        // Example with three hits: stepping -1 from index 0 gives (0 - 1 + 3) % 3 = 2, the last
        // hit.
        _searchIndex = (_searchIndex + step + _searchHits.Count) % _searchHits.Count;
        NavigateToHit();
    }

    private void NavigateToHit()
    {
        // 按 Id 查找：撤销/重做会重建节点视图模型，已删除的节点跳过。
        if (_searchHits.Count == 0 || FindNode(_searchHits[_searchIndex]) is not { } node) return;
        // The hit also becomes the current node, which changes what the property panel shows.
        SetSelection([node]);
        SelectedNode = node;
        if (_navigateToRequested is not null) RaiseNavigateTo(node);
    }

    /// <summary>
    /// Kept out of line so the Point is built only inside this method, which runs only when a
    /// handler is attached. The point is the node's centre in canvas coordinates.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RaiseNavigateTo(FlowNodeViewModel node) =>
        ((Action<Point>)_navigateToRequested!)(new Point(node.X + FlowNodeViewModel.Width / 2, node.Y + FlowNodeViewModel.Height / 2));

    #endregion

    /// <summary>撤销/重做用的流程内容快照（参数字典浅拷贝）。</summary>
    internal sealed record FlowSnapshot(List<FlowNodeDef> Nodes, List<FlowConnectionDef> Connections, List<FlowGroupDef> Groups)
    {
        /// <summary>
        /// Copies each def, so later edits to the live flow do not reach the snapshot. Connections
        /// are rebuilt from their four endpoint fields, and groups keep their Id.
        /// </summary>
        public static FlowSnapshot Capture(FlowDef flow) => new(
            flow.Nodes.Select(FlowNodeViewModel.CopyDef).ToList(),
            flow.Connections.Select(c => new FlowConnectionDef
            {
                SourceNodeId = c.SourceNodeId,
                SourcePort = c.SourcePort,
                TargetNodeId = c.TargetNodeId,
                TargetPort = c.TargetPort,
            }).ToList(),
            flow.Groups.Select(g => new FlowGroupDef { Id = g.Id, Title = g.Title, X = g.X, Y = g.Y, Width = g.Width, Height = g.Height }).ToList());

        /// <summary>
        /// Moves the snapshot's own def objects into the flow, so afterwards the flow shares them
        /// with this snapshot; Restore drops the snapshot right after popping it.
        /// </summary>
        public void RestoreInto(FlowDef flow)
        {
            flow.Nodes.Clear();
            flow.Nodes.AddRange(Nodes);
            flow.Connections.Clear();
            flow.Connections.AddRange(Connections);
            flow.Groups.Clear();
            flow.Groups.AddRange(Groups);
        }
    }
}
