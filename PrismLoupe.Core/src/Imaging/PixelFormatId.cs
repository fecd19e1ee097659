/*
 * Defines the supported pixel format identifiers, grouped into signed and unsigned grayscale
 * integers, packed and planar RGB orderings, and semi-planar and planar YUV, together with the
 * plane components a layout can name.
 */
namespace PrismLoupe.Core.Imaging;

public enum PixelFormatId
{
    GrayU8,
    GrayS8,
    GrayU16,
    GrayS16,
    GrayU32,
    GrayS32,

    Rgb24,
    Bgr24,
    Rgb24Planar,
    Bgr24Planar,
    Argb32,
    Rgba32,
    Bgra32,
    Abgr32,

    Nv12,
    Nv21,
    Nv16,
    Nv61,
    I420,
    Yv12,
    I422,
    Yv16,
    Yuv444SpUv,
    Yuv444SpVu,
    Yuv444P,
    Yvu444P
}

public enum PlaneComponent
{
    Gray,
    Red,
    Green,
    Blue,
    Alpha,
    Luma,
    ChromaU,
    ChromaV,
    ChromaUv,
    ChromaVu,

    PackedRgb,
    PackedBgr,
    PackedArgb,
    PackedRgba,
    PackedBgra,
    PackedAbgr
}
