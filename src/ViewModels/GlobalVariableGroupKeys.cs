namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>그룹화 힌트에서 특수 키.</summary>
public static class GlobalVariableGroupKeys
{
    /// <summary>해당 Category prefix를 가진 그룹이 없을 때 집계되는 트리 노드 키.</summary>
    public const string Ungrouped = "__ungrouped__";
}

/// <summary>전역 변수 목록 표시 범위.</summary>
public enum GlobalVariableScope
{
    /// <summary>상속 + 자체 모두.</summary>
    All,

    /// <summary>자체 정의(쓰기/삭제 가능).</summary>
    Writable,

    /// <summary>상속된 항목만(읽기 전용).</summary>
    ReadOnly,
}
