namespace NorroFen.Client;

/// <summary>
/// 무인 에이전트가 앱이 뜰 때 무엇을 할지. 저장된 자격 증명이 있고 설정에 슬롯
/// (<see cref="AgentSettings.Slot"/>)이 정해져 있으면 곧바로 세션을 시작하고,
/// 아니면 설정 화면을 보인다.
/// </summary>
public static class StartupPlanner
{
    public static StartupAction Decide(bool hasCredentials, AgentSettings? settings)
    {
        // 슬롯이 0이면 승인된 슬롯이 정해지지 않은 것이라 코드를 만들 수 없다 —
        // 자격 증명이 있어도 세션을 시작하지 않고 설정으로 보낸다.
        return hasCredentials && settings is not null && settings.Slot > 0
            ? StartupAction.StartSession
            : StartupAction.ShowSettings;
    }
}
