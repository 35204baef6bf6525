using NorroFen.Core.Api;

namespace NorroFen.Client;

/// <summary>
/// Result of assigning a slot; OutOfRange is separate from NotFound.
/// </summary>
public enum AssignResult
{
    Assigned,
    NotFound,
    Occupied,
    OutOfRange,
    Failed
}
