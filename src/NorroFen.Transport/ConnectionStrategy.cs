using NorroFen.Core;

namespace NorroFen.Transport;

/// <summary>
/// 연결 과정. 한 모드가 실패하면 다음 모드로 넘어가며, 마지막은 Relay.
/// </summary>
public sealed class ConnectionStrategy
{
    /// <summary>
    /// 현재 모드에서 성공하지 못했을 때 다음에 시도할 모드. 종점(Relay)은 승격이 꺼져 있으면 자기 자신을 반환.
    /// </summary>
    public ConnectMode NextAttempt(ConnectMode current) => current switch
    {
        ConnectMode.Lan => ConnectMode.Direct,
        ConnectMode.Direct => ConnectMode.Punch,
        ConnectMode.Punch => ConnectMode.Relay,
        ConnectMode.Relay => UpgradeRelayToP2P ? ConnectMode.Punch : ConnectMode.Relay,
        _ => ConnectMode.Relay,
    };

    /// <summary>Relay 로 폴백한 링크를 P2P 모드로 다시 승격 시도할지.</summary>
    public bool UpgradeRelayToP2P { get; init; } = true;

    /// <summary>승격 재시도 주기</summary>
    public TimeSpan P2PRetryInterval { get; init; } = TimeSpan.FromSeconds(30);
}
