namespace NorroFen.Transport;

/// <summary>
/// 시그널링 서버가 연결을 거부했다. <see cref="Status"/>는 서버가 보낸 상태
/// (unauthorized, busy, denied, offline, upgrade-required …), 서버가 상태 없이 닫았으면 빈 문자열.
/// </summary>
public sealed class SignalingException : Exception
{
    public SignalingException(string message) : this("", message) { }

    private SignalingException(string status, string message) : base(message) => Status = status;

    public string Status { get; }

    /// <summary>서버의 거부 상태로 만든다. 서버가 설명을 주지 않았으면 상태를 담아 적는다.</summary>
    public static SignalingException FromStatus(string status, string? message) =>
        new(status, string.IsNullOrWhiteSpace(message) ? $"서버가 연결을 거부했습니다 ({status})." : message);
}
