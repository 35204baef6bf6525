namespace NorroFen.Core;

/// <summary>보낼 모니터를 고른다. [종류 10][번호 1] — 제어 채널.</summary>
/// <remarks>
/// Index 255 leaves the choice to the agent.
/// </remarks>
public readonly record struct DisplaySelect(byte Index)
{
    private const byte Kind = 10;

    public byte[] Serialize() => [Kind, Index];
}
