using System.Windows;

namespace Plugin.Flow.Editor.Wpf.Services.NodeSettings;

/// <summary>
/// Implementing plug-in을 위한 유연한 ModalDialog 설정.
/// </summary>
public sealed class FlowNodeSettingsDialogOptions
{
    public string? Title { get; init; }
    public double Width { get; init; } = 860;
    public double Height { get; init; } = 640;
    public bool ResizeModeEnabled { get; init; } = true;
}

/// <summary>
/// Implementing plug-in 이 세팅을 담당하는 UI를 제공관리.
/// 창 생성, 확인, 취소, 세션 커밋, 캔버스 반영 같은 것은 플랫폼 공용 로직으로 처리됩니다
/// </summary>
public sealed class FlowNodeSettingsEditor
{
    /// <summary>현재 세팅엔진 입력의 WPF UI </summary>
    public required FrameworkElement Content { get; init; }

    public FlowNodeSettingsDialogOptions Options { get; init; } = new();

    public Func<FlowNodeSettingsValidationResult>? Validate { get; init; }

    public Action? BeforeCommit { get; init; }
}
