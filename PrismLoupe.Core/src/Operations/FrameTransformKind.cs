/*
 * Defines the kinds of frame transform a request can name and the modes for repeating frames.
 */
namespace PrismLoupe.Core.Operations;

public enum FrameTransformKind
{
    NumericConvert,
    EndianSwap,
    Shift,
    RgbLayout,
    YuvLayout,
    RgbToYuv,
    YuvToRgb,
    GrayToRgb,
    RgbToGray,
    GrayToYuv,
    YuvToGray,
    UvFill,
    Resize
}

public enum FrameRepeatMode
{
    EachFrame,
    Sequence,
    FirstFrameOnly
}
