namespace NorroFen.Client;

/// <summary>
/// 관제 화면의 슬롯 목록과 횟수.
/// </summary>
public static class SlotRoster
{
    /// <summary>
    /// 슬롯 1..<paramref name="maxDevices"/>의 카드를 만든다. 서버 응답은 슬롯 번호로
    /// 찾고, 응답에 없는 슬롯은 미등록 빈칸으로 채운다. 정원 초과 슬롯은 카드에서 뺀다.
    /// </summary>
    public static IReadOnlyList<DeviceSlotInfo> Fill(int maxDevices, IReadOnlyList<DeviceSlotInfo> registered)
    {
        ArgumentNullException.ThrowIfNull(registered);

        // Over-limit entries are dropped before lookup; when the server repeats a slot, the first
        // entry wins.
        var bySlot = registered
            .Where(s => !s.OverLimit)
            .GroupBy(s => s.Slot)
            .ToDictionary(g => g.Key, g => g.First());

        // maxDevices of zero or less yields an empty roster; Math.Max keeps the capacity from
        // going negative.
        var roster = new List<DeviceSlotInfo>(Math.Max(maxDevices, 0));

        for (var slot = 1; slot <= maxDevices; slot++)
        {
            roster.Add(bySlot.TryGetValue(slot, out var info)
                ? info
                : new DeviceSlotInfo(slot, null, false, null, false, null, false, false, null));
        }

        return roster;
    }

    /// <summary>온라인인 슬롯 수. 정원 초과분은 세지 않는다.</summary>
    public static int OnlineCount(IReadOnlyList<DeviceSlotInfo> registered)
    {
        ArgumentNullException.ThrowIfNull(registered);
        return registered.Count(s => s.IsOnline && !s.OverLimit);
    }
}
