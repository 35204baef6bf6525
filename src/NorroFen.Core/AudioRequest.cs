namespace NorroFen.Core;

/// <summary>소리를 켜거나 끄라고 호스트에 요청한다. [종류 7][켜기 1][버전 1] — 제어 채널.</summary>
public readonly record struct AudioRequest(bool Enable, byte Version)
{
    private const byte Kind = 7;

    public byte[] Serialize() => [Kind, Enable ? (byte)1 : (byte)0, Version];
}
