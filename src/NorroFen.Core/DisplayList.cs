using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;

namespace NorroFen.Core;

/// <summary>원격 모니터 하나. Bounds는 원격 데스크톱 좌표의 픽셀 영역이다.</summary>
public readonly record struct DisplayEntry(bool Primary, Rectangle Bounds);

/// <summary>
/// 호스트의 모니터 목록과 지금 보내는 모니터. [종류 9][선택 1][개수 1] 뒤에 모니터마다
/// [주 모니터 1][x 4][y 4][폭 4][높이 4] 빅엔디언 — 제어 채널.
/// </summary>
public sealed record DisplayList(IReadOnlyList<DisplayEntry> Displays, int Selected)
{
    private const byte Kind = 9;
    private const int HeaderLength = 3;
    private const int EntryLength = 17;

    public static bool TryParse(ReadOnlySpan<byte> data, [NotNullWhen(true)] out DisplayList? list)
    {
        list = null;
        if (data.Length < HeaderLength || data[0] != Kind)
            return false;
        int selected = data[1], count = data[2];
        // The selection must name a listed display, so an empty list is refused too.
        if (selected >= count || data.Length < HeaderLength + count * EntryLength)
            return false;
        var displays = new DisplayEntry[count];
        for (var i = 0; i < count; i++)
        {
            var entry = data.Slice(HeaderLength + i * EntryLength, EntryLength);
            displays[i] = new DisplayEntry(
                entry[0] != 0,
                new Rectangle(
                    BinaryPrimitives.ReadInt32BigEndian(entry[1..]),
                    BinaryPrimitives.ReadInt32BigEndian(entry[5..]),
                    BinaryPrimitives.ReadInt32BigEndian(entry[9..]),
                    BinaryPrimitives.ReadInt32BigEndian(entry[13..])));
        }
        list = new DisplayList(displays, selected);
        return true;
    }
}
