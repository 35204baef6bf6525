using NorroFen.FileTransfer;
namespace NorroFen.Clipboard;

/// <summary>
/// <see cref="AgentClipboardService"/> 설정. 공유 가능 여부, 비활성 문구, 상한과 스테이징 위치를 담는다.
/// </summary>
public sealed class AgentClipboardOptions
{
    /// <summary>이 PC 에서 클립보드 공유를 쓸 수 있는가.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>비활성 시 응답으로 보내는 사용자 문구.</summary>
    public string DisabledMessage { get; init; } = "이 PC 에서는 지금 클립보드 공유를 쓸 수 없습니다.";

    /// <summary>텍스트·파일 상한과 전송 타임아웃.</summary>
    public ClipboardLimits Limits { get; init; } = ClipboardLimits.Default;

    /// <summary>받은 항목을 두는 상위 폴더의 기본 위치.</summary>
    public string StagingParent { get; init; } = ClipboardStaging.DefaultParent("clip");

    /// <summary>Windows Agent 기본값.</summary>
    public static AgentClipboardOptions Default { get; } = new();
}
