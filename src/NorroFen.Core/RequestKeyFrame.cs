namespace NorroFen.Core;

/// <summary>호스트에 키프레임을 요청한다. [종류 3] — 제어 채널.</summary>
public static class RequestKeyFrame
{
    private const byte Kind = 3;

    public static byte[] Serialize() => [Kind];
}
