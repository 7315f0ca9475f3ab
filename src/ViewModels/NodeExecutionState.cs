using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using SDM.Flow.Shared.Model;
using Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

namespace Plugin.Flow.Editor.Wpf.ViewModels;

public enum NodeExecutionState
{
    Idle,       // 실행 전 (기본)
    Running,    // 실행 중
    Paused,     // 일시정지
    Success,    // 성공
    Failure     // 실패
}
