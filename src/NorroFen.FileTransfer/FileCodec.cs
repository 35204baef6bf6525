/*
 * Turns file-transfer messages into byte arrays and back. Encode matches the message's runtime
 * type, writes a kind byte and then that type's fields through Writer, and refuses a result over 4
 * MiB. Decode reads the kind byte through Reader and builds the matching record by reading the
 * same fields in the same order. It then requires every input byte to have been consumed. The list
 * helpers check each count against the bytes left before allocating an array, and TryDecode turns
 * any FormatException from Decode into a false return.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace NorroFen.FileTransfer;

/// <summary>
/// 파일 전송 메시지의 손코딩 직렬화. 게이트웨이(<c>FileTransferFeature.cs</c>)의 디코더/인코더와
/// <b>같은 바이트 배치</b>여야 한다.
/// 바이트 배치를 바꾸면 양쪽을 같이 바꾸고 대칭 테스트가 그 사실을 지켜본다.
/// </summary>
/// <remarks>
/// <para>형식: 앞 1바이트는 종류, 나머지는 필드를 선언 순서대로 — 정수는 큰 endian, 문자열/바이트열은
/// 길이(4바이트) 뒤에 본문. 안전성: 입력이 모자라면 읽기가 실패하고, 이상한 개수/철자는 모두
/// <see cref="FormatException"/> 이다(허술한 배치에서 예외가 새지 않는다).</para>
/// </remarks>
public static class FileCodec
{
    /// <summary>메시지를 바이트 배열로 직렬화한다(종류 포함 총 길이 4 MiB 이하).</summary>
    public static byte[] Encode(FileMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // A fresh Writer per call, so no buffer is shared between calls.
        var w = new Writer();
        switch (message)
        {
            case ListRootsRequest r:
                w.Kind(FileMessageKind.ListRootsRequest); w.Int(r.RequestId);
                break;
            case ListDirRequest r:
                w.Kind(FileMessageKind.ListDirRequest); w.Int(r.RequestId); w.Str(r.Path);
                break;
            case MakeDirRequest r:
                w.Kind(FileMessageKind.MakeDirRequest); w.Int(r.RequestId); w.Str(r.ParentPath); w.Str(r.Name);
                break;
            case ListResponse r:
                w.Kind(FileMessageKind.ListResponse); w.Int(r.RequestId); w.Str(r.Path);
                // Truncated goes before the entry count because ReadListResponse reads path,
                // truncated, then count in that order.
                w.Bool(r.Truncated); w.Int(r.Entries.Count);
                foreach (FileEntry e in r.Entries)
                {
                    w.Str(e.Name); w.Str(e.FullPath); w.Byte((byte)e.Kind);
                    // Only the tick count travels, not the DateTimeKind; the decoder always
                    // rebuilds the time as Utc.
                    w.Long(e.Length); w.Long(e.LastWriteUtc.Ticks);
                }
                break;
            case MakeDirResponse r:
                w.Kind(FileMessageKind.MakeDirResponse); w.Int(r.RequestId); w.Str(r.CreatedPath);
                break;
            case RequestFailed r:
                w.Kind(FileMessageKind.RequestFailed); w.Int(r.RequestId); w.Byte((byte)r.Code); w.Str(r.Message);
                break;
            case UploadRequest r:
                w.Kind(FileMessageKind.UploadRequest); w.Int(r.TransferId); w.Str(r.DestDir); w.Items(r.Items);
                break;
            case DownloadRequest r:
                w.Kind(FileMessageKind.DownloadRequest); w.Int(r.TransferId);
                // An empty path costs only its 4-byte length prefix, which is why
                // ReadDownloadRequest checks its count against 4 bytes per element.
                w.Int(r.Paths.Count); foreach (string p in r.Paths) w.Str(p);
                break;
            case DownloadManifest r:
                w.Kind(FileMessageKind.DownloadManifest); w.Int(r.TransferId); w.Items(r.Items);
                break;
            case TransferReady r:
                w.Kind(FileMessageKind.TransferReady); w.Int(r.TransferId);
                break;
            case ChunkMessage r:
                w.Kind(FileMessageKind.Chunk); w.Int(r.TransferId); w.Long(r.Seq); w.Int(r.ItemIndex);
                // The length prefix lets the receiver take exactly this many bytes; an empty chunk
                // is just a zero prefix.
                w.Bytes(r.Data.Span);
                break;
            case FileEndMessage r:
                w.Kind(FileMessageKind.FileEnd); w.Int(r.TransferId); w.Long(r.Seq); w.Int(r.ItemIndex);
                w.Long(r.Length); w.Bytes(r.Sha256.Span);
                break;
            case TransferEndMessage r:
                w.Kind(FileMessageKind.TransferEnd); w.Int(r.TransferId); w.Long(r.Seq);
                break;
            case AckMessage r:
                w.Kind(FileMessageKind.Ack); w.Int(r.TransferId); w.Long(r.Seq);
                break;
            case TransferDone r:
                w.Kind(FileMessageKind.TransferDone); w.Int(r.TransferId);
                break;
            case TransferAbort r:
                w.Kind(FileMessageKind.TransferAbort); w.Int(r.TransferId); w.Byte((byte)r.Code); w.Str(r.Message);
                break;
            default:
                // An unknown subtype is a caller error, so it throws ArgumentException rather than
                // the FormatException used for bad input.
                throw new ArgumentException("알 수 없는 파일 메시지입니다.", nameof(message));
        }

        // The limit is checked after the whole message is written and matches the one Decode
        // enforces. For example, a chunk carrying exactly 4 MiB of data has 21 bytes of header
        // (1+4+8+4+4), so it exceeds the limit and is refused.
        if (w.Length > 4 * 1024 * 1024)
            throw new FileTransferException(FileErrorCode.TooMany, FileErrors.Describe(FileErrorCode.TooMany));
        return w.ToArray();
    }

    /// <summary>바이트 배열을 메시지로 되살린다. 잘리거나 잘못된 배열은 <see cref="FormatException"/>.</summary>
    public static FileMessage Decode(ReadOnlySpan<byte> data)
    {
        // Oversized input is rejected before any field is read.
        if (data.Length > 4 * 1024 * 1024)
            throw new FormatException("메시지가 너무 큽니다.");

        var r = new Reader(data);
        // Empty input fails here with the truncation FormatException, and a byte with no matching
        // kind falls to the default arm below.
        FileMessageKind kind = (FileMessageKind)r.Byte();
        // C# evaluates constructor arguments left to right, so each arm reads fields in wire
        // order. Reordering the arguments of an arm would change what bytes it expects.
        FileMessage message = kind switch
        {
            FileMessageKind.ListRootsRequest => new ListRootsRequest(r.Int()),
            FileMessageKind.ListDirRequest => new ListDirRequest(r.Int(), r.Str()),
            FileMessageKind.MakeDirRequest => new MakeDirRequest(r.Int(), r.Str(), r.Str()),
            FileMessageKind.ListResponse => ReadListResponse(ref r),
            FileMessageKind.MakeDirResponse => new MakeDirResponse(r.Int(), r.Str()),
            FileMessageKind.RequestFailed => new RequestFailed(r.Int(), ReadErrorCode(ref r), r.Str()),
            FileMessageKind.UploadRequest => new UploadRequest(r.Int(), r.Str(), ReadItems(ref r)),
            FileMessageKind.DownloadRequest => ReadDownloadRequest(ref r),
            FileMessageKind.DownloadManifest => new DownloadManifest(r.Int(), ReadItems(ref r)),
            FileMessageKind.TransferReady => new TransferReady(r.Int()),
            FileMessageKind.Chunk => new ChunkMessage(r.Int(), r.Long(), r.Int(), r.Bytes()),
            FileMessageKind.FileEnd => new FileEndMessage(r.Int(), r.Long(), r.Int(), r.Long(), r.Bytes()),
            FileMessageKind.TransferEnd => new TransferEndMessage(r.Int(), r.Long()),
            FileMessageKind.Ack => new AckMessage(r.Int(), r.Long()),
            FileMessageKind.TransferDone => new TransferDone(r.Int()),
            FileMessageKind.TransferAbort => new TransferAbort(r.Int(), ReadErrorCode(ref r), r.Str()),
            _ => throw new FormatException("모르는 파일 메시지 종류입니다."),
        };
        // Leftover bytes mean the sender used a different layout, so they are rejected rather than
        // ignored.
        r.End();
        return message;
    }

    /// <summary>수신 루프용: 잘린/잘못된 메시지면 <c>false</c> 로 돌려주고 같은 채널은 살아 있게 한다.</summary>
    public static bool TryDecode(ReadOnlySpan<byte> data, [NotNullWhen(true)] out FileMessage? message)
    {
        // Only FormatException is caught; any other exception from Decode still propagates.
        try { message = Decode(data); return true; }
        catch (FormatException) { message = null; return false; }
    }

    /// <summary>
    /// Rejecting an undefined byte here keeps unknown codes out of RequestFailed and TransferAbort,
    /// and makes them a FormatException that TryDecode absorbs.
    /// </summary>
    private static FileErrorCode ReadErrorCode(ref Reader r)
    {
        byte raw = r.Byte();
        if (!Enum.IsDefined((FileErrorCode)raw)) throw new FormatException("모르는 실패 사유입니다.");
        return (FileErrorCode)raw;
    }

    private static ListResponse ReadListResponse(ref Reader r)
    {
        int requestId = r.Int();
        string path = r.Str();
        bool truncated = r.Bool();
        // 항목 하나는 최소 25바이트(이름 길이+전체 경로 길이+종류+길이+시각)다.
        int count = r.Count(25);
        var entries = new FileEntry[count];
        for (int i = 0; i < count; i++)
        {
            string name = r.Str();
            string full = r.Str();
            FileEntryKind kind = (FileEntryKind)r.Byte();
            // The cast itself never fails, so an undefined kind has to be checked explicitly.
            if (!Enum.IsDefined(kind)) throw new FormatException("모르는 항목 종류입니다.");
            long length = r.Long();
            long ticks = r.Long();
            // The check runs before the DateTime constructor, which would otherwise throw
            // ArgumentOutOfRangeException, an exception TryDecode does not catch.
            if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
                throw new FormatException("시각이 범위를 벗어났습니다.");
            entries[i] = new FileEntry(name, full, kind, length, new DateTime(ticks, DateTimeKind.Utc));
        }
        // The constructor takes truncated last even though it sits before the entries on the wire.
        return new ListResponse(requestId, path, entries, truncated);
    }

    private static DownloadRequest ReadDownloadRequest(ref Reader r)
    {
        int transferId = r.Int();
        int count = r.Count(4);
        var paths = new string[count];
        for (int i = 0; i < count; i++) paths[i] = r.Str();
        return new DownloadRequest(transferId, paths);
    }

    /// <summary>항목 하나는 최소 13바이트(경로 길이+폴더 여부+길이)다.</summary>
    private static TransferItem[] ReadItems(ref Reader r)
    {
        // Reads each item as path, directory flag, then length, the same order Writer.Items writes
        // them.
        int count = r.Count(13);
        var items = new TransferItem[count];
        for (int i = 0; i < count; i++) items[i] = new TransferItem(r.Str(), r.Bool(), r.Long());
        return items;
    }

    /// <summary>큰 endian, 길이 접두 UTF-8 직렬화기.</summary>
    private sealed class Writer
    {
        /// <summary>
        /// 256 is only the starting capacity; the buffer grows as fields are written.
        /// </summary>
        private readonly ArrayBufferWriter<byte> _buffer = new(256);

        /// <summary>지금까지 쓴 바이트 수(종류 포함).</summary>
        public int Length => _buffer.WrittenCount;

        /// <summary>메시지 종류 1바이트.</summary>
        public void Kind(FileMessageKind kind) => Byte((byte)kind);

        /// <summary>부호 없는 1바이트.</summary>
        public void Byte(byte value) { _buffer.GetSpan(1)[0] = value; _buffer.Advance(1); }

        /// <summary>1바이트 참/거짓(0/1).</summary>
        public void Bool(bool value) => Byte(value ? (byte)1 : (byte)0);

        /// <summary>32비트 정수, 큰 endian.</summary>
        public void Int(int value)
        {
            // GetSpan reserves at least 4 bytes, and Advance commits them. Without Advance, the
            // next write would overwrite the same bytes.
            BinaryPrimitives.WriteInt32BigEndian(_buffer.GetSpan(4), value);
            _buffer.Advance(4);
        }

        /// <summary>64비트 정수, 큰 endian.</summary>
        public void Long(long value)
        {
            BinaryPrimitives.WriteInt64BigEndian(_buffer.GetSpan(8), value);
            _buffer.Advance(8);
        }

        /// <summary>길이(4바이트) 뒤에 바이트 열.</summary>
        public void Bytes(ReadOnlySpan<byte> value) { Int(value.Length); _buffer.Write(value); }

        /// <summary>길이(4바이트) 뒤에 UTF-8 문자열.</summary>
        public void Str(string value)
        {
            // The UTF-8 byte count is computed first so the prefix can precede the body and
            // exactly that much space is reserved. For example, "ab" is written as 00 00 00 02 61
            // 62.
            int byteCount = Encoding.UTF8.GetByteCount(value);
            Int(byteCount);
            Encoding.UTF8.GetBytes(value, _buffer.GetSpan(byteCount));
            _buffer.Advance(byteCount);
        }

        /// <summary>개수(4바이트) 뒤에 항목들(경로+폴더 여부+길이).</summary>
        public void Items(IReadOnlyList<TransferItem> items)
        {
            Int(items.Count);
            // Same field order that ReadItems passes to the TransferItem constructor.
            foreach (TransferItem item in items) { Str(item.RelativePath); Bool(item.IsDirectory); Long(item.Length); }
        }

        /// <summary>지금까지 쓴 바이트 배열.</summary>
        public byte[] ToArray() => _buffer.WrittenSpan.ToArray();
    }

    /// <summary>큰 endian, 길이 접두 UTF-8 읽기 해독기. 부족/이상하면 <see cref="FormatException"/>.</summary>
    private ref struct Reader
    {
        private readonly ReadOnlySpan<byte> _data;
        /// <summary>
        /// Index of the next unread byte; only Take moves it forward.
        /// </summary>
        private int _position;

        public Reader(ReadOnlySpan<byte> data) { _data = data; _position = 0; }

        /// <summary>
        /// Never negative, because Take never advances past the end.
        /// </summary>
        private readonly int Remaining => _data.Length - _position;

        public byte Byte() => Take(1)[0];
        /// <summary>
        /// Any byte other than 0 or 1 is rejected, so each bool has exactly one encoding.
        /// </summary>
        public bool Bool() => Byte() switch { 0 => false, 1 => true, _ => throw new FormatException("참/거짓 값이 아닙니다.") };
        public int Int() => BinaryPrimitives.ReadInt32BigEndian(Take(4));
        public long Long() => BinaryPrimitives.ReadInt64BigEndian(Take(8));
        /// <summary>
        /// The bytes are copied out, so the decoded message does not refer to the caller's buffer.
        /// </summary>
        public byte[] Bytes() => Take(Int()).ToArray();
        public string Str() => Encoding.UTF8.GetString(Take(Int()));

        /// <summary>항목 개수를 읽는다. <paramref name="minElementBytes"/> 바이트 이상인 항목이 남은 양보다 많으면 예외.</summary>
        public int Count(int minElementBytes)
        {
            int count = Int();
            // The product is computed as long so that a huge count cannot overflow int and slip
            // past the check. For example, with 3 bytes left and a 4-byte minimum, a count of 1
            // needs 4 bytes, so it throws before any array is allocated.
            if (count < 0 || (long)count * minElementBytes > Remaining) throw new FormatException("목록 개수가 이상합니다.");
            return count;
        }

        /// <summary>메시지를 다 읽었는지(뒤에 남는 바이트가 없는지) 확인한다.</summary>
        public readonly void End() { if (Remaining != 0) throw new FormatException("메시지 끝에 남는 바이트가 있습니다."); }

        private ReadOnlySpan<byte> Take(int count)
        {
            // A length prefix with its high bit set reads as negative, for example FF FF FF FF is
            // -1, and is treated like truncation.
            if (count < 0 || count > Remaining) throw new FormatException("메시지가 잘렸습니다.");
            ReadOnlySpan<byte> span = _data.Slice(_position, count);
            _position += count;
            return span;
        }
    }
}
