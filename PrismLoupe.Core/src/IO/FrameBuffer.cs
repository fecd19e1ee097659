/*
 * Wraps a pooled memory owner as one frame's bytes, exposing only the first Length bytes and
 * disposing the owner once.
 */
using System.Buffers;

namespace PrismLoupe.Core.IO;

public sealed class FrameBuffer : IDisposable
{
    private IMemoryOwner<byte>? _owner;

    public FrameBuffer(IMemoryOwner<byte> owner, int length, long frameIndex)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        ArgumentOutOfRangeException.ThrowIfNegative(frameIndex);
        // The owner's block may be larger than Length; Memory slices it down to this many bytes.
        if (length > owner.Memory.Length) throw new ArgumentOutOfRangeException(nameof(length));
        _owner = owner;
        Length = length;
        FrameIndex = frameIndex;
    }

    public int Length { get; }
    public long FrameIndex { get; }
    public ReadOnlyMemory<byte> Memory => (_owner ?? throw new ObjectDisposedException(nameof(FrameBuffer)))
        .Memory[..Length];

    /// <summary>
    /// Exchange clears the owner atomically, so repeated or concurrent Dispose calls release it
    /// only once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Dispose();
}
