using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Threading;
using NorroFen.Core;

namespace NorroFen.Security;

/// <summary>
/// AEAD 프레이밍 [type:1B][seq:Int64 BE][nonce:12B][암호문][tag:16B].
/// 헤더를 AAD로 바인딩 — 채널타입/시퀀스 변조를 복호 실패로 잡는다.
/// 스트림은 순서가 보장되므로 시퀀스의 단조증가만 검사한다.
/// 데이터그램은 순서 바뀜을 허용하는 슬라이딩 윈도우로 재전송을 막는다.
/// </summary>
public sealed class SecureChannel
{
    private readonly byte[] _key;
    private readonly IAeadCipher _cipher;
    private readonly object _sendLock = new();
    private readonly ReplayWindow _datagramWindow = new();
    private long _sendSequence;
    /// <summary>
    /// -1 means nothing has been received yet, so stream sequence 0 is accepted first.
    /// </summary>
    private long _lastRecvSequence = -1;

    public SecureChannel(byte[] sessionKey, IAeadCipher cipher)
    {
        ArgumentNullException.ThrowIfNull(sessionKey);
        ArgumentNullException.ThrowIfNull(cipher);
        if (sessionKey.Length != cipher.KeySizeBytes)
            throw new ArgumentException("세션키 길이가 암호기 요구와 다릅니다.", nameof(sessionKey));

        _key = sessionKey;
        _cipher = cipher;
    }

    /// <summary>
    /// Builds one frame: the header gets the next send sequence (counting up from 0) and is
    /// authenticated as AAD.
    /// </summary>
    public byte[] Protect(ChannelType type, ReadOnlySpan<byte> payload)
    {
        Span<byte> header = stackalloc byte[1 + 8];
        header[0] = (byte)type;
        byte[] encrypted;
        // The sequence is taken and used under one lock, so frames leave in sequence order.
        lock (_sendLock)
        {
            BinaryPrimitives.WriteInt64BigEndian(header[1..], _sendSequence++);
            encrypted = _cipher.Encrypt(_key, payload, header);
        }

        byte[] frame = new byte[header.Length + encrypted.Length];
        header.CopyTo(frame);
        encrypted.CopyTo(frame, header.Length);
        return frame;
    }

    /// <summary>
    /// Datagrams may arrive out of order: the sliding window accepts each sequence once. A forged,
    /// short or replayed datagram gives false instead of an exception.
    /// </summary>
    public bool TryUnprotectDatagram(ReadOnlySpan<byte> frame, out ChannelType type, out byte[] payload)
    {
        type = default;
        payload = [];
        if (frame.Length < 1 + 8) return false;
        try
        {
            // Decryption runs before the window update, so a forged frame does not consume a
            // sequence slot.
            payload = _cipher.Decrypt(_key, frame[(1 + 8)..], frame[..(1 + 8)]);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return false;
        }

        if (!_datagramWindow.TryAccept(BinaryPrimitives.ReadInt64BigEndian(frame.Slice(1, 8))))
        {
            payload = [];
            return false;
        }

        type = (ChannelType)frame[0];
        return true;
    }

    public (ChannelType Type, byte[] Payload) Unprotect(ReadOnlySpan<byte> frame)
    {
        // The header is 1 type byte plus an 8-byte big-endian sequence, and the whole 9 bytes are
        // authenticated as AAD.
        if (frame.Length < 1 + 8)
            throw new ArgumentException("프레임이 너무 짧습니다.", nameof(frame));

        byte typeByte = frame[0];
        long sequence = BinaryPrimitives.ReadInt64BigEndian(frame.Slice(1, 8));

        var header = frame.Slice(0, 1 + 8);
        ReadOnlySpan<byte> encrypted;
        byte[] payload;

        encrypted = frame[(1 + 8)..];
        payload = _cipher.Decrypt(_key, encrypted, header);
        // Stream sequences must strictly increase. A duplicate or an older one is rejected after
        // it authenticates.
        if (sequence <= Volatile.Read(ref _lastRecvSequence))
            throw new InvalidOperationException($"재전송/역순 프레임 거부(seq={sequence}).");
        Volatile.Write(ref _lastRecvSequence, sequence);
        return ((ChannelType)typeByte, payload);
    }
}
