/*
 * Expands a non-empty list of frame indices into a playback order using one of three repeat modes.
 * EachFrame and Sequence produce selectedFrames.Count times repeatCount entries,
 * and FirstFrameOnly produces repeatCount entries.
 */
using PrismLoupe.Core.Operations;

namespace PrismLoupe.Processing.Frames;

public static class FrameSequencePlanner
{
    public static IReadOnlyList<long> Plan(IReadOnlyList<long> selectedFrames, int repeatCount, FrameRepeatMode mode)
    {
        ArgumentNullException.ThrowIfNull(selectedFrames);
        if (selectedFrames.Count == 0) throw new ArgumentException("At least one frame is required.", nameof(selectedFrames));
        if (repeatCount <= 0) throw new ArgumentOutOfRangeException(nameof(repeatCount));

        // Capacity is count times repeats. The checked multiply throws OverflowException on an
        // overflowing product instead of wrapping.
        var result = new List<long>(checked(selectedFrames.Count * repeatCount));
        // For frames [4, 7] and repeatCount 2, EachFrame gives 4, 4, 7, 7;
        // Sequence gives 4, 7, 4, 7; and FirstFrameOnly gives 4, 4.
        switch (mode)
        {
            case FrameRepeatMode.EachFrame:
                foreach (var frame in selectedFrames) for (var i = 0; i < repeatCount; i++) result.Add(frame);
                break;
            case FrameRepeatMode.Sequence:
                for (var i = 0; i < repeatCount; i++) result.AddRange(selectedFrames);
                break;
            case FrameRepeatMode.FirstFrameOnly:
                for (var i = 0; i < repeatCount; i++) result.Add(selectedFrames[0]);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode));
        }
        return result;
    }
}
