using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorroFen.Client;

namespace NorroFen.Manager;

/// <summary>
/// 넘겨받기 알림 판정 결과 — 팝업 여부, 알림 대상 수, 전체 넘겨받기 수.
/// </summary>
public sealed record DisplacedAlertDecision(bool ShowPopup, int AlarmCount, int TotalCount);

/// <summary>
/// 넘겨받기 알림 판정(창 밖 이벤트 알림) — 팝업은 새로 생긴 넘겨받기 항목마다 뜨고(빈도 제한 없음),
/// 창 안(이미 보고 있음)이면 조용히(팝업 대신 조용한 본문 표시).
/// </summary>
public sealed class DisplacedAlert
{
    private readonly HashSet<string> _shown = new(StringComparer.Ordinal);

    /// <summary>
    /// 넘겨받기 목록으로 팝업 여부·알림 수·전체 수를 정한다 — 알림 대상은 Attempting 인 항목.
    /// </summary>
    public DisplacedAlertDecision Update(IReadOnlyList<DisplacedDeviceInfo> displaced, bool windowOpen)
    {
        // An empty or null list forgets every shown id, so a device displaced again later pops up
        // once more.
        if (displaced is null || displaced.Count == 0)
        {
            _shown.Clear();
            return new(ShowPopup: false, AlarmCount: 0, TotalCount: 0);
        }
        // Ids no longer listed are dropped, keeping the set bounded to current entries.
        _shown.IntersectWith(displaced.Select(d => d.Id));
        var alarm = displaced.Where(d => d.Attempting).Select(d => d.Id).ToArray();
        if (windowOpen)
        {
            // With the window open the attempting ids count as seen, so closing the window later
            // does not pop them up.
            _shown.UnionWith(alarm);
            return new(ShowPopup: false, AlarmCount: 0, TotalCount: displaced.Count);
        }
        // Pops up only for an attempting id not yet shown; AlarmCount still counts every
        // attempting entry, shown or not.
        return new(ShowPopup: alarm.Any(id => !_shown.Contains(id)),
                   AlarmCount: alarm.Length,
                   TotalCount: displaced.Count);
    }

    /// <summary>The user saw the Balloon for these ids — mark them shown.</summary>
    public void MarkShown(IEnumerable<string> ids) => _shown.UnionWith(ids);

    /// <summary>
    /// 1~max 중 등록에도 한도 초과에도 쓰이지 않는 칸 번호.
    /// </summary>
    public static IReadOnlyList<int> FreeSlots(int maxDevices, IReadOnlyList<DeviceSlotInfo> slots)
    {
        var taken = slots.Where(s => s.IsRegistered || s.OverLimit).Select(s => s.Slot).ToHashSet();
        var free = new List<int>();
        // Math.Max keeps a zero or negative limit from making Enumerable.Range throw; it returns
        // no slots instead. Example: max 3 with slot 2 taken gives [1, 3].
        free.AddRange(Enumerable.Range(1, Math.Max(0, maxDevices)).Where(n => !taken.Contains(n)));
        return free;
    }

    /// <summary>Identifies who took this slot's seat — 후임자 이름이 붙어 있으면 그것을, 없으면 이전 칸의 현재 등록 장치, 둘 다 없으면 "다른 PC".</summary>
    public static string TakenBy(DisplacedDeviceInfo device, IReadOnlyList<DeviceSlotInfo> slots)
    {
        if (!string.IsNullOrWhiteSpace(device.DisplacedBy))
            return device.DisplacedBy.Trim();
        // Only a registered entry in the previous slot counts; an unregistered or over-limit one
        // falls through to "다른 PC".
        var slot = slots.FirstOrDefault(s => s.Slot == device.PreviousSlot && s.IsRegistered);
        return slot != null ? slot.DisplayName : "다른 PC";
    }

    /// <summary>
    /// 본문 한 줄 — 시각은 이 기기 로컬 표시용 서식(날짜·분까지).
    /// </summary>
    public static string TakenLine(DisplacedDeviceInfo device, IReadOnlyList<DeviceSlotInfo> slots)
        => FormatLocal(device.DisplacedUtc) + " " + TakenBy(device, slots) + " 에게 넘어감";

    /// <summary>
    /// 표시용 로컬 시각(yyyy-MM-dd HH:mm). Kind 가 Unspecified 인 값은 UTC 로 확정한 뒤 로컬로 변환한다.
    /// </summary>
    public static string FormatLocal(DateTime utc)
    {
        // Local values are converted unchanged and Utc ones are shifted to local; only Unspecified
        // is assumed to be UTC.
        var value = utc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(utc, DateTimeKind.Utc) : utc;
        return value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
}
