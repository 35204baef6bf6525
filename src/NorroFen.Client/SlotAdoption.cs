namespace NorroFen.Client;

/// <summary>
/// 슬롯은 로그인한 사용자에게 서버가 배정하는 번호여서 실행할 때마다 서버에 묻는다.
///
/// 서버 값이 로컬과 다르면 설정 파일을 고쳐 쓰고 고친 설정을 돌려준다.
///
/// 네트워크가 막히거나 서버가 슬롯을 말하지 않으면 로컬 값 그대로 간다. 인터넷이
/// 잠깐 끊겨도 에이전트는 기동돼야 한다.
/// </summary>
public static class SlotAdoption
{
    public static async Task<AgentSettings> AdoptAsync(
        DeviceApiClient api,
        string installationId,
        AgentSettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(settings);

        int slot;

        try
        {
            var assigned = await api.GetMySlotAsync(installationId, cancellationToken).ConfigureAwait(false);

            // null은 응답은 받았지만 슬롯을 말할 수 없다는 뜻 — 로컬을 지우지 않고 둔다.
            if (assigned is null || assigned.Value == settings.Slot)
            {
                return settings;
            }

            slot = assigned.Value;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return settings;
        }

        var updated = settings with { Slot = slot };

        // Saved before returning so the next start sees the server's slot even if this run fails
        // later.
        AgentSettingsStore.Save(updated);
        return updated;
    }
}
