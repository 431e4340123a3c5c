/*
 * Collects bytes with Append and cuts them with Drain into frames, each a 4-byte big-endian length
 * followed by that many payload bytes. Drain returns the complete frames and keeps any partial
 * frame buffered for later.
 */
using System.Buffers.Binary;

namespace ControlFreak.Protocol;

/// <summary>Reassembles length-prefixed frames from a byte stream. Not thread-safe.</summary>
public sealed class FrameAccumulator
{
    private int _maxFrame;
    private byte[] _buffer = new byte[4096];
    private int _count;

    public FrameAccumulator(int maxFrame = 262160)
    {
        _maxFrame = maxFrame;
    }

    public int BufferedByteCount => _count;

    public void Append(ReadOnlySpan<byte> bytes)
    {
        if (_count > _maxFrame + 4)
            throw new SecureChannelException(SecureChannelFailure.FrameTooLarge);

        if (_count + bytes.Length > _buffer.Length)
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _count + bytes.Length));
        bytes.CopyTo(_buffer.AsSpan(_count));
        _count += bytes.Length;
    }

    public List<byte[]> Drain()
    {
        var frames = new List<byte[]>();
        var offset = 0;
        while (_count - offset >= 4)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(_buffer.AsSpan(offset, 4));
            // An oversized length is rejected as soon as its prefix arrives, without waiting for
            // the body; with the default limit, a prefix of 262161 throws.
            if (length > (uint)_maxFrame)
                throw new SecureChannelException(SecureChannelFailure.FrameTooLarge);
            if (_count - offset - 4 < length) break;
            frames.Add(_buffer.AsSpan(offset + 4, (int)length).ToArray());
            offset += 4 + (int)length;
        }
        if (offset > 0)
        {
            // Moves the unconsumed tail to the front, so the next prefix is read from index 0.
            _buffer.AsSpan(offset, _count - offset).CopyTo(_buffer);
            _count -= offset;
        }
        return frames;
    }
}
