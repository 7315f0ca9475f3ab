
/*
 * Three enums describe a connector: whether it carries execution or data, its port role, and its
 * value type.
 */
namespace Plugin.Flow.Editor.Wpf.ViewModels;

public enum ConnectorKind
{
    Execution,
    Data
}

/// <summary>실행 포트의 역할</summary>
public enum ConnectorRole
{
    Normal,
    Success,
    Failure,
    Parallel,
    Safety,
    Data
}

public enum ConnectorDataType
{
    Bool,
    Int,
    Double,
    String,
    Variable,
    Axis,
    Position,
    Image,
    Region,
    VisionResult,
    Any,
}
