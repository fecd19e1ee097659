/*
 * Maps frame indexes to byte offsets for fixed-size, back-to-back frames.
 */
namespace PrismLoupe.Core.Imaging;

public sealed record FrameLayout(IReadOnlyList<PlaneLayout> Planes, long FrameSizeBytes)
{
    public long GetFrameOffset(long frameIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(frameIndex);
        // Frame 3 at 1000 bytes each starts at 3000; overflow throws instead of wrapping.
        return checked(frameIndex * FrameSizeBytes);
    }
}
