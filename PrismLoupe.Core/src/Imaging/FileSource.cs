/*
 * Immutable record of a source file's length, spec, frame layout, complete frame count and tail
 * bytes.
 */
namespace PrismLoupe.Core.Imaging;

public sealed record FileSource(
    string Path,
    long LengthBytes,
    ImageSpec ImageSpec,
    FrameLayout FrameLayout,
    long CompleteFrameCount,
    long TailBytes);
