namespace NorroFen.Manager;

/// <summary>Slot 번호와 그 Slot의 Online 여부.</summary>
public readonly record struct SlotEntry(int Slot, bool Online);
