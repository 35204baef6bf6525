namespace NorroFen.Client;

/// <summary>
/// Result of assigning a slot; SlotOutOfRange is separate from NotFound.
/// </summary>
public enum AssignResult
{
    Assigned,
    NotFound,
    Occupied,
    SlotOutOfRange,
    Failed
}
