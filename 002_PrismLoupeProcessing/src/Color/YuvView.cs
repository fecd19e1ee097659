/*
 * Display modes for YUV images: color, one plane, or both chroma planes.
 */
using PrismLoupe.Core.Imaging;

namespace PrismLoupe.Processing.Color;

public enum YuvView
{
    Color,
    Y,
    U,
    V,
    UV,
}
