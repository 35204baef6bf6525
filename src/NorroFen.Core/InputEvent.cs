/*
 * Packs an input event into a fixed 17-byte big-endian record and reads it back: one type byte,
 * then X, Y, Code and Flag at offsets 1, 5, 9 and 13. Serialize and Deserialize hard-code the same
 * offsets, so a change to the layout must be made in both and in Size.
 */
using System.Buffers.Binary;

namespace NorroFen.Core;

/// <summary>
/// Compact input event.
/// </summary>
public readonly record struct InputEvent(
    InputEventType Type,
    float X,
    float Y,
    int Code,
    int Flag)
{
    /// <summary>Serialized length in bytes.</summary>
    public const int Size = sizeof(byte) + sizeof(float) + sizeof(float) + sizeof(int) + sizeof(int);

    /// <summary>
    /// Serializes this event to a byte array.
    /// </summary>
    public byte[] Serialize()
    {
        // Size works out to 1 + 4 + 4 + 4 + 4 = 17, and each offset is the sum of the widths
        // before it.
        byte[] buffer = new byte[Size];
        buffer[0] = (byte)Type;

        BinaryPrimitives.WriteSingleBigEndian(buffer.AsSpan(1), X);
        BinaryPrimitives.WriteSingleBigEndian(buffer.AsSpan(5), Y);
        BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(9), Code);
        BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(13), Flag);

        return buffer;
    }

    /// <summary>
    /// Deserializes an event from a byte span.
    /// </summary>
    public static InputEvent Deserialize(ReadOnlySpan<byte> data)
    {
        // Longer spans are accepted and only their first 17 bytes are read. Anything shorter
        // throws before any field is read.
        if (data.Length < Size)
        {
            throw new ArgumentException("입력 이벤트 데이터가 너무 짧습니다.", nameof(data));
        }

        InputEventType type = (InputEventType)data[0];
        float x = BinaryPrimitives.ReadSingleBigEndian(data[1..]);
        float y = BinaryPrimitives.ReadSingleBigEndian(data[5..]);
        int code = BinaryPrimitives.ReadInt32BigEndian(data[9..]);
        int flag = BinaryPrimitives.ReadInt32BigEndian(data[13..]);

        return new InputEvent(type, x, y, code, flag);
    }
}
