/*
 * Wraps one node model for the canvas. Name and position read and write the model directly, while
 * the selection and breakpoint flags live only here. Name edits record an undo step on the owning
 * canvas before changing. Each real change calls MarkChanged, and a null owner simply skips both
 * calls. Position changes raise X, Y and Location together, and connection view models listen to
 * Location to redraw.
 */
using System.Windows;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.UI.Foundation.Mvvm;
using SDM.UI.Foundation.Settings;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>
/// 画布上的一个节点，直接读写流程模型中的 <see cref="FlowNodeDef"/>。
/// </summary>
public sealed class FlowNodeViewModel : ObservableObject
{
    /// <summary>
    /// Fixed node size, used to place connection anchors at the bottom and top centres.
    /// </summary>
    public const double Width = 264;
    public const double Height = 160;

    private bool _isSelected;
    private bool _hasBreakpoint;

    public FlowNodeViewModel(FlowNodeDef def, NodeDescriptor? descriptor, FlowCanvasViewModel? ownerCanvas)
    {
        Def = def;
        Descriptor = descriptor;
        OwnerCanvas = ownerCanvas;
        // Unknown, null or missing shape names fall back to Standard. Enum.TryParse is
        // case-sensitive here and also accepts numeric strings.
        Shape = Enum.TryParse<FlowNodeShape>(descriptor?.Shape, out var shape) ? shape : FlowNodeShape.Standard;
    }

    public FlowNodeDef Def { get; }
    public NodeDescriptor? Descriptor { get; }
    public FlowCanvasViewModel? OwnerCanvas { get; }
    public FlowNodeShape Shape { get; }
    public Guid Id => Def.Id;
    public string NodeType => Def.NodeType;
    /// <summary>
    /// An empty or null descriptor name falls back to the node type.
    /// </summary>
    public string DisplayName => Descriptor?.DisplayName is { Length: > 0 } name ? name : NodeType;
    public string Group => Descriptor?.Category ?? string.Empty;
    public FlowNodeSafetyPolicy SafetyPolicy => Descriptor?.SafetyPolicy ?? FlowNodeSafetyPolicy.None;

    /// <summary>节点参数，即模型中的参数字典。</summary>
    public Dictionary<string, object?> Parameters => Def.Parameters;

    public string Name
    {
        get => Def.Name;
        set
        {
            // Equal names are skipped, so no empty undo step is recorded. Undo is captured before
            // the model changes, so the snapshot holds the old name.
            if (Def.Name == value) return;
            OwnerCanvas?.RecordUndo();
            Def.Name = value;
            OnPropertyChanged();
            OwnerCanvas?.MarkChanged();
        }
    }

    public double X
    {
        get => Def.X;
        set => SetPosition(value, Def.Y);
    }

    public double Y
    {
        get => Def.Y;
        set => SetPosition(Def.X, value);
    }

    /// <summary>Nodify 容器位置。</summary>
    public Point Location
    {
        get => new(X, Y);
        set => SetPosition(value.X, value.Y);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool HasBreakpoint
    {
        get => _hasBreakpoint;
        set => SetProperty(ref _hasBreakpoint, value);
    }

    /// <summary>属性面板的参数字段（每个参数描述一项），每次显示时新建，选项取当时的画布。</summary>
    public IReadOnlyList<DynamicPropertyField> PropertyFields => OwnerCanvas?.CreatePropertyFields(this) ?? [];

    /// <summary>设置对话框使用的工作副本：同 Id，参数为浅拷贝，不在画布上。</summary>
    public FlowNodeViewModel CreateWorkingCopy() => new(CopyDef(Def), Descriptor, OwnerCanvas);

    /// <summary>同 Id 的节点模型副本（参数字典浅拷贝）。</summary>
    internal static FlowNodeDef CopyDef(FlowNodeDef def) => new()
    {
        Id = def.Id,
        NodeType = def.NodeType,
        Name = def.Name,
        X = def.X,
        Y = def.Y,
        Parameters = new Dictionary<string, object?>(def.Parameters, StringComparer.Ordinal),
    };

    /// <summary>
    /// Re-raising PropertyFields makes the panel read it again. Its getter builds a new field list
    /// on every read.
    /// </summary>
    internal void RefreshParameters() => OnPropertyChanged(nameof(PropertyFields));

    /// <summary>
    /// Unchanged positions are skipped. Unlike Name, a move records no undo step here.
    /// </summary>
    private void SetPosition(double x, double y)
    {
        if (Def.X == x && Def.Y == y) return;
        Def.X = x;
        Def.Y = y;
        OnPropertyChanged(nameof(X));
        OnPropertyChanged(nameof(Y));
        OnPropertyChanged(nameof(Location));
        OwnerCanvas?.MarkChanged();
    }
}
