namespace NorroFen.Core;

/// <summary>시스템 명령에 대한 Agent의 답. [동작 1][결과 1].</summary>
public readonly record struct SystemCommandReply(SystemAction Action, SystemCommandResult Result)
{
    private const int Length = 2;

    public static bool TryParse(ReadOnlySpan<byte> data, out SystemCommandReply reply)
    {
        reply = default;
        // An action or result outside the defined values is refused, so a reply cannot match a
        // command that was never sent.
        if (data.Length < Length
            || !Enum.IsDefined((SystemAction)data[0])
            || !Enum.IsDefined((SystemCommandResult)data[1]))
            return false;
        reply = new SystemCommandReply((SystemAction)data[0], (SystemCommandResult)data[1]);
        return true;
    }
}
