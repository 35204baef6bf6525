using System.Windows;

namespace NorroFen.Manager;

/// <summary>전체화면 진입 전의 복귀 정보.</summary>
/// <param name="Monitor">진입 시점 창의 모니터 영역</param>
/// <param name="NormalBounds">복귀 시 복원할 정상 창의 Left·Top·Width·Height</param>
/// <param name="NormalWasMaximized">진입 시점 창이 최대화 상태였는지</param>
/// <param name="Fullscreen">전체화면인가</param>
public sealed record FullscreenPlacement(Rect Monitor, Rect NormalBounds, bool NormalWasMaximized, bool Fullscreen = true);
