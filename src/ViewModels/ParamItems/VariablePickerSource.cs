namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

public enum VariablePickerSource
{
    /// <summary>프로젝트/시스템 전체</summary>
    Auto,
    /// <summary>전역변수 (VariableGroups)</summary>
    Global,
    /// <summary>Flow 로컬변수</summary>
    Flow,
}
