/*
 * Display modes for YUV images: color, one plane, or both chroma planes.
 */
namespace PrismLoupe.Processing.Color;

public enum YuvView
{
    Color,
    Y,
    U,
    V,
    UV,
}
