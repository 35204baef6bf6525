namespace NorroFen.Manager;

/// <summary>
/// Slot-to-slot quick keys용 다음 대상: 현재 Slot의 직후·직전에서 처음으로 Online인 Slot.
/// 끝에 닿으면 되돌아 순환하지 않으며, 목록은 넘겨받은 순서를 그대로 따른다.
/// </summary>
public static class SlotNavigator
{
    /// <param name="slots">넘겨받은 순서 그대로의 목록.</param>
    /// <param name="current">현재 Slot. 목록에 없을 수도 있다.</param>
    /// <param name="forward">true = 다음 Slot, false = 직전 Slot. 현재 Slot이 목록에 없으면 번호가 더 큰(작은) Online Slot 중 가장 가까운 것을 찾는다.</param>
    /// <returns>이동할 Slot. 다른 Online Slot이 없으면 <c>null</c>.</returns>
    public static int? Step(IEnumerable<SlotEntry> slots, int current, bool forward)
    {
        var list = slots.ToArray();
        // Index is -1 when current is not in the list; then order falls back to slot numbers
        // instead of list position.
        int index = Array.FindIndex(list, s => s.Slot == current);
        if (index >= 0)
        {
            // Forward scans entries after current in list order; backward walks earlier entries
            // nearest first, so neither direction wraps around.
            var near = forward ? list.Skip(index + 1) : list.Take(index).Reverse();
            return near.Where(s => s.Online).Select(s => (int?)s.Slot).FirstOrDefault();
        }
        // Current is excluded even if an offline copy of it shares the number.
        var others = list.Where(s => s.Online && s.Slot != current).Select(s => s.Slot);
        return forward
            ? others.Where(s => s > current).Order().Cast<int?>().FirstOrDefault()
            : others.Where(s => s < current).OrderDescending().Cast<int?>().FirstOrDefault();
    }
}
