using System.Collections.Generic;
using SDM.Flow.Shared.Model;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

/// <summary>
/// 노드별 커스텀 편집 UI가 구현하는 인터페이스.
/// </summary>
public interface IFlowNodeEditor
{
    /// <summary>
    /// 지정된 파라미터 명을 이 편집기가 처리하는지 여부.
    /// </summary>
    bool OwnsParameter(string name);

    /// <summary>
    /// 현재 편집기 상태를 기반으로 반영될 예정의 파라미터 항목들을 계산해서 반환.
    /// </summary>
    IReadOnlyList<NodeParameterItem> BuildPreview();

    /// <summary>
    /// 갱신된 변수 값을 에디터에 반영.
    /// </summary>
    void RefreshVariableValues();
}
