/*
 * Turns each of the eight ClipMessage records into one byte array and back. Encoding writes a
 * one-byte kind tag, then the record's fields in a fixed order through Writer. Writer appends
 * big-endian integers, booleans as 0 or 1, and UTF-8 strings prefixed by their 4-byte byte count.
 * Decoding reads the tag and then the same fields in the same order through Reader, which throws
 * FormatException on truncated input, invalid values or leftover bytes. Both directions cap a
 * message at 2 MiB, so any array TryEncode returns is within the size Decode accepts.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using NorroFen.FileTransfer;

namespace NorroFen.Clipboard;

/// <summary>
/// Encode/decode <see cref="ClipMessage"/> as self-contained datagrams.
///
/// Text runs UTF-8 with a 4-byte big-endian length. Enums travel
/// as explicit bytes; unknown bytes are protocol errors.
/// </summary>
public static class ClipCodec
{
    public static bool TryEncode(ClipMessage message, [NotNullWhen(true)] out byte[]? bytes)
    {
        ArgumentNullException.ThrowIfNull(message);

        var w = new Writer();
        // Each case writes its fields in exactly the order Decode reads them back, so both sides
        // must change together.
        switch (message)
        {
            case ClipConfig cfg:
                w.Kind(ClipMessageKind.Config);
                w.Bool(cfg.Sync);
                break;

            case ClipStatus st:
                w.Kind(ClipMessageKind.Status);
                w.Bool(st.Available);
                w.Str(st.Message);
                break;

            case ClipText t:
                w.Kind(ClipMessageKind.Text);
                w.Str(t.Text);
                break;

            case ClipFilesOffer o:
                w.Kind(ClipMessageKind.FilesOffer);
                w.Int(o.ItemCount);
                w.Long(o.TotalBytes);
                w.Bool(o.OverLimit);
                // The path count is written separately from ItemCount, and the decoder sizes its
                // array from this value.
                w.Int(o.Paths.Count);
                foreach (var path in o.Paths) w.Str(path);
                break;

            case ClipRemoteChanged r:
                w.Kind(ClipMessageKind.RemoteChanged);
                // Kind and Code each travel as a single byte, and the decoder rejects any byte
                // that is not a defined member.
                w.Byte((byte)r.Kind);
                break;

            case ClipStageRequest q:
                w.Kind(ClipMessageKind.StageRequest);
                w.Int(q.RequestId);
                break;

            case ClipPutFilesRequest p:
                w.Kind(ClipMessageKind.PutFilesRequest);
                w.Int(p.RequestId);
                w.Str(p.StagingDir);
                break;

            case ClipReply rep:
                w.Kind(ClipMessageKind.Reply);
                w.Int(rep.RequestId);
                w.Byte((byte)rep.Code);
                w.Str(rep.Value);
                break;

            default:
                throw new ArgumentException("알 수 없는 클립보드 메시지입니다.", nameof(message));
        }

        // The limit is checked only after the whole message is buffered. More than 2,097,152 bytes
        // gives false rather than an exception.
        if (w.Length > 2 * 1024 * 1024)
        {
            bytes = null;
            return false;
        }

        bytes = w.ToArray();
        return true;
    }

    /// <summary>
    /// Turns TryEncode's size refusal into an ArgumentException.
    /// </summary>
    public static byte[] Encode(ClipMessage message) =>
        TryEncode(message, out var bytes)
            ? bytes
            : throw new ArgumentException("클립보드 메시지가 너무 큽니다.", nameof(message));

    public static ClipMessage Decode(ReadOnlySpan<byte> data)
    {
        if (data.Length > 2 * 1024 * 1024)
            throw new FormatException("메시지가 너무 큽니다.");

        var r = new Reader(data);
        // Constructor arguments are evaluated left to right, so a Reply's id, code byte and string
        // are read in wire order.
        var message = (ClipMessageKind)r.Byte() switch
        {
            ClipMessageKind.Config      => (ClipMessage)new ClipConfig(r.Bool()),
            ClipMessageKind.Status      => new ClipStatus(r.Bool(), r.Str()),
            ClipMessageKind.Text        => new ClipText(r.Str()),
            ClipMessageKind.FilesOffer  => ReadOffer(ref r),
            ClipMessageKind.RemoteChanged => new ClipRemoteChanged(ReadChangeKind(ref r)),
            ClipMessageKind.StageRequest => new ClipStageRequest(r.Int()),
            ClipMessageKind.PutFilesRequest => new ClipPutFilesRequest(r.Int(), r.Str()),
            ClipMessageKind.Reply       => new ClipReply(r.Int(), ReadErrorCode(ref r), r.Str()),
            _ => throw new FormatException("모르는 클립보드 메시지 종류입니다."),
        };
        // Bytes left after a complete message count as corruption.
        r.End();
        return message;
    }

    public static bool TryDecode(ReadOnlySpan<byte> data, [NotNullWhen(true)] out ClipMessage? message)
    {
        // Only format errors become false; other exceptions still propagate.
        try { message = Decode(data); return true; }
        catch (FormatException) { message = null; return false; }
    }

    private static ClipFilesOffer ReadOffer(ref Reader r)
    {
        int itemCount = r.Int();
        long totalBytes = r.Long();
        bool overLimit = r.Bool();
        // These values are checked only for sign and are never compared with the path list.
        if (itemCount < 0 || totalBytes < 0)
            throw new FormatException("항목 수·크기가 음수입니다.");

        // Each path needs at least its 4-byte length prefix. With n = 1000 and 100 bytes left,
        // 4000 > 100 fails before the array is allocated.
        int n = r.Count(minElementBytes: sizeof(int));
        var paths = new string[n];
        for (int i = 0; i < n; i++)
            paths[i] = r.Str();
        return new ClipFilesOffer(paths, itemCount, totalBytes, overLimit);
    }

    private static ClipChangeKind ReadChangeKind(ref Reader r)
    {
        var kind = (ClipChangeKind)r.Byte();
        return Enum.IsDefined(kind) ? kind : throw new FormatException("모르는 변경 사유입니다.");
    }

    private static FileErrorCode ReadErrorCode(ref Reader r)
    {
        var code = (FileErrorCode)r.Byte();
        return Enum.IsDefined(code) ? code : throw new FormatException("모르는 실패 사유입니다.");
    }

    private sealed class Writer
    {
        private readonly ArrayBufferWriter<byte> _buffer = new(initialCapacity: 64);

        public int Length => _buffer.WrittenCount;

        public void Kind(ClipMessageKind kind) => Byte((byte)kind);

        public void Byte(byte value)
        {
            // GetSpan(1) guarantees room for at least one byte, and Advance commits it.
            _buffer.GetSpan(1)[0] = value;
            _buffer.Advance(1);
        }

        public void Bool(bool value) => Byte((byte)(value ? 1 : 0));

        public void Int(int value)
        {
            BinaryPrimitives.WriteInt32BigEndian(_buffer.GetSpan(4), value);
            _buffer.Advance(4);
        }

        public void Long(long value)
        {
            BinaryPrimitives.WriteInt64BigEndian(_buffer.GetSpan(8), value);
            _buffer.Advance(8);
        }

        public void Str(string value)
        {
            // The prefix counts UTF-8 bytes, not chars: "é" is one char but two bytes. An empty
            // string writes only a zero prefix.
            int byteCount = Encoding.UTF8.GetByteCount(value);
            Int(byteCount);
            Encoding.UTF8.GetBytes(value, _buffer.GetSpan(byteCount));
            _buffer.Advance(byteCount);
        }

        public byte[] ToArray() => _buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// As a ref struct over the span, Reader is passed by ref to helpers so their reads advance the
    /// caller's position.
    /// </summary>
    private ref struct Reader
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _position;

        public Reader(ReadOnlySpan<byte> data)
        {
            _data = data;
            _position = 0;
        }

        private readonly int Remaining => _data.Length - _position;

        public byte Byte() => Take(1)[0];

        /// <summary>
        /// Any byte other than 0 or 1 is rejected rather than treated as true.
        /// </summary>
        public bool Bool() => Byte() switch { 0 => false, 1 => true, _ => throw new FormatException("참/거짓 값이 아닙니다.") };

        public int Int() => BinaryPrimitives.ReadInt32BigEndian(Take(sizeof(int)));

        public long Long() => BinaryPrimitives.ReadInt64BigEndian(Take(sizeof(long)));

        /// <summary>
        /// A negative or oversized length prefix fails in Take.
        /// </summary>
        public string Str() => Encoding.UTF8.GetString(Take(Int()));

        public int Count(int minElementBytes)
        {
            int n = Int();
            // Multiplying as long keeps a count such as int.MaxValue times 4 from wrapping to a
            // small or negative value.
            if (n < 0 || (long)n * minElementBytes > Remaining)
                throw new FormatException("목록 개수가 이상합니다.");
            return n;
        }

        public readonly void End()
        {
            if (Remaining != 0) throw new FormatException("메시지 끝에 남는 바이트가 있습니다.");
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            // The negative check catches length prefixes with the top bit set, read back from Int.
            if (count < 0 || count > Remaining) throw new FormatException("메시지가 잘렸습니다.");
            var span = _data.Slice(_position, count);
            _position += count;
            return span;
        }
    }
}
