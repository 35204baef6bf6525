using NorroFen.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroFen.Manager;

/// <summary>
/// 모니터링 타일 순서 편집 — UI 와 분리한 순수 로직. 목록은
/// 왼쪽(앞)에서 오른쪽(뒤) 순서의 슬롯 번호 전부다.
/// </summary>
public static class SlotArrangement
{
    /// <summary><paramref name="slot"/>을 <paramref name="delta"/> 칸(−1=앞으로, 1=뒤로) 옮긴다 — 끝을 넘는 건 끝에서 멈춘다.</summary>
    public static IReadOnlyList<int> Move(IReadOnlyList<int> order, int slot, int delta)
    {
        ArgumentNullException.ThrowIfNull(order);

        var list = order.ToList();
        var index = list.IndexOf(slot);
        // If the slot is absent, an unchanged copy is returned rather than an error.
        if (index < 0) return list;

        // The target is clamped against the list before removal, and because Count−1 is still
        // valid after the insert, moving the last item by +1 leaves it where it is.
        var target = Math.Clamp(index + delta, 0, list.Count - 1);
        list.RemoveAt(index);
        list.Insert(target, slot);
        return list;
    }

    /// <summary>두 타일을 맞바꾼다(다른 항목은 밀리지 않는다).</summary>
    public static IReadOnlyList<int> Swap(IReadOnlyList<int> order, int a, int b)
    {
        ArgumentNullException.ThrowIfNull(order);

        var list = order.ToList();
        var ia = list.IndexOf(a);
        var ib = list.IndexOf(b);
        // If either slot is missing, the order stays as it was; a == b also leaves it unchanged.
        if (ia < 0 || ib < 0) return list;

        (list[ia], list[ib]) = (list[ib], list[ia]);
        return list;
    }

    /// <summary>순서가 아직 오름차순(기본값) 그대로인지.</summary>
    public static bool IsUnchanged(IReadOnlyList<int> order)
    {
        ArgumentNullException.ThrowIfNull(order);
        // Order() sorts a copy, so an empty list or an already ascending list counts as unchanged.
        return order.SequenceEqual(order.Order());
    }
}
