namespace NorroFen.Client;

/// <summary>
/// The pure decision logic of <see cref="ManagerLoginClient"/>.
/// </summary>
public static class ManagerLoginPolicy
{
    /// <summary>
    /// What the background heartbeat loop does with each outcome.
    /// </summary>
    public static ManagerLoginAction Next(ManagerHeartbeat beat) => beat switch
    {
        ManagerHeartbeat.Ended or ManagerHeartbeat.Expired => ManagerLoginAction.Reregister,
        ManagerHeartbeat.Replaced or ManagerHeartbeat.Revoked or ManagerHeartbeat.PasswordChanged => ManagerLoginAction.SignOut,
        _ => ManagerLoginAction.Continue,
    };

    /// <summary>
    /// Interprets what a reregister attempt's own
    /// <see cref="ManagerLoginClient.StartAsync"/> came back with.
    /// </summary>
    /// <param name="start">
    /// <see cref="ManagerLoginClient.StartAsync"/>'s result for the reregister
    /// attempt itself, or null when there is none.
    /// </param>
    public static ManagerReregisterAction AfterReregister(ManagerLoginStart? start) => start switch
    {
        null => ManagerReregisterAction.SignOut,
        { Outcome: ManagerLoginStartOutcome.Unsupported } => ManagerReregisterAction.StopQuietly,
        { Outcome: ManagerLoginStartOutcome.Registered, LoginId: not null } => ManagerReregisterAction.Adopt,
        _ => ManagerReregisterAction.RetryLater,
    };

    /// <summary>
    /// The Korean message shown when <see cref="Next"/> says sign out.
    /// <see cref="ManagerHeartbeat.Ended"/> and <see cref="ManagerHeartbeat.Expired"/>
    /// never reach here - the caller reregisters first and only signs out if
    /// that fails (<see cref="AfterReregister"/>).
    /// </summary>
    public static string? SignOutMessage(ManagerHeartbeat beat) => beat switch
    {
        ManagerHeartbeat.Replaced => "다른 곳에서 로그인해 이 Manager 는 로그아웃되었습니다.",
        ManagerHeartbeat.Revoked => "관리자가 이 Manager 의 로그인을 끊었습니다.",
        ManagerHeartbeat.PasswordChanged => "비밀번호가 바뀌어 로그아웃되었습니다. 새 비밀번호로 다시 로그인해 주세요.",
        _ => null,
    };

    /// <summary>
    /// The Korean text the 409 confirmation box shows: how many Managers,
    /// then each one's own <c>machineName</c> and start time converted to
    /// the given timezone.
    /// </summary>
    public static string LimitPrompt(ManagerLoginStart start, TimeZoneInfo zone)
    {
        // Only null is rejected; an empty Active list just drops the "in use" section.
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(zone);

        var builder = new System.Text.StringBuilder()
            .Append(System.Globalization.CultureInfo.InvariantCulture, $"Manager 동시 로그인 한도({start.Max}대)를 모두 쓰고 있습니다.").AppendLine().AppendLine();

        if (start.Active.Count > 0)
        {
            builder.AppendLine("사용 중:");

            foreach (var login in start.Active)
            {
                // StartedUtc is forced to Utc kind because ConvertTimeFromUtc throws on a
                // Local-kind value; an Unspecified value is read as UTC.
                var local = TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(login.StartedUtc, DateTimeKind.Utc),
                    zone);

                // Under the invariant culture, a local time of 3 Feb 14:05 prints as "02-03
                // 14:05".
                builder.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  · {login.MachineName} ({local:MM-dd HH:mm} 로그인)");
            }

            builder.AppendLine();
        }

        builder.Append("다른 곳의 로그인을 끊고 로그인할까요?");
        return builder.ToString();
    }
}
