namespace NorroFen.Core;

/// <summary>재부팅·종료 같은 시스템 명령. [동작 1] — SystemCommand 채널에서 보낸다.</summary>
public readonly record struct SystemCommand(SystemAction Action)
{
    public byte[] Serialize() => [(byte)Action];
}
