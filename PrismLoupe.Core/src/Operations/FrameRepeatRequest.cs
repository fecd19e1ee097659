/*
 * Immutable record pairing a source and frame range with a repeat count and mode.
 */
using PrismLoupe.Core.Imaging;

namespace PrismLoupe.Core.Operations;

public sealed record FrameRepeatRequest(
    FileSource Source,
    FrameRange FrameRange,
    int RepeatCount,
    FrameRepeatMode Mode);
