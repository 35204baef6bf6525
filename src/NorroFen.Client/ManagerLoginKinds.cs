/*
 * Plain enums naming manager-login outcomes and next steps: how a login start ended, what a
 * heartbeat reported, what to do next or on re-registering, and whether a slot is assigned.
 */
namespace NorroFen.Client;

public enum ManagerReregisterAction
{
    Adopt,
    RetryLater,
    StopQuietly,
    SignOut
}

public enum SlotAssignment
{
    Assigned,
    Unassigned,
    Unknown
}

public enum ManagerLoginStartOutcome
{
    Registered,
    LimitReached,
    Unsupported,
    Failed
}

public enum ManagerLoginAction
{
    Continue,
    Reregister,
    SignOut
}

public enum ManagerHeartbeat
{
    Alive,
    Replaced,
    Revoked,
    PasswordChanged,
    Expired,
    Ended,
    Unreachable
}
